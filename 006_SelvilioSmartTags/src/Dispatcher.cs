/*
 * Keeps in-memory caches of smart tag dataset files and profile files from two folders named in
 * Config.xml, and keeps them current as XML files appear or vanish. The Dispatcher constructor
 * reads the configuration first. It then loads each existing dataset and profile by passing
 * made-up file events to the same handlers the FileSystemWatchers call later, and then starts
 * watching. Datasets are keyed by a name read from the file and mapped to its path; profiles are
 * keyed by name and stored with their XML and a freshly made GUID. When a new file reuses a loaded
 * name, the older file is queued with GarbageCollector, whose timer deletes it later.
 */
using System;
using System.IO;
using System.Collections;
using Selvilio.SmartTags;
using System.Text;
using System.Xml;
using System.Data;

namespace Selvilio.SmartTags
{
	/// <summary>Dispatcher for smart tag data.
	/// Is initiated with location of dataset and 
	/// profile files in the Config.xml file</summary>
	public class Dispatcher
	{
		/// <summary>
		/// StartWatch replaces both watchers with ones bound to the configured folders; these first
		/// instances are never enabled.
		/// </summary>
		FileSystemWatcher m_fswProfileWatcher = new FileSystemWatcher();
		FileSystemWatcher m_fswDataSetWatcher = new FileSystemWatcher();							

		/// <summary>
		/// Profile names (the upper-cased NAME attribute, or DEFAULT) map to Profile objects;
		/// dataset names map to full file paths. Watcher callbacks change both tables while the
		/// public methods read them.
		/// </summary>
		Hashtable m_hasProfileTable = new Hashtable();		
		Hashtable m_hasDataSetTable = new Hashtable();
		
		/// <summary>
		/// Receives the paths of files superseded by a newer file with the same name, so its timer
		/// can delete them.
		/// </summary>
		GarbageCollector m_GarbageCollector = new GarbageCollector();

		/// <summary>
		/// GetProfileName falls back to this key for a profile without a NAME, and it is the only
		/// key GetProfile reads.
		/// </summary>
		const string m_strDefaultProfileKey = "DEFAULT";
				
		/// <summary>
		/// The argument is joined to "Config.xml" by plain concatenation, so it must end with a
		/// directory separator. The configuration must be read first because every later step uses
		/// its paths.
		/// </summary>
		public Dispatcher(string strPathToConfigFile)
		{			
			// read the configuration
			Configuration.ReadConfigFile(strPathToConfigFile);
			// init datasets
			this.InitDataSets();
			// init profiles
			this.InitProfiles();
			// start watching added files
			this.StartWatch();
		}

		void StartWatch()
		{
			try
			{													
				// Only *.xml files in the top folder raise events, and only creation and deletion
				// update the tables.
				m_fswDataSetWatcher = new FileSystemWatcher(Configuration.DataSetPath,"*.xml");										
				m_fswProfileWatcher = new FileSystemWatcher(Configuration.ProfilePath,"*.xml");
														
				m_fswDataSetWatcher.Created +=new FileSystemEventHandler(AddDataSet);
				m_fswDataSetWatcher.Deleted +=new FileSystemEventHandler(RemoveDataSet);							
				
				m_fswProfileWatcher.Created +=new FileSystemEventHandler(AddProfile);
				m_fswProfileWatcher.Deleted +=new FileSystemEventHandler(RemoveProfile);
										
				// Events start only once the handlers are attached; they arrive on thread-pool
				// threads, concurrently with callers of the public methods.
				m_fswDataSetWatcher.EnableRaisingEvents = true;								
				m_fswProfileWatcher.EnableRaisingEvents = true;
			}
			catch (System.Exception e)
			{
				// A failure, such as a configured folder that does not exist, is only logged, and
				// the dispatcher keeps the tables loaded so far without watching.
				STLogger.LogMessage(e.Message);
			}
		}

