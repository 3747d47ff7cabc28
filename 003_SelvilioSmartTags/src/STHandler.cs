/*
 * Builds one shared set of recognition structures per application domain and fills it from the
 * configured recognizers. The static constructor creates the string resources and a WordsHash. It
 * puts TermsParser and DSReader on top of that hash for loading and TermsRecognizer over the same
 * hash for matching, then calls LoadDataSets. LoadDataSets restores the cached hash from
 * DataHash.bin and walks the recognizers in Profile. It refreshes "dataset" entries from the web
 * service when due or absent, registers "regexp" entries as pattern recognizers, and rewrites the
 * cache when it changed. Any failure clears m_bValid, after which TermsRecognizer returns null and
 * GetPreparsedNamespaceName returns an empty string.
 */
using System;
using System.Resources;
using System.Net; 
using System.Reflection;  
using System.Windows.Forms;
using SmartTagLib; 

namespace Selvilio.SmartTags
{
	internal class STHandler
	{
		
		internal static WordsHash m_WordsHash = null;						// unique hash entry data structure used for storing word -> recognized terms
		private static TermsParser m_TermsParser = null;					// parser class of STAttain used for extracting recognized words and determining their coresponding recognized terms
		private static DSReader m_DSReader = null;							// stores data in an internal data structure used for keeping loaded and parsed terms
		private static TermsRecognizer m_TermsRecognizer = null;			// provides methods for parsing text e.g querying for the existence of recognized terms
		/// <summary>
		/// Starts as Profile.IsValid and is afterwards only ever cleared: by a failed construction,
		/// an unreadable recognizer setting, a failed cache save or any exception while loading;
		/// nothing sets it back to true.
		/// </summary>
		private static bool m_bValid = false;								// flag which indicates if local smart tag settings (stored /Plugins/) are properly specified
		private static string m_csErrorVisibleName = "Selvilio Smart Tags (error has occured)";	// error visible name
		private static ResourceManager m_STAttainResources = null;			// multilanguage string resources
		

		// constructor; it is called once per application life cycle
		// also loads all defined data sets
		static STHandler()
		{
			// A failure here is only logged; m_STAttainResources then stays null and every
			// GetResourceString call falls into its catch and returns an empty string, so the
			// logged error messages below lose their text.
			try
			{
				m_STAttainResources = new ResourceManager("Selvilio.SmartTags.STAttain", Assembly.GetExecutingAssembly());
			}
			catch (Exception ex)
			{
				STLogger.LogMessage("Error while initialization of ResourceManager class. " + ex.ToString());
			}

			// check if SmartTagSettings.xml file is properly specified
			m_bValid = Profile.IsValid;

			// initialize internal data structures
			try
			{
				// The parser and the recognizer receive the same WordsHash instance, so terms that
				// DSReader feeds through TermsParser while loading are exactly what
				// TermsRecognizer later matches against.
				m_WordsHash = new WordsHash();
				m_TermsParser = new TermsParser(m_WordsHash);
				m_DSReader = new DSReader(m_TermsParser);
				m_TermsRecognizer = new TermsRecognizer(m_WordsHash);
			}
			catch (Exception ex)
			{
				STLogger.LogMessage(GetResourceString("Error046") + ex.ToString() );
				m_bValid = false;
				// Returning here skips LoadDataSets, leaving the structures empty and the handler
				// invalid.
				return;
			}

			// load data sets
			LoadDataSets();

		}

		// returns the value indicating whether the settings are valid
		public static bool IsValid
		{
		  get { return m_bValid; }
		}
		#region Following property provides initialization of UI properties

		// returns visible name of the module the Add-in is generating
		public static string ErrorVisibleName
		{
		  get { return m_csErrorVisibleName; }
		}

		#endregion

		// returns the terms recognizer
		public static TermsRecognizer TermsRecognizer
		{
			get
			{
				// Callers get null whenever the settings or the loading failed and must check for
				// it before recognizing text.
				if (!IsValid) return null;
				return m_TermsRecognizer;
			}
		}

