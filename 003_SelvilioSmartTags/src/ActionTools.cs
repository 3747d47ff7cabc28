/*
 * Holds the add-in's configuration and local cache, all set up by Config's static constructor the
 * first time any Config member is used. That constructor reads WebServicesDefinition.xml from the
 * assembly's folder and chooses a data folder under the local application data path. It then sets
 * the logger mode, loads DataSetLog.bin into DataCache, downloads the WSDL file when it is due or
 * missing, creates the web service client and downloads the profile when it is due or missing.
 * Only then does it set IsValid and write the cache back, so any early return or exception leaves
 * IsValid false. DataCache holds DataLogItem pairs: the profile entry has Name "PROFILE" and the
 * profile GUID as Key, while dataset entries have the dataset name wrapped in '#' as Key and its
 * GUID as Name.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Reflection;
using System.Diagnostics;

namespace Selvilio.SmartTags
{
    /// <summary>
    /// Key/name pair kept in DataCache; Config writes it to disk field by field with BinaryWriter
    /// rather than through the Serializable attribute.
    /// </summary>
    [Serializable]
    public class DataLogItem
    {
        string m_sName = null;
        string m_sKey = null;

        internal string Name
        {
            get { return m_sName; }
            set { m_sName = value; }
        }

        internal string Key
        {
            get { return m_sKey; }
            set { m_sKey = value; }
        }

        public DataLogItem()
        {
        }

        public DataLogItem(string sKey, string sName)
        {
            Key = sKey;
            Name = sName;
        }
    }
    #region CONFIG CLASS

    /// <summary>
    /// Static holder whose fields are filled by the static constructor and the update methods
    /// below; paths, URL and cache are only complete once IsValid is true.
    /// </summary>
    class Config
    {
        const string WSDLFILE = "SmartTagWebService.WSDL";
        const string PROFILE = "Profile.xml";
        const string DATASETLOG = "DataSetLog.bin";
        
        static string m_sConfigurationFullPath;
        /// <summary>
        /// Endpoint refresh interval in days: the constructor adds it with AddDays, and 0 means
        /// refresh on every start.
        /// </summary>
        static int m_iEndpointsUpdateFrequency;
        /// <summary>
        /// Profile refresh interval in minutes: the constructor adds it with AddMinutes, and 0
        /// means refresh on every start.
        /// </summary>
        static int m_iProfileUpdateFrequency;
        static DateTime m_dateProfileLastUpdate;
        static DateTime m_dateEndpointsLastUpdate;
        static string m_sLocalApplicationDataPath;
        static string m_sProfileFullPath;
        static string m_sWebServicesURL;
        static string m_sDataSetLogFullPath;
        /// <summary>
        /// Set true only as the last step of a static constructor that ran to the end.
        /// </summary>
        static bool m_IsValid = false;

        static public string AssemblyDirectory
        {
            get
            {
                String sReturn = "";
                try
                {
                    Assembly ass = System.Reflection.Assembly.GetExecutingAssembly();
                    String path = ass.CodeBase;
                    if (path.IndexOf("file:///") == 0)
                    {
                        // "file:///C:/x" keeps "C:/x"; a Unix "file:///home/x" keeps its leading "/"
                        path = path.Remove(0, Path.DirectorySeparatorChar == '/' ? 7 : 8);
                        int i = path.LastIndexOf("/");
                        if (i != -1) sReturn = path.Remove(i, path.Length - i);
                    }
                }
                catch (Exception Exc) { Trace.WriteLine("Error while receiving the assembly directory. " + Exc.ToString()); }
                return sReturn;
            }
        }

        public static int EndpointsUpdateFrequency
        {
            get { return m_iEndpointsUpdateFrequency; }
        }
        public static DateTime EndpointsLastUpdate
        {
            get { return m_dateEndpointsLastUpdate; }
        }
        public static int ProfileUpdateFrequency
        {
            get { return m_iProfileUpdateFrequency; }
        }

        public static DateTime ProfileLastUpdate
        {
            get { return m_dateProfileLastUpdate; }
        }

        public static string ConfigurationFullPath
        {
            get { return m_sConfigurationFullPath; }
        }

        public static string LocalApplicationDataPath
        {
            get { return m_sLocalApplicationDataPath; }
        }

        public static string ProfileFullPath
        {
            get { return m_sProfileFullPath; }
        }

        public static string LocalWSDLFileFullPath
        {
            // Path of the cached WSDL copy in the data folder; CacheWSDLFileLocal downloads it and
            // GetWebServicesURL reads it.
            get { return m_sLocalApplicationDataPath + "\\" + WSDLFILE; }
        }

        public static string WebServicesURL
        {
            get
            {
                // The WSDL is re-read only while the cached value is the empty string; a null
                // field is returned unchanged.
                if (m_sWebServicesURL == "") m_sWebServicesURL = GetWebServicesURL;
                return m_sWebServicesURL;
            }
        }

        /// <summary>
        /// Reads the cached WSDL node by node until the reader's qualified name is "soap:address",
        /// then caches and returns its location attribute, so the prefix must be exactly "soap". A
        /// missing file, a parse error or a file without that element returns "" without
        /// assigning the field.
        /// </summary>
        static private string GetWebServicesURL
        {
            get
            {
                try
                {
                    using (XmlTextReader xmlTextReader = new XmlTextReader(LocalWSDLFileFullPath))
                    {
                        xmlTextReader.WhitespaceHandling = WhitespaceHandling.None;
                        while (xmlTextReader.Name != "soap:address")
                        {
                            if (!xmlTextReader.Read()) return "";
                        }
                        m_sWebServicesURL = xmlTextReader.GetAttribute("location");
                        return m_sWebServicesURL;
                    }
                }
                catch (Exception Exc)
                {
                    Trace.WriteLine(Exc.ToString());
                    return "";
                }

            }
        }

        static private void WriteDataLogString(BinaryWriter bw, string sValue)
        {
            // A presence flag precedes each string so that null and empty values survive the round
            // trip; ReadDataLogString reads the same order back.
            bw.Write(sValue != null);
            if (sValue != null) bw.Write(sValue);
        }

        static private string ReadDataLogString(BinaryReader br)
        {
            if (!br.ReadBoolean()) return null;
            return br.ReadString();
        }

        /// <summary>
        /// Expects an Int32 count followed by a key and a name for each item; a truncated or
        /// foreign file throws here, and the static constructor then deletes it and starts with an
        /// empty cache.
        /// </summary>
        static private ArrayList ReadDataCache(Stream s)
        {
            BinaryReader br = new BinaryReader(s);
            int iCount = br.ReadInt32();
            ArrayList list = new ArrayList();
            for (int i = 0; i < iCount; i++)
            {
                string sKey = ReadDataLogString(br);
                string sName = ReadDataLogString(br);
                list.Add(new DataLogItem(sKey, sName));
            }
            return list;
        }

        /// <summary>
        /// Rewrites the whole cache file: the old file is deleted first, then the count and every
        /// item are written in the layout ReadDataCache expects. Failures, including a null
        /// DataCache, are only traced and not reported to the caller.
        /// </summary>
        public static void SaveDataSetLog()
        {
            if (File.Exists(m_sDataSetLogFullPath))
            {
                try { File.Delete(m_sDataSetLogFullPath); }
                catch (Exception Exc) { Trace.WriteLine(Exc.ToString()); }
            }
            try
            {
                Stream s = File.Open(m_sDataSetLogFullPath, FileMode.Create, FileAccess.Write, FileShare.None);
                BinaryWriter bw = new BinaryWriter(s);
                bw.Write(DataCache.Count);
                foreach (DataLogItem dl in DataCache)
                {
                    WriteDataLogString(bw, dl.Key);
                    WriteDataLogString(bw, dl.Name);
                }
                bw.Flush();
                s.Close();
            }
            catch (Exception Exc)
            {
                Trace.WriteLine(Exc.ToString());
            }
        }

        const string WSDFILE = "WebServicesDefinition.xml";
        /// <summary>
        /// Tries each ENDPOINT URL in document order and stops downloading after the first success;
        /// later endpoints are skipped by the flag, not by leaving the loop. A successful download
        /// creates LASTUPDATE if needed, stamps it and saves the config. Returns true only when
        /// some download succeeded.
        /// </summary>
        static private bool CacheWSDLFileLocal(ref XmlDocument xmlDocumentConfig)
        {
            bool bUpdatedWSDL = false;

            try
            {
                XmlNodeList xmlNodeEndpointList = xmlDocumentConfig.SelectNodes("/CONFIG/WEBSERVICESDEFINITION/WSDLENDPOINTS/ENDPOINT");
                System.Net.WebClient webClient = new System.Net.WebClient();
                webClient.Credentials = System.Net.CredentialCache.DefaultCredentials;

                bUpdatedWSDL = false;
                if (xmlNodeEndpointList.Count > 0)
                {
                    for (int i = 0; i < xmlNodeEndpointList.Count; i++)
                    {
                        if (!bUpdatedWSDL)
                        {
                            try
                            {
                                webClient.DownloadFile(xmlNodeEndpointList.Item(i).InnerText, LocalWSDLFileFullPath);
                                bUpdatedWSDL = true;
                                if (xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/WSDLENDPOINTS/@LASTUPDATE") == null)
                                {
                                    XmlAttribute objLastUpdateXAF = xmlDocumentConfig.CreateAttribute("LASTUPDATE");
                                    xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/WSDLENDPOINTS").Attributes.SetNamedItem(objLastUpdateXAF);
                                }
                                //Update LastUpdated config value
                                m_dateEndpointsLastUpdate = Convert.ToDateTime(DateTime.Now.ToString());
                                // The in-memory date goes through the current culture's string
                                // form, which drops the fraction of a second; the stored text uses
                                // the "yyyyMMdd HH:mm" layout that the static constructor parses
                                // back at fixed offsets.
                                xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/WSDLENDPOINTS/@LASTUPDATE").InnerText = (DateTime.Now.ToString("yyyyMMdd HH:mm"));
                                xmlDocumentConfig.Save(m_sConfigurationFullPath);
                            }
                            catch (Exception ex)
                            {
                                // A failing endpoint is logged with its URL and the next one is
                                // tried; a failed config save after a download also lands here,
                                // but the flag is already set, so no further endpoint is tried.
                                STLogger.LogMessage(
                                    STHandler.GetResourceString("Error013_1") + xmlNodeEndpointList.Item(i).InnerText + STHandler.GetResourceString("Error013_2") + ex.ToString());
                            }
                        }
                    }
                }

            }
            catch (Exception Exc)
            {
                Trace.WriteLine(Exc.ToString());
                return false;
            }

            if (!bUpdatedWSDL)
            {
                Trace.WriteLine("The WSDL file cound not be downloaded.");
                return false;
            }

            return true;
        }

        //Get WebServices Registration
        static private WebService GetWebServices(ref XmlDocument xmlDocumentConfig)
        {
             // Builds the client from the URL in the cached WSDL; if construction throws, the WSDL
             // is downloaded again and construction is retried once. Returns null when that
             // download or the retry fails.
             WebService objWS;
             try
             {
                //First time to try to use the service using the WEBService Asmx URL
                objWS = new WebService(GetWebServicesURL);
                objWS.Credentials = System.Net.CredentialCache.DefaultCredentials;
                return objWS;
             }
             catch
             {
                //Second time to try to use the service after downloading the WSDL file again
                if (CacheWSDLFileLocal(ref xmlDocumentConfig))
                {
                    try
                    {
                        objWS = new WebService(GetWebServicesURL);
                        objWS.Credentials = System.Net.CredentialCache.DefaultCredentials;
                        return objWS;
                    }
                    catch (Exception Exc)
                    {
                        Trace.WriteLine(Exc.ToString());
                        return null;
                    }
                }
                else return null;
            }
        }

        public static bool IsValid { get { return m_IsValid; } }


        /// <summary>
        /// Stays null if the static constructor returns before the cache is loaded, so the GUID
        /// methods below rely on a Config that got that far.
        /// </summary>
        static public ArrayList DataCache = null;

        /// <summary>
        /// Looks up the key "#" + name + "#", so "Orders" searches for "#Orders#"; returns the
        /// first match's Name, or "" when the name is empty or nothing matches.
        /// </summary>
        public static string GetStoredDataSetGUID( string sDSName )
        {
            if (sDSName==null || sDSName.Length==0)
            { STLogger.LogMessage(STHandler.GetResourceString("Error111"));return ""; }

            string sGUID = "";
            string sDSNameCache = "#" + sDSName + "#";
            for (int i = 0; i < DataCache.Count; i++)
            {
                DataLogItem dl = (DataLogItem)DataCache[i];
                if (dl.Key.Equals(sDSNameCache)) 
                { 
                    sGUID = dl.Name; 
                    break; 
                }
            }
            return sGUID;
        }

        /// <summary>
        /// Removes every entry whose key starts and ends with '#', the form dataset entries are
        /// stored under. i advances only when an entry stays, since RemoveAt shifts the next entry
        /// into position i. An empty or null key throws, is logged, and that entry is kept.
        /// </summary>
        public static void RemoveStoredDataSetGUIDs()
        {
            int i=0;
            while(i < DataCache.Count)
            {
                DataLogItem dl = (DataLogItem)DataCache[i];
                try
                {
                    if (dl.Key[0] == '#' && dl.Key[dl.Key.Length - 1] == '#')
                    {
                        DataCache.RemoveAt(i);
                        continue;
                    }
                }
                catch (Exception ExErr) 
                { 
                    STLogger.LogMessage(STHandler.GetResourceString("Error112") + ExErr.ToString()); 
                }
                i++;
            }
        }

        /// <summary>
        /// Updates the GUID in place when the wrapped key exists, otherwise appends a new entry;
        /// empty arguments are logged and ignored. Changes reach disk only through SaveDataSetLog.
        /// </summary>
        public static void UpdateStoredDataSetGUID(string sDSName, string sDSGuid)
        {
            if (sDSName == null || sDSName.Length == 0)
            { STLogger.LogMessage(STHandler.GetResourceString("Error113")); return; }
            if (sDSGuid == null || sDSGuid.Length == 0)
            { STLogger.LogMessage(STHandler.GetResourceString("Error114")); return; }

            string sDSNameCache = "#" + sDSName + "#";
            for (int i = 0; i < DataCache.Count; i++)
            {
                DataLogItem dl = (DataLogItem)DataCache[i];
                if (dl.Key.Equals(sDSNameCache)) 
                {
                    dl.Name = sDSGuid;
                    return; 
                }
            }
            DataCache.Add(new DataLogItem(sDSNameCache, sDSGuid));
        }

        /// <summary>
        /// Runs once, on first use of Config; each return below leaves IsValid false, and only a
        /// run that reaches the end marks the configuration valid.
        /// </summary>
        static Config()
        {
            m_IsValid = false;
            try
            {                
                // The configuration file sits next to the add-in assembly; AssemblyDirectory
                // yields '/' separators, and a backslash joins the file name.
                string sPathConfig = AssemblyDirectory + "\\" + WSDFILE;
                string sFolderData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string sSTAttain = "STAttain";

                //Load XML Configuration files
                XmlDocument xmlDocumentConfig = new XmlDocument();
                try
                {
                    xmlDocumentConfig.Load(sPathConfig);
                    m_sConfigurationFullPath = sPathConfig;
                }
                catch (Exception exLoadDocument)
                {
                    //The configuration document not found
                    Trace.WriteLine(exLoadDocument.ToString());
                    // Without the configuration file nothing else is set up, and DataCache stays
                    // null.
                    return;
                }

                try
                {
                    // The data folder under the user's local application data folder is named by
                    // the NAME attribute when present, otherwise "STAttain", and it is created if
                    // missing.
                    if (xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/@NAME") != null)
                        m_sLocalApplicationDataPath = sFolderData + "\\" + xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/@NAME").Value;
                    else
                        m_sLocalApplicationDataPath = sFolderData + "\\" + sSTAttain;
                    if (!Directory.Exists(m_sLocalApplicationDataPath)) Directory.CreateDirectory(m_sLocalApplicationDataPath);
                }
                catch (Exception exError)
                {
                    Trace.WriteLine("The LocalApplicationDataPath can not be accessed or created: " + exError.ToString());
                    return;
                }

                //Get STAttain trace level from config
                if (xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/TRACE/@MODE") != null)
                {

                    int iTraceMode;
                    string sTraceFile = null;
                    // A MODE value that is not a number falls back to 0; values outside 0 to 4
                    // leave the logger as it was.
                    try { iTraceMode = System.Convert.ToInt32(xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/TRACE/@MODE").Value); }
                    catch { iTraceMode = 0; }

                    if (xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/TRACE/@NAME") != null)
                        sTraceFile = xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/TRACE/@NAME").Value;
                    else
                        sTraceFile = null;
                    
                    if (iTraceMode <= 4 && iTraceMode >= 0)
                    {
                        switch ((LoggerMode)iTraceMode)
                        {
                            case LoggerMode.None:
                                STLogger.SetLoggerMode(LoggerMode.None, sTraceFile);
                                break;
                            case LoggerMode.DebugWindow:
                                STLogger.SetLoggerMode(LoggerMode.DebugWindow, sTraceFile);
                                break;
                            case LoggerMode.LogFile:
                                // Only the file mode places the trace file inside the data folder;
                                // the other modes receive the NAME value as given, which is null
                                // when the attribute is absent.
                                STLogger.SetLoggerMode(LoggerMode.LogFile, m_sLocalApplicationDataPath + "\\" + sTraceFile);
                                break;
                            case LoggerMode.EventLog:
                                STLogger.SetLoggerMode(LoggerMode.EventLog, sTraceFile);
                                break;
                            default:
                                break;
                        }
                    }
                }

                //Initialize the local data cache
                m_sDataSetLogFullPath = m_sLocalApplicationDataPath + "\\" + DATASETLOG;
                // A file that cannot be parsed is closed, deleted and replaced by an empty cache;
                // a file that cannot be opened is logged and also replaced by an empty cache, but
                // stays on disk.
                if (File.Exists(m_sDataSetLogFullPath))
                {
                    try
                    {
                        Stream s = File.Open(m_sDataSetLogFullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        try
                        {
                            DataCache = ReadDataCache(s);
                        }
                        catch
                        {
                            if (File.Exists(m_sDataSetLogFullPath))
                            {
                                s.Close();
                                File.Delete(m_sDataSetLogFullPath);
                            }
                            DataCache = new ArrayList();
                        }
                        s.Close();
                    }
                    catch (Exception Exc)
                    {
                        STLogger.LogMessage(STHandler.GetResourceString("Error007") + m_sDataSetLogFullPath + " :" + Exc.ToString());
                        DataCache = new ArrayList();
                    }
                }
                else
                {
                    DataCache = new ArrayList();
                }

                //Endpoints
                bool bEndpointsUpdate = false;
                try
                {
                    // The endpoint interval is in days: with UPDATEFREQUENCY 7, a refresh is due
                    // once LASTUPDATE plus 7 days is at or before now. A missing frequency or a
                    // missing LASTUPDATE forces a refresh.
                    if (xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/WSDLENDPOINTS/@UPDATEFREQUENCY") != null)
                    {
                        m_iEndpointsUpdateFrequency = System.Convert.ToInt32(xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/WSDLENDPOINTS/@UPDATEFREQUENCY").Value);

                        if (m_iEndpointsUpdateFrequency == 0)// last update always
                        {
                            bEndpointsUpdate = true;
                        }
                        else
                        {
                            if (xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/WSDLENDPOINTS/@LASTUPDATE") != null)
                            {
                                string sEndpointsLastUpdate = xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/WSDLENDPOINTS/@LASTUPDATE").Value;
                                System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@"[0-9]{8} [0-9]{2}:[0-9]{2}");
                                System.Text.RegularExpressions.MatchCollection matches = regEx.Matches(sEndpointsLastUpdate);                                
                                // The regex only checks that exactly one pattern of eight digits,
                                // a space and hh:mm appears; the fields are then read at fixed
                                // offsets: 0-3 year, 4-5 month, 6-7 day, 9-10 hour and 12-13
                                // minute.
                                if (matches.Count == 1)
                                {
                                    try
                                    {
                                        DateTime LastUpdate = new DateTime(
                                            Convert.ToInt32(sEndpointsLastUpdate.Substring(0, 4))
                                            , Convert.ToInt32(sEndpointsLastUpdate.Substring(4, 2))
                                            , Convert.ToInt32(sEndpointsLastUpdate.Substring(6, 2))
                                            , Convert.ToInt32(sEndpointsLastUpdate.Substring(9, 2))
                                            , Convert.ToInt32(sEndpointsLastUpdate.Substring(12, 2)), 0);

                                        if (LastUpdate.AddDays(m_iEndpointsUpdateFrequency).CompareTo(DateTime.Now) <= 0)
                                        {
                                            bEndpointsUpdate = true;
                                        }
                                        else
                                        {
                                            bEndpointsUpdate = false;
                                        }
                                    }
                                    catch (Exception Exc)
                                    {
                                        // A value that matches the pattern but is not a valid date
                                        // is logged and leaves bEndpointsUpdate false.
                                        STLogger.LogMessage(STHandler.GetResourceString("Error008") + Exc.ToString());
                                    }
                                }
                                else
                                {
                                    // A LASTUPDATE without exactly one match stops the
                                    // constructor, so IsValid stays false.
                                    STLogger.LogMessage(STHandler.GetResourceString("Error009"));
                                    return;
                                }
                            }
                            else bEndpointsUpdate = true;
                        }
                    }
                    else
                    {
                        bEndpointsUpdate = true;
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a non-numeric UPDATEFREQUENCY, forces a refresh.
                    STLogger.LogMessage(ex.ToString());
                    bEndpointsUpdate = true;
                }
                //Check EnPoints
                if (!bEndpointsUpdate)
                {
                    //If the file WSDLFILE exists as a local file
                    //then we can start to trie to get the webervice
                    if (!File.Exists(m_sLocalApplicationDataPath + "\\" + WSDLFILE))
                    {
                        bEndpointsUpdate = true;
                    }
                }
                // Even when no refresh is due, a missing WSDL copy forces one; if the download
                // fails, the constructor stops with IsValid false.
                if (bEndpointsUpdate && !CacheWSDLFileLocal(ref xmlDocumentConfig))
                {
                    return;
                }
                

                //Profile
                bool bProfileUpdate = false;
                try
                {
                    // Same scheme as for the endpoints, but the profile interval is in minutes:
                    // with 30, a refresh is due once LASTUPDATE plus 30 minutes is at or before
                    // now.
                    if (xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/PROFILE/@UPDATEFREQUENCY") != null)
                    {
                        m_iProfileUpdateFrequency = System.Convert.ToInt32(xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/PROFILE/@UPDATEFREQUENCY").Value);

                        if (m_iProfileUpdateFrequency == 0) //Always update
                        {
                            bProfileUpdate = true;
                        }
                        else
                        {
                            if (xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/PROFILE/@LASTUPDATE") != null)
                            {
                                string sProfileLastUpdate = xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/PROFILE/@LASTUPDATE").Value;
                                System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@"[0-9]{8} [0-9]{2}:[0-9]{2}");
                                System.Text.RegularExpressions.MatchCollection matches = regEx.Matches(sProfileLastUpdate);
                                if (matches.Count == 1)
                                {
                                    try
                                    {
                                        DateTime LastUpdate = new DateTime(Convert.ToInt32(sProfileLastUpdate.Substring(0, 4))
                                            , Convert.ToInt32(sProfileLastUpdate.Substring(4, 2))
                                            , Convert.ToInt32(sProfileLastUpdate.Substring(6, 2))
                                            , Convert.ToInt32(sProfileLastUpdate.Substring(9, 2))
                                            , Convert.ToInt32(sProfileLastUpdate.Substring(12, 2)), 0);

                                        if (LastUpdate.AddMinutes(m_iProfileUpdateFrequency).CompareTo(DateTime.Now) <= 0)
                                        {
                                            bProfileUpdate = true;
                                        }
                                        else
                                        {
                                            bProfileUpdate = false;
                                        }
                                    }
                                    catch (Exception Exc) { STLogger.LogMessage(STHandler.GetResourceString("Error010") + Exc.ToString()); }
                                }
                                else
                                {
                                    // Unlike the endpoint case, this message goes to Trace rather
                                    // than STLogger; the constructor still stops with IsValid
                                    // false.
                                    Trace.WriteLine(STHandler.GetResourceString("Error011"));
                                    return;
                                }
                            }
                            else bProfileUpdate = true;
                        }
                    }
                    else
                    {
                        bProfileUpdate = true;
                    }
                }
                catch (Exception Exc)
                {
                    STLogger.LogMessage(Exc.ToString());
                    bProfileUpdate = true;
                }

                //Next code for profile status test
                m_sProfileFullPath = m_sLocalApplicationDataPath + "\\" + PROFILE;
                //Check profile loaded correctly
                if (!bProfileUpdate && !File.Exists(m_sProfileFullPath)) bProfileUpdate = true;

                // A null client throws below, so getting past this step takes a client that could
                // be built.
                WebService objWS = GetWebServices(ref xmlDocumentConfig);
                if (objWS != null)
                {
                    //If the profile is not downloaded and does not exist then download it
                    int iDataRegCacheIndexToUse = -1;
                    // Finds the entry named "PROFILE", whose Key is the GUID of the last saved
                    // profile. The entry stays in the cache; a successful download below gives it
                    // the new GUID, or adds it when there was none.
                    for (int i = 0; i < DataCache.Count; i++)
                    {                        
                        DataLogItem dl = (DataLogItem)DataCache[i];
                        if (dl.Name == "PROFILE")
                        {
                            iDataRegCacheIndexToUse = i;
                            break;
                        }
                    }
                    DataLogItem DataRegCache;
                    string sGUID_aux;
                    if (iDataRegCacheIndexToUse == -1)
                    {
                        DataRegCache = new DataLogItem();
                        sGUID_aux = "";
                    }
                    else
                    {
                        DataRegCache = (DataLogItem)DataCache[iDataRegCacheIndexToUse];
                        sGUID_aux = DataRegCache.Key;
                    }

                    if (bProfileUpdate || !File.Exists(m_sProfileFullPath))
                    {
                        // The flag is reused for the service's answer: a download happens when
                        // the profile file is missing or GUIDExists returns false for the cached
                        // GUID, which is "" when none was cached.
                        bProfileUpdate = File.Exists(m_sProfileFullPath) && objWS.GUIDExists(sGUID_aux);
                        if (!bProfileUpdate)
                        {
                            try
                            {
                                //Download Profile from webservice and Save Profile The XmlDocument object validate the profile data received                        
                                XmlDocument xmlProfile = new XmlDocument();
                                xmlProfile.LoadXml(objWS.GetProfile());
                                // The new GUID comes from the downloaded profile's GUID attribute;
                                // if that attribute is missing, the exception is traced and the
                                // entry keeps its old GUID.
                                DataRegCache.Key = xmlProfile.SelectSingleNode("/PROFILE/@GUID").Value;
                                DataRegCache.Name = "PROFILE";
                                if (iDataRegCacheIndexToUse == -1) DataCache.Add(DataRegCache);
                                xmlProfile.Save(m_sProfileFullPath);

                                //Update LastUpdated config value
                                if (xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/PROFILE/@LASTUPDATE") == null)
                                {
                                    XmlAttribute objLastUpdateXAF = xmlDocumentConfig.CreateAttribute("LASTUPDATE");
                                    xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/PROFILE").Attributes.SetNamedItem(objLastUpdateXAF);
                                }
                                m_dateProfileLastUpdate = Convert.ToDateTime(DateTime.Now.ToString());
                                xmlDocumentConfig.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/PROFILE/@LASTUPDATE").InnerText = (DateTime.Now.ToString("yyyyMMdd HH:mm"));

                                xmlDocumentConfig.Save(m_sConfigurationFullPath);

                            }
                            catch (Exception Exc)
                            {
                                Trace.WriteLine(Exc.ToString());
                            }
                        }
                    }
                }
                else
                {
                    // Caught by the outer handler, which logs Error012 and leaves IsValid false.
                    throw new Exception("The WebServices can not be loaded.");
                }

                // Set even when the profile download above failed, since that failure is only
                // traced; the cache is then saved with any new profile entry.
                m_IsValid = true;
                SaveDataSetLog();
            }
            catch (Exception Ex) { STLogger.LogMessage(STHandler.GetResourceString("Error012") + Ex.ToString()); return; }
        }
    }

    #endregion

}