		void RemoveDataSet(object sender, FileSystemEventArgs e)
		{
			try
			{
				// Deleted files are matched by value, because the key is a name read from inside
				// the file, which can no longer be read.
				IDictionaryEnumerator enumerator = m_hasDataSetTable.GetEnumerator();

				enumerator.Reset();
				while (enumerator.MoveNext()) 
				{
					if (enumerator.Value.ToString() == e.FullPath)
					{
						m_hasDataSetTable.Remove(enumerator.Key);
						// The break is required: removing an entry invalidates the enumerator, and
						// a further MoveNext would throw.
						break;
					}
				}					
			}
			catch(System.Exception err)
			{
				STLogger.LogMessage(err.Message);
			}
		}

		void RemoveProfile(object sender, FileSystemEventArgs e)
		{
			try
			{
				IDictionaryEnumerator enumerator = m_hasProfileTable.GetEnumerator();

				enumerator.Reset();
				while (enumerator.MoveNext()) 
				{					
					Profile prof = (Profile) enumerator.Value;
					// Profile file names are kept with their original case, so this comparison is
					// case-sensitive, as is the dataset removal.
					if (prof.FileName == e.FullPath)
					{
						// Leaving the loop right after Remove keeps the invalidated enumerator
						// from being used.
						m_hasProfileTable.Remove(enumerator.Key);
						break;
					}
				}
			}
			catch(System.Exception err)
			{
				STLogger.LogMessage(err.Message);
			}
			
		}
		
		void AddDataSet(object sender, FileSystemEventArgs e)
		{
			string strFile = e.Name;
			// GetDataSetName opens the file itself, retrying while it is locked, and returns the
			// lower-cased DATASETNAME or null.
			string strDatasetName = GetDataSetName(e.FullPath);

			try
			{	
				//Only add datasets with a datasetname and valid filename
				if (strDatasetName != "" && strFile != "")
				{					
					if (m_hasDataSetTable.ContainsKey(strDatasetName))
					{
						// A newer file with the same dataset name replaces the old entry, and the
						// old file is queued for deletion. Example: a.xml and b.xml both named
						// "Orders" leave whichever is processed second, and the other is deleted
						// on a later tick.
						m_GarbageCollector.Add((string)m_hasDataSetTable[strDatasetName]);
						m_hasDataSetTable.Remove(strDatasetName);
					}
					// Keys are lower-cased dataset names and values full paths as the file system
					// gives them; GetDataSetFileName and RemoveDataSet rely on both.
					m_hasDataSetTable.Add(strDatasetName, e.FullPath);
				}
			}
			catch(System.Exception err)
			{
				STLogger.LogMessage(err.Message);
			}
		}

		void AddProfile(object sender, FileSystemEventArgs e)
		{			
			FileStream fs = null;

			try
			{				
				// OpenFileStream waits and retries while the new file is still held by its writer.
				fs = this.OpenFileStream(e.FullPath);

				if (fs.CanRead)
				{					
					XmlDocument xmlDoc = new XmlDocument();
					// With no resolver, external DTDs and entities referenced by the profile are
					// not fetched.
					xmlDoc.XmlResolver = null;
					xmlDoc.Load(fs);
					// The stream is closed once the document is in memory; the finally block
					// covers the paths that fail earlier.
					fs.Close();
										
					string profileName = this.GetProfileName(xmlDoc);															
					
					if (profileName.Length == 0) 
						throw new Exception("No profile name found in file.");					

					//Remove profile if profilename exist - to be replaced
					if (m_hasProfileTable.ContainsKey(profileName))							
					{						
						// The replaced profile's file goes to the garbage collector, so only the
						// newest file for each name stays on disk.
						Profile prof = (Profile) m_hasProfileTable[profileName];						
						m_hasProfileTable.Remove(profileName);
						m_GarbageCollector.Add(prof.FileName);
					}

					//add guid to the xml and save profile to hashtable
					string guid;
					// Each load makes a new GUID, so reloading a profile, even with the same
					// content, changes its GUID, and GUIDExists no longer accepts the old one.
					guid = System.Guid.NewGuid().ToString();
					

					XmlNode subNode = xmlDoc.SelectSingleNode("/PROFILE");
					
					if (subNode != null)
					{					
						// The GUID is added only to the in-memory document, not written back to
						// the file; it is part of the XML that GetProfile returns.
						XmlAttribute xmlAttrGuid = xmlDoc.CreateAttribute("GUID");					
						xmlAttrGuid.Value = guid;
						subNode.Attributes.Append(xmlAttrGuid);
					}		

					Profile profile = new Profile();
					profile.FileName = e.FullPath;
					profile.XML = xmlDoc.InnerXml;
					profile.Guid = guid;

					m_hasProfileTable.Add(profileName,profile);
				}								
			}				
			catch(System.Exception err)
			{
				STLogger.LogMessage(err.Message);
			}
			finally
			{
				if (fs != null)
					fs.Close();
			}
		}

