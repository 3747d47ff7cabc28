/*
 * Finishes a setup run by editing the installed Config.xml and, if asked, turning on HTTP
 * compression in IIS. All work happens in Commit, which takes the assembly path, subdirectory
 * names and a gzip flag from the installer context parameters. It rewrites the Directories node of
 * Config.xml, creates the matching folders next to the assembly, then writes a temporary batch
 * file. That batch runs adsutil.vbs through cscript once per setting and restarts IIS. The batch
 * file and adsutil.vbs are deleted afterwards.
 */
using System;
using System.Configuration;
using System.Configuration.Install;
using System.ComponentModel;
using System.Collections;
using System.IO;
using System.Xml;
using System.Diagnostics;

namespace WSConfigModifier {

	/// <summary>
	/// RunInstaller(true) lets installer tools find this class and call its Install, Commit,
	/// Rollback and Uninstall overrides.
	/// </summary>
	[RunInstaller(true)]
	public class ConfigModifier : System.Configuration.Install.Installer {
		/// <summary>
		/// These file names are joined to the directory that holds the assembly, except
		/// cscript.exe, which is taken from the system folder.
		/// </summary>
		private const string m_csConfigFileName = "Config.xml";
		private const string m_csCScriptFileName = "cscript.exe";
		private const string m_csAdsUtilFileName = "adsutil.vbs";
		private const string m_csBatchFileName = "gzipreg.bat";

		///<summary>
		/// Required designer variable.
		///</summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Parameters that are passed to adsutil.vbs script
		/// </summary>
		private string[] m_asAdsUtil_Params = 
			{
				"set w3svc/Filters/Compression/Parameters/HcDoDynamicCompression 1",
				"set w3svc/Filters/Compression/Parameters/HcDoStaticCompression 1",
				"set W3Svc/Filters/Compression/GZIP/HcFileExtensions \"htm\" \"html\" \"txt\" \"xml\"",
				"set W3Svc/Filters/Compression/DEFLATE/HcFileExtensions \"htm\" \"html\" \"txt\" \"xml\"",
				"set W3Svc/Filters/Compression/GZIP/HcScriptFileExtensions \"wsdl\" \"WSDL\" \"asp\" \"dll\" \"exe\" \"asmx\"",
				"set W3Svc/Filters/Compression/DEFLATE/HcScriptFileExtensions \"wsdl\" \"WSDL\" \"asp\" \"dll\" \"exe\" \"asmx\""
			};

		public ConfigModifier() {
			// This call is required by the Designer.
			InitializeComponent();

		}
		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}

		public override void Install( IDictionary stateSaver ) {
			base.Install (stateSaver);
		}