		// returns the (already) preparsed namespace name for the namespace number provided as parameter
		// or empty string if the settings are not valid
		public static string GetPreparsedNamespaceName(int iNamespaceNumber)
		{
			if (!IsValid) return "";
			return m_WordsHash.GetNamespaceName(iNamespaceNumber);
		}

		// Loads all defined data sets
		private static void LoadDataSets()
		{

			// Also stops here when Profile reported invalid settings, so nothing is loaded,
			// fetched or cached in that case.
			if (!IsValid) return;

			try
			{
				string csGUID, csLastUpdateTime, csLastUpdateInterval;
				string csRecType, csDSName, csPattern;

				// try to read the DataHash.bin file which keeps the internal serialized WordsHash data structure
				bool bDataHashFileExists = m_WordsHash.ReadFromBinaryFile(Config.LocalApplicationDataPath + @"\DataHash.bin");
				// Without the cache the stored GUIDs are dropped, so a GUID recorded for data that
				// is no longer loaded cannot make the GUID comparison below skip a reload.
				if (!bDataHashFileExists) Config.RemoveStoredDataSetGUIDs();

				// load each data set
				bool bAtLeastOneDatasetIsUpdated = false;
				for (int i = 0; i < Profile.TypeNodesCount; i++)
				{
					// get namespace name
					int iRecCnt = Profile.GetRecognizersCount(i);
					// Type nodes without recognizers are skipped before their namespace name is
					// read.
					if (iRecCnt == 0) continue;
					string csNamespaceName = Profile.GetNamespaceName(i);

					// check recognizers
					for (int j = 0; j < iRecCnt; j++)
					{
						// get recognizer data
						if (!Profile.GetRecognizer(i, j, out csRecType, out csDSName, 
							out csLastUpdateTime, out csLastUpdateInterval, out csPattern)) 
						{
							// One unreadable recognizer aborts the whole load: sets loaded earlier
							// in this loop stay in memory, but DataHash.bin is not rewritten and
							// the handler turns invalid.
							m_bValid = false; 
							return;
						}

						// load data set
						if (csRecType.ToLower().Equals("dataset"))
						{
							// DSNAME names the dataset: it is the type name looked up in
							// WordsHash, the name sent to the web service and the key of the
							// stored GUID, so it is required.
							if (csDSName == null) 
							{
								m_bValid = false; 
								return;
							}

							bool bUpdateDataset = false;
							// dataset haven't been loaded yet
							if (csLastUpdateTime == null || csLastUpdateInterval == null || !bDataHashFileExists) 
								bUpdateDataset = true;
							// invalid data format
							else if (csLastUpdateTime.Length != 14) bUpdateDataset = true;
							else
							{
								// see if it's time for dataset update
								int iLastUpdateInterval = Convert.ToInt32(csLastUpdateInterval);
								// The timestamp is read by position: characters 0-3 year, 4-5
								// month, 6-7 day, 9-10 hour and 12-13 minute, with characters 8
								// and 11 skipped and seconds set to zero. Non-numeric or
								// out-of-range parts throw, and the outer catch turns that into an
								// invalid handler.
								DateTime dtLastUpdateTime = new DateTime(Convert.ToInt32(csLastUpdateTime.Substring(0, 4)),
									Convert.ToInt32(csLastUpdateTime.Substring(4, 2)), Convert.ToInt32(csLastUpdateTime.Substring(6, 2)),
									Convert.ToInt32(csLastUpdateTime.Substring(9, 2)), Convert.ToInt32(csLastUpdateTime.Substring(12, 2)), 0);

								// The interval is in minutes and a reload is due once the last
								// update plus the interval is not later than now; with an interval
								// of 60 and a last update at 10:00, any load from 11:00 on
								// reloads.
								if (dtLastUpdateTime.AddMinutes(iLastUpdateInterval).CompareTo(DateTime.Now) <= 0) bUpdateDataset = true;
							}

							// reload dataset if it is missing in the loaded data (these settings are defined with the NAMESPACE and DSNAME attributes)
							if (bDataHashFileExists && !bUpdateDataset)
							{
								// datased already exists, so check history for existance (reload dataset again if it is not already loaded)
								if (m_WordsHash.GetTypeNumber(csDSName) == 0  ||
									m_WordsHash.GetNamespaceNumber(csNamespaceName) == 0) bUpdateDataset = true;
							}

							if (bUpdateDataset)
							{
								// Every dataset that needs a refresh makes its own web-service
								// call with the current user's default credentials.
								WebService ws = new WebService(Config.WebServicesURL);
								ws.Credentials = CredentialCache.DefaultCredentials;
								
								// check if updated data set exists
								csGUID = ws.GetDataSetName(csDSName);
								// A null name from the service leaves any data already loaded for
								// this set untouched and records nothing.
								if (csGUID != null)
								{
									// if csGUID differs with the one saved in binary exists
									// then construct DataSet again
									// compare GUIDs (last update)
									if (!(Config.GetStoredDataSetGUID(csDSName).Equals(csGUID)))
									{
										// The flag is raised before the read because RemoveDataset
										// below changes the hash whether or not the read succeeds,
										// so the cache has to be rewritten either way.
										bAtLeastOneDatasetIsUpdated = true;

										// last update time of dataset is not the same

										// if it already exists, first remove it
										// (theoretically remove method won't throw exception - it's safe)
										m_WordsHash.RemoveDataset(csDSName, csNamespaceName);    

										// read new data set
										// DataSetName is the same in this case; ReadDataSet will reuse the one that already exists
										// provided that removeDataSet sqeuence is executed before
										if (m_DSReader.ReadDataSet(csDSName, csNamespaceName)) 
										{
											// dataset was loaded successfully

											// update last refresh time
											Profile.UpdateLastUpdateTime(i, j);
											// The GUID and last update time are recorded only
											// after a successful read, so a failed read keeps the
											// old GUID and the set is fetched again on the next
											// load.
											Config.UpdateStoredDataSetGUID(csDSName, csGUID);
										}
									}
								}
							}
                            
						}

						// load terms
						if (csRecType.ToLower().Equals("regexp"))
						{
							// For regexp recognizers the PATTERN attribute holds the
							// pattern, or the keyword EMAIL or URL, passed to AddRegExpRecognizer;
							// the compiled expressions live only in TermsRecognizer and are
							// rebuilt on every load.
							if ((csPattern != null) && (csPattern.Length != 0))
							{
								m_TermsRecognizer.AddRegExpRecognizer(csPattern, csNamespaceName);
							}
						}
					}
				}

				// The cache is written only when it may differ from the file: the file was absent
				// or at least one set was replaced.
				if (!bDataHashFileExists || bAtLeastOneDatasetIsUpdated) 
				{
					// A failed save marks the handler invalid even though the data is already
					// loaded in memory.
					if (!m_WordsHash.SaveToBinaryFile(Config.LocalApplicationDataPath + @"\DataHash.bin"))
					{
						m_bValid = false;
					}
				}

				// save updateted guids
				Config.SaveDataSetLog();
			}
			catch (Exception ex)
			{
				// Any exception, such as a web-service failure or a malformed timestamp, ends the
				// loop at that point and marks the handler invalid.
				STLogger.LogMessage(GetResourceString("Error047") + ex.ToString());
				m_bValid = false;
			}


		}

		// Returns multilanguage string resources
		public static string GetResourceString(string sResName)
		{
			try
			{
				// If the ResourceManager was never created or the lookup throws, the error is
				// logged and an empty string is returned, so building a log message from it does
				// not raise a further exception.
				return m_STAttainResources.GetString(sResName);
			}
			catch (Exception ex)
			{
				STLogger.LogMessage("Error reading resource string '" + sResName + "'. " + ex.ToString());
				return "";
			}

		}

	}
}