		/// <summary>
		/// Returns the DEFAULT profile's XML whatever other profiles are loaded. A profile keyed
		/// DEFAULT must be loaded; otherwise the lookup yields null and reading XML throws to the
		/// caller.
		/// </summary>
		public void GetProfile(ref string strProfile)
		{	
			Profile profile = (Profile)m_hasProfileTable[m_strDefaultProfileKey];
			strProfile = profile.XML;
		}

		public string GetDataSetFileName(string strDataSetName)
		{			
			string strFile = null;

			try
			{
				if (this.m_hasDataSetTable.ContainsKey(strDataSetName.ToLower()))
				{
					// Only the stored file name is kept, placed under the configured relative
					// folder. Example: the dataset setting "\data\sets" and the stored path
					// C:\app\data\sets\x.xml give "\data\sets\x.xml". An unknown name yields null;
					// an exception, such as a null argument, yields an empty string.
					strFile = Path.Combine(Configuration.RelativeDataSetPath, 
						Path.GetFileName((string)this.m_hasDataSetTable[strDataSetName.ToLower()]));					
				}				
			}
			catch
			{
				strFile = "";
			}

			return strFile;			
		}

		private bool InitDataSets()
		{			
			try
			{
				// Runs before the watchers exist; each file found goes through AddDataSet as if it
				// had just been created. The constructor ignores the returned flag.
				DirectoryInfo info = new DirectoryInfo (Configuration.DataSetPath);
				FileInfo[] fileinfo = info.GetFiles(@"*.xml");												
				
				foreach (FileInfo finfo in fileinfo)				
				{										
					// FullPath of these args combines the directory and the name, which matches
					// what a watcher would report.
					FileSystemEventArgs e = 
						new FileSystemEventArgs(WatcherChangeTypes.All, finfo.DirectoryName, finfo.Name);
					this.AddDataSet(this,e);					
				}						
			}
			catch(System.Exception err)
			{
				STLogger.LogMessage(err.Message);
				return false;
			}		
		
			return true;
		}

		private bool InitProfiles()
		{
			try
			{			
				// An error while listing the profile folder stops the scan and returns false.
				DirectoryInfo info = new DirectoryInfo (Configuration.ProfilePath);
				FileInfo[] fileinfo = info.GetFiles(@"*.xml");
					
				foreach (FileInfo finfo in fileinfo)				
				{			
  					FileSystemEventArgs e = 
						new FileSystemEventArgs(WatcherChangeTypes.All, finfo.DirectoryName, finfo.Name);
					this.AddProfile(this,e);					
				}						
			}
			catch(System.Exception err)
			{
				STLogger.LogMessage(err.Message);
				return false;
			}		
		
			return true;
		}