		/// <summary>
		/// Base Commit runs first, so these edits happen only once the install has committed.
		/// </summary>
		public override void Commit( IDictionary stateSaver ) {
			base.Commit (stateSaver);
			string sAssemblyPath = Context.Parameters["assemblypath"];
			string sProfilesSubDirName = Context.Parameters["profilessubdirname"];
			string sDataSetsSubDirName = Context.Parameters["datasetssubdirname"];

			// Without an assembly path there is no directory to work in, so nothing is changed.
			if (sAssemblyPath == null || sAssemblyPath.Length == 0) {
				return;
			}
			if (sProfilesSubDirName == null || sProfilesSubDirName.Length == 0) {
				sProfilesSubDirName = "Profiles";
			}
			// A name with a path separator or drive colon falls back to the default, so "..\x"
			// becomes "Profiles" and the folder stays directly under the install directory.
			if (sProfilesSubDirName.IndexOf("\\") != -1 || 
				sProfilesSubDirName.IndexOf("/") != -1 || 
				sProfilesSubDirName.IndexOf(":") != -1) {
				sProfilesSubDirName = "Profiles";
			}

			if (sDataSetsSubDirName == null || sDataSetsSubDirName.Length == 0) {
				sDataSetsSubDirName = "DataSets";
			}
			if (sDataSetsSubDirName.IndexOf("\\") != -1 || 
				sDataSetsSubDirName.IndexOf("/") != -1 || 
				sDataSetsSubDirName.IndexOf(":") != -1) {
				sDataSetsSubDirName = "DataSets";
			}

			int iIndex = sAssemblyPath.LastIndexOf("\\");			
			if (iIndex == -1) {
				return;
			}

			// Keeps the path up to and including the last backslash: "C:\App\WS.dll" gives iIndex
			// 6 and leaves "C:\App\".
			string sConfigDir = sAssemblyPath.Remove(iIndex + 1, sAssemblyPath.Length-iIndex-1);
			string sConfigPath = sConfigDir + ConfigModifier.m_csConfigFileName;

			try {
				XmlDocument obConfigXML = new XmlDocument();
				obConfigXML.Load(sConfigPath);
				XmlNode obDirectoriesNode = obConfigXML.SelectSingleNode("/Configuration/Directories");
				
				// If the node is missing, the method returns here and the gzip step is skipped as
				// well.
				if (obDirectoriesNode != null) {
					// RemoveAll drops all children and attributes, so afterwards the node holds
					// only the Profile and Dataset elements.
					obDirectoriesNode.RemoveAll();

					XmlElement obElementProfile = obConfigXML.CreateElement("Profile");
					obElementProfile.InnerText = sProfilesSubDirName;
					obDirectoriesNode.AppendChild(obElementProfile);
					XmlElement obElementDataset = obConfigXML.CreateElement("Dataset");
					obElementDataset.InnerText = sDataSetsSubDirName;
					obDirectoriesNode.AppendChild(obElementDataset);

					Directory.CreateDirectory(sConfigDir + sProfilesSubDirName);
					Directory.CreateDirectory(sConfigDir + sDataSetsSubDirName);

					obConfigXML.Save(sConfigPath);
				}
				else {
					return;
				}
			}
			catch (Exception ex) {
				// Load, save or directory errors are only traced, and the gzip step below still
				// runs.
				Trace.WriteLine("Error while modifying Config.xml configuration file. " + ex.ToString());
			}

			string sEnableGzipSupport = Context.Parameters["enablegzipsupport"];
			if (sEnableGzipSupport == null || sEnableGzipSupport.Length == 0) {
				return;
			}

			// Only the exact string "1" turns compression on.
			if (!sEnableGzipSupport.Equals("1")) {
				return;
			}

			try {
				string sCScriptExecPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\" + 
										  ConfigModifier.m_csCScriptFileName;
				string sAdsUtilPath = sConfigDir + ConfigModifier.m_csAdsUtilFileName;				
				string sBatchFileName = sConfigDir + ConfigModifier.m_csBatchFileName;

				TextWriter objBatchFile = new StreamWriter(sBatchFileName);
				objBatchFile.WriteLine("@echo off");
				foreach (string sParam in this.m_asAdsUtil_Params) {
					objBatchFile.WriteLine("\"" + sCScriptExecPath + "\" \"" + sAdsUtilPath + "\" " + sParam);
				}
				objBatchFile.WriteLine(Environment.GetFolderPath(Environment.SpecialFolder.System)
										+ "\\IISreset.exe /restart");
				objBatchFile.Close();
				
				Process objBatchProcess = Process.Start(sBatchFileName);

				// Waiting lets the batch finish before it and the script it calls are deleted.
				objBatchProcess.WaitForExit();
				File.Delete(sBatchFileName);
				File.Delete(sAdsUtilPath);						
			}
			catch (Exception ex) {
				Trace.WriteLine("Error setting up the GZIP compression support in the ISS. " + ex.ToString());
			}
		}

		/// <summary>
		/// Rollback and Uninstall do only the base work and do not undo the edits made in Commit.
		/// </summary>
		public override void Rollback( IDictionary stateSaver ) {
			base.Rollback (stateSaver);
		}

		public override void Uninstall( IDictionary stateSaver ) {
			base.Uninstall (stateSaver);
		}
		#endregion
	}
}