		public XmlDataDocument GetCacheStatus()
		{
			MemoryStream memStrm = new MemoryStream();
			// The report is written to memory as ASCII and read back below with the same encoding.
			XmlTextWriter xmlWriter = new XmlTextWriter(memStrm, Encoding.ASCII);
					
			xmlWriter.WriteStartDocument(true);
			xmlWriter.WriteStartElement("CacheStatus");

			// Clones are enumerated so that a watcher callback changing a table during the report
			// does not invalidate the enumeration.
			IDictionaryEnumerator enumerator = ((Hashtable)m_hasDataSetTable.Clone()).GetEnumerator();

			enumerator.Reset();
			while (enumerator.MoveNext()) 
			{					
				xmlWriter.WriteStartElement("DataSet");
				xmlWriter.WriteStartAttribute("Name","");
				xmlWriter.WriteString(enumerator.Key.ToString());
				xmlWriter.WriteEndAttribute();
				xmlWriter.WriteStartAttribute("FileName","");
				xmlWriter.WriteString(((string)enumerator.Value));
				xmlWriter.WriteEndAttribute();			
				xmlWriter.WriteEndElement();
			}		

			enumerator = ((Hashtable)m_hasProfileTable.Clone()).GetEnumerator();
			
			enumerator.Reset();
			while (enumerator.MoveNext()) 
			{	
				Profile prof = (Profile) enumerator.Value;
				
				xmlWriter.WriteStartElement("Profile");
				xmlWriter.WriteStartAttribute("Name","");
				xmlWriter.WriteString(enumerator.Key.ToString());
				xmlWriter.WriteEndAttribute();
				xmlWriter.WriteStartAttribute("Guid","");
				xmlWriter.WriteString(prof.Guid);
				xmlWriter.WriteEndAttribute();
				xmlWriter.WriteStartAttribute("FileName","");
				xmlWriter.WriteString(prof.FileName);
				xmlWriter.WriteEndAttribute();	
				xmlWriter.WriteEndElement();
			}		
			
			// GetEnumerator already works over a copy of the queued paths.
			enumerator = m_GarbageCollector.GetEnumerator();
			
			enumerator.Reset();
			xmlWriter.WriteStartElement("GarbageCollectorItems");
			while (enumerator.MoveNext()) 
			{	
				xmlWriter.WriteStartElement("GarbageItem");
				xmlWriter.WriteStartAttribute("Path","");				
				xmlWriter.WriteString(enumerator.Key.ToString());
				xmlWriter.WriteEndAttribute();				
				xmlWriter.WriteString("");
				xmlWriter.WriteEndElement();
			}				
			xmlWriter.WriteEndElement();

			// Lists the absolute folders, not the relative dataset path that GetDataSetFileName
			// uses.
			xmlWriter.WriteStartElement("Configuration");
			xmlWriter.WriteStartElement("DataSetPath");
			xmlWriter.WriteString(Configuration.DataSetPath);
			xmlWriter.WriteEndElement();
			xmlWriter.WriteStartElement("ProfilePath");
			
			xmlWriter.WriteString(Configuration.ProfilePath);
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndElement();

			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndDocument();
			xmlWriter.Flush();
					
			StreamReader strmRdr = new StreamReader(memStrm, Encoding.ASCII);
			// The writer left the stream at its end; rewinding lets the reader see the whole
			// document.
			strmRdr.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
					
			DataSet set = new DataSet();					
			// DataSet infers its tables from the element structure, and XmlDataDocument exposes
			// them together with the XML.
			set.ReadXml(strmRdr);
			
			XmlDataDocument xmlDoc = new XmlDataDocument(set);
						
			return xmlDoc;
		}

		public bool GUIDExists(string strGuid)
		{
			// function validates that a profile is loaded with the specified GUID
			bool retVal = false;

			try
			{				
				// Returns false when no profiles are loaded, when none has the GUID, or when an
				// error is logged. The match is exact, and stored GUIDs use the lower-case
				// hyphenated form of Guid.ToString().
				if (m_hasProfileTable.Count > 0)
				{				
					IDictionaryEnumerator enumerator = ((Hashtable)m_hasProfileTable.Clone()).GetEnumerator();

					enumerator.Reset();
					while (enumerator.MoveNext()) 
					{
						Profile prof = (Profile) enumerator.Value;
						if (prof.Guid == strGuid)
						{						
							retVal = true;
							break;
						}
					}
				}
			}
			catch(System.Exception err)
			{
				STLogger.LogMessage(err.Message);
			}

			return retVal;
		}
			
		private FileStream OpenFileStream(string strFileName)
		{		
			System.Threading.Thread.Sleep(50); //Sleep a little bit before attempting to open the file
					
			FileStream fs = null;
			
			// try to open the file		
			for(int numAttempts = 0; numAttempts <= 100; numAttempts++)
			{
				try
				{
					fs = new FileStream(strFileName,FileMode.Open, FileAccess.Read);
				}
				catch
				{
					System.Threading.Thread.Sleep(200);
					continue;
				}

				break;
			}

			return fs;
		}

		private string GetDataSetName(string strFileName)
		{
			FileStream fs = null;
			string strRetVal = null;

			try
			{
				fs = OpenFileStream(strFileName);

				//Only run if file have been opened
				if (fs != null)
				{
					XmlTextReader xmlReader = new XmlTextReader(fs);
					xmlReader.XmlResolver = null;
								
					while (xmlReader.Read())
					{								
						// Element names are compared case-insensitively and the first node named
						// root is used, wherever it sits; the DATASETNAME attribute name must
						// match exactly.
						if (xmlReader.Name.ToLower() == "root")
						{			
							if (!xmlReader.MoveToAttribute("DATASETNAME")) 
								break;

							// Lower-casing makes dataset names case-insensitive;
							// GetDataSetFileName lower-cases its argument to match.
							strRetVal = xmlReader.Value.ToLower();
							break;
						} 
					
					}
					xmlReader.Close();
				}				
			}				
			catch(System.Exception err)
			{
				STLogger.LogMessage(err.Message);
			}
			finally
			{
				if (fs != null)
					fs.Close();
			}

			return strRetVal;
		}

		private string GetProfileName(XmlDocument xmlDoc)
		{
			// The XPath is case-sensitive, so only a document element named exactly PROFILE
			// counts. Example: NAME="Sales" gives the key SALES; a missing PROFILE element or an
			// empty NAME gives DEFAULT.
			XmlElement profile = (XmlElement) xmlDoc.SelectSingleNode("/PROFILE");
			
			if (profile != null)
			{
				string strTmp = profile.GetAttribute("NAME").ToUpper();
				if (strTmp != "")
					return strTmp;			
			}
			
			return m_strDefaultProfileKey;			
		}
	}

	/// <summary>Configuration object for the application</summary>
	public class Configuration
	{
		// path to profiles
		private static string m_strProfilePath = "";
		// path to datasets
		private static string m_strDatasetPath = "";
		// path to datasets used in return
		private static string m_strRelDataSetPath = "";
	
		public static string DataSetPath { get{ return m_strDatasetPath; } }
		public static string RelativeDataSetPath { get{ return m_strRelDataSetPath; } }
		public static string ProfilePath { get{ return m_strProfilePath; } }
						
		
		public static void ReadConfigFile(string strPathToConfigFile)
		{
			XmlTextReader xmlReader = null;
			try
			{				
				xmlReader = new XmlTextReader(strPathToConfigFile + "Config.xml");
				xmlReader.XmlResolver = null;
				// MoveToContent stops on the root element and the first Read steps past it, so the
				// loop sees only the root's descendants.
				xmlReader.MoveToContent();				
				while (xmlReader.Read())
				{								
					if (xmlReader.NodeType == XmlNodeType.Element) 
					{
						// IsInterned returns null for names not already interned, and null matches
						// no case; the literals "profile" and "dataset" are interned, so those
						// names still match. A later matching element overwrites an earlier one.
						switch (string.IsInterned(xmlReader.Name.ToLower()))
						{							
							case "profile":
								string profilepath = xmlReader.ReadString();
								// The leading backslash is stripped because Path.Combine would
								// treat the setting as rooted and drop the config folder.
								if (profilepath.StartsWith("\\"))
									profilepath = profilepath.Remove(0,1);
								m_strProfilePath = Path.Combine(strPathToConfigFile ,profilepath);
							break;
							case "dataset":
								string datasetpath = xmlReader.ReadString();
								if (datasetpath.StartsWith("\\"))
									datasetpath = datasetpath.Remove(0,1);
								m_strDatasetPath = Path.Combine(strPathToConfigFile ,datasetpath);
								// Builds the path handed back to callers: "data\sets" becomes
								// "\data\sets\", and GetDirectoryName trims it to "\data\sets".
								m_strRelDataSetPath = Path.GetDirectoryName(Path.Combine("\\" , datasetpath + "\\"));
							break;							
						}			                			                
					}

				}
			}
			catch (System.Exception err)
			{
				STLogger.LogMessage(err.Message);
			}
			finally
			{
				xmlReader.Close();
			}
		}
	}

	/// <summary>Garbage collector class is used to keep track of "to be removed"
	/// profiles..because of concurrency some instances my be using a profile
	/// file while the file will be deleted</summary>
	class GarbageCollector
	{
		/// <summary>
		/// Paths queued for deletion, synchronized because Add comes from watcher callbacks while
		/// Execute runs on timer threads. Adding a path that is already queued throws, and the
		/// error is only logged.
		/// </summary>
		Hashtable m_hasGarbageCollector = Hashtable.Synchronized(new Hashtable());
		/// <summary>
		/// Set while Execute runs, so a tick that arrives before the previous run ends returns at
		/// once.
		/// </summary>
		bool blnRunning = false;
		System.Threading.Timer m_oTimer;
		public GarbageCollector()
		{
			TimerState tsl = new TimerState();
			System.Threading.TimerCallback tcb = new System.Threading.TimerCallback(this.Execute);
			// start the timer in 10000 milisec and let it run for each 1 min.
			System.Threading.Timer oTimer = new System.Threading.Timer(tcb,tsl,10000,60000);
			tsl.oTimer = oTimer;
			// Holding the timer in a field keeps it referenced for as long as this object lives,
			// so it keeps firing.
			m_oTimer = oTimer;
		}
		public void Add(string strFullPath)
		{
            try
			{
				m_hasGarbageCollector.Add(strFullPath,"");					
			}
			catch(System.Exception err)
			{
				STLogger.LogMessage(err.Message);
			}
		}
		public IDictionaryEnumerator GetEnumerator()
		{
			return ((Hashtable)m_hasGarbageCollector.Clone()).GetEnumerator();
		}

		public void Execute(Object state)
		{
			if (blnRunning == true)
				return;

			blnRunning = true;

			// Collects the paths to drop from the queue once the copy has been walked.
			Hashtable htChild = new Hashtable(m_hasGarbageCollector.Count);
			try
			{
				if(m_hasGarbageCollector.Count>0)
				{
					try
					{
						IDictionaryEnumerator enumerator = ((Hashtable)m_hasGarbageCollector.Clone()).GetEnumerator();
						enumerator.Reset();
						while (enumerator.MoveNext()) 
						{
							string strPath = (string)enumerator.Key;
							if(!File.Exists(strPath))
							{
								// A path that is already gone, whether removed here or elsewhere,
								// is dropped; a path whose delete fails stays queued for the next
								// tick.
								htChild.Add(strPath,"");
							}
							else
							{
								try
								{
									File.Delete(strPath);
									htChild.Add(enumerator.Key,"");
								}
								catch(Exception err)
								{
									STLogger.LogMessage(err.Message);
								}
							}
						}					
					}
					catch(Exception err)
					{
						STLogger.LogMessage(err.Message);
					}
					// remove the items from the hashtable that have been removed from the file system
					foreach (String key in htChild.Keys)
					{
						m_hasGarbageCollector.Remove(key);
					}
				}
			}											
			catch(Exception err)
			{
				STLogger.LogMessage(err.Message);
			}
			finally
			{
				blnRunning = false;
			}
		}
	}	

	/// <summary>
	/// Carries the timer as the state passed to each callback; Execute does not read it.
	/// </summary>
	class TimerState {
		public System.Threading.Timer oTimer;
	}

	/// <summary>
	/// A cached profile: the full path it was loaded from, its XML with the GUID attribute added,
	/// and that GUID.
	/// </summary>
	class Profile
	{
		public string FileName;
		public string XML;
		public string Guid;
	}

}
