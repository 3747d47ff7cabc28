/*
 * Loads the XML profile from Config.ProfileFullPath once, in the static constructor, and answers
 * lookups on it for the recognizer and the actions. The profile counts as valid only when NAME,
 * DESC and DOWNLOADURL are present and the TYPE list was selected; Config must be valid too. Types
 * are addressed by their position in that list, or by their NAMESPACE attribute. Their RECOGNIZERS
 * and ACTIONS are found by XPath built from that name, and verbs are found by IDNUMBER across all
 * types. Errors are logged and turned into null, "", 0 or false. UpdateLastUpdateTime is the only
 * method that changes the document, and it writes the whole document back to the same file.
 */
namespace Selvilio.SmartTags {
    using System;
    using SmartTagLib;
    using System.Xml;
    using System.Web;
    using System.Web.Services.Protocols;


    class Profile {
        /// <summary>
        /// The single in-memory copy shared by every lookup. UpdateLastUpdateTime saves it back to
        /// disk.
        /// </summary>
        private static XmlDocument m_xmlProfile;
        /// <summary>
        /// The TYPE elements in document order. Position N in this list is namespace number N in
        /// every indexed method.
        /// </summary>
        private static XmlNodeList m_TypeNodeList;
        private static bool m_bValid;
        private static string m_sName;
        private static string m_sDescription;
        private static string m_sDownloadURL;
        /// <summary>
        /// A location that starts with this prefix is resolved against Config.AssemblyDirectory.
        /// </summary>
        private static string m_csApplicationMark;

        public static bool IsValid{
            get{
                // Config is checked on every call, so a profile that loaded correctly still reads
                // as invalid if Config becomes invalid.
                return m_bValid && Config.IsValid;
            }
        }

        public static string Name{
            get{
                return m_sName;
            }
        }

        public static string Description{
            get{
                return m_sDescription;
            }
        }

        public static string DownloadURL{
            get{
                return m_sDownloadURL;
            }
        }

        public static int TypeNodesCount{
            get{
                // The count is 0 while the profile is invalid, which means no smart tag types are
                // offered.
                if (IsValid == false)
                    return 0;

                try{
                    return m_TypeNodeList.Count;
                }
                catch (Exception e) {
                    STLogger.LogMessage(STHandler.GetResourceString("Error029") + e.ToString());
                }

                return 0;
            }
        }

        /// <summary>
        /// This method does not check IsValid. If the document never loaded, the lookup throws, the
        /// exception is logged and the result is null.
        /// </summary>
        public static string GetAssemblyLocationByInvoke(string sInvoke) {
            if (sInvoke == null) {
                STLogger.LogMessage(STHandler.GetResourceString("Error030"));
                return null;
            }

            // runtime exception its the programmers fault not users
            string sRes = null;

            try{
                // The first ASSEMBLY whose INVOKE equals sInvoke supplies LOCATION. If there is no
                // such element or attribute, the result is null.
                sRes = m_xmlProfile.SelectSingleNode("/PROFILE/ASSEMBLIES/ASSEMBLY[@INVOKE='" +
                                                        sInvoke + "']").Attributes["LOCATION"].Value;
                                            
                // The prefix is replaced only at the start. For example, "{APPLICATION}x.dll"
                // becomes AssemblyDirectory + "x.dll", while any other location is returned as
                // written.
                if (sRes.IndexOf(m_csApplicationMark) == 0){
                    sRes = Config.AssemblyDirectory + 
                                    sRes.Remove(0, m_csApplicationMark.Length);
                }
            }
            catch(Exception e) {
                STLogger.LogMessage(STHandler.GetResourceString("Error031") + e.ToString());
            }

            return sRes;
        }

        public static string GetNamespaceName(int iIndex) {
            if (!IsValid)
                return null;

            // runtime exception its the programmers fault not users
            string sRes = null;

            try{
                // Item returns null for an index outside the list, so an out-of-range index gives
                // null without an exception.
                XmlNode currNode = m_TypeNodeList.Item(iIndex);
                if (currNode == null)
                    return null;

                // A TYPE without a NAMESPACE attribute throws here, and the exception is logged,
                // giving null.
                return currNode.Attributes["NAMESPACE"].Value;
            }
            catch(Exception e) {
                STLogger.LogMessage(STHandler.GetResourceString("Error032") + e.ToString());
            }

            return sRes;
        }

        public static string GetMenuTitleCaption(int iIndex) {
            if (!IsValid)
                return null;

            // runtime exception its the programmers fault not users
            string sRes = null;

            try{
                XmlNode currNode = m_TypeNodeList.Item(iIndex);
                if (currNode == null)
                    return null;

                return currNode.Attributes["MENUTITLECAPTION"].Value;
            }
            catch(Exception e) {
                STLogger.LogMessage(STHandler.GetResourceString("Error033") + e.ToString());
            }

            return sRes;
        }

        public static string GetVerbOuterXML(int iVerbID) {
            if (!IsValid)
                return null;

            // runtime exception its the programmers fault not users
            string sRes = null;

            try{
                // Matches the first VERBID with this IDNUMBER under any type. If nothing matches,
                // OuterXml throws on null, and the result is null.
                XmlNode xmlVerb = m_xmlProfile.SelectSingleNode("/PROFILE/TYPES/TYPE/ACTIONS/VERBID[@IDNUMBER='" +
                                                                    iVerbID.ToString() + "']");
                sRes = xmlVerb.OuterXml;
            }
            catch(Exception e) {
                STLogger.LogMessage(STHandler.GetResourceString("Error034") + e.ToString());
            }

            return sRes;
        }

	    // just the count of recognizers
        public static int GetRecognizersCount(int iNamespaceNumber) {
            if (!IsValid)
                return 0;

            // runtime exception its the programmers fault not users
            int iRes = 0;

            try{
                // If the index is out of range, the namespace name is null and is concatenated as
                // an empty string. The query then selects only types whose NAMESPACE is empty.
                XmlNodeList xmlList = m_xmlProfile.SelectNodes("/PROFILE/TYPES/TYPE[@NAMESPACE='" +
                                                    GetNamespaceName(iNamespaceNumber) + "']/RECOGNIZERS/RECOGNIZER");
                iRes = xmlList.Count;
            }
            catch(Exception e) {
                STLogger.LogMessage(STHandler.GetResourceString("Error035") + e.ToString());
            }

            return iRes;
        }

        public static int GetActionsCount(string sNamespaceName) {
            if (!IsValid)
                return 0;

            // runtime exception its the programmers fault not users
            int iRes = 0;

            try{
                // The count is 0 on an invalid profile, an unknown namespace or an error, so
                // callers cannot tell these cases apart.
                XmlNodeList xmlList = m_xmlProfile.SelectNodes("/PROFILE/TYPES/TYPE[@NAMESPACE='" + sNamespaceName + 
                                                     "']/ACTIONS/VERBID");
                iRes = xmlList.Count;
            }
            catch(Exception e) {
                STLogger.LogMessage(STHandler.GetResourceString("Error036") + e.ToString());
            }

            return iRes;
        }

        public static int GetVerbID(string sNamespaceName, int iVerbIndex) {
            if (!IsValid)
                return 0;

            // runtime exception its the programmers fault not users
            int iRes = 0;

            try{
                XmlNodeList xmlList = m_xmlProfile.SelectNodes("/PROFILE/TYPES/TYPE[@NAMESPACE='" + sNamespaceName + 
                                                     "']/ACTIONS/VERBID");
                // The verb is chosen by position among this type's VERBIDs. An out-of-range index
                // or a non-numeric IDNUMBER ends in the catch and returns 0, the same value a verb
                // numbered 0 would return.
                XmlNode currNode = xmlList.Item(iVerbIndex);
                iRes = Convert.ToInt32(currNode.Attributes["IDNUMBER"].Value);
            }
            catch(Exception e) {
                STLogger.LogMessage(STHandler.GetResourceString("Error037") + e.ToString());
            }

            return iRes;
        }

        public static string GetVerbMenuCaption(int iVerbID) {
            // This method returns "" rather than null on every failure path, unlike the other
            // string lookups.
            if (!IsValid)
                return "";

            // runtime exception its the programmers fault not users
            string sRes = "";

            try{
                XmlNode currNode = m_xmlProfile.SelectSingleNode("/PROFILE/TYPES/TYPE/ACTIONS/VERBID[@IDNUMBER='" +
                                    iVerbID.ToString() + "']");
                sRes = currNode.Attributes["MENUCAPTION"].Value;
            }
            catch(Exception e) {
                STLogger.LogMessage(STHandler.GetResourceString("Error038") + e.ToString());
            }

            return sRes;
        }

        // Returns the values in out params and the success status as return
        public static bool GetVerbAttributesByVerbID(int iVerbID, out string sInvoke, out string sInvokeValue, 
                                                out string sExcludeIE, out string sExcludeWord, out string sExcludeExcel) {
            // Every out parameter is set first so each one is assigned on every return path.
            // Attributes that are missing stay null while the method still returns true.
            sInvoke = null;
            sInvokeValue = null;
            sExcludeIE = null;
            sExcludeWord = null;
            sExcludeExcel = null;
            
            bool bRes = false;

            if (!IsValid)
                return false;

            try{
                // If no verb has this IDNUMBER, verbNode is null and the first attribute read
                // throws. The method then returns false.
                XmlNode verbNode = m_xmlProfile.SelectSingleNode("/PROFILE/TYPES/TYPE/ACTIONS/VERBID[@IDNUMBER='" + 
                                                                    iVerbID.ToString() + "']");

                XmlAttribute att = verbNode.Attributes["INVOKE"];
                if (att != null)
                    sInvoke = att.Value;
                
                att = verbNode.Attributes["INVOKEVALUE"];
                if (att != null)
                    sInvokeValue = att.Value;

                att = verbNode.Attributes["EXCLUDEIE"];
                if (att != null)
                    sExcludeIE = att.Value;
                
                att = verbNode.Attributes["EXCLUDEWORD"];
                if (att != null)
                    sExcludeWord = att.Value;

                att = verbNode.Attributes["EXCLUDEEXCEL"];
                if (att != null)
                    sExcludeExcel = att.Value;

                bRes = true;
            }
            catch(Exception e) {
                STLogger.LogMessage(STHandler.GetResourceString("Error039") + e.ToString());
            }

            return bRes;
        }

        public static bool GetRecognizer(int iNamespaceNumber, int iRecognizerNumber, 
                                 out string sRecType, out string sDSName, 
                                 out string sLastUpdate, out string sUpdateFrequency, 
                                 out string sPattern) {
            sRecType = null;
            sDSName = null;
            sLastUpdate = null;
            sUpdateFrequency = null;
            sPattern = null;
            
            bool bRes = false;

            if (!IsValid)
                return false;

            try{
                // Same lookup as GetRecognizersCount. The XmlNodeList indexer returns null past
                // the end, so a bad recognizer number fails on the attribute read and gives false.
                XmlNodeList xmlList = m_xmlProfile.SelectNodes("/PROFILE/TYPES/TYPE[@NAMESPACE='" +
                                                                    GetNamespaceName(iNamespaceNumber) + "']/RECOGNIZERS/RECOGNIZER");
                XmlNode node = xmlList[iRecognizerNumber];

                XmlAttribute att = node.Attributes["RECTYPE"];
                if (att != null)
                    sRecType = att.Value;
                
                att = node.Attributes["DSNAME"];
                if (att != null)
                    sDSName = att.Value;

                att = node.Attributes["LASTUPDATE"];
                if (att != null)
                    sLastUpdate = att.Value;
                
                att = node.Attributes["UPDATEFREQUENCY"];
                if (att != null)
                    sUpdateFrequency = att.Value;

                att = node.Attributes["PATTERN"];
                if (att != null)
                    sPattern = att.Value;

                bRes = true;
            }
            catch(Exception e) {
                STLogger.LogMessage(STHandler.GetResourceString("Error040") + e.ToString());
            }

            return bRes;
        }

        public static bool UpdateLastUpdateTime(int iNamespaceNumber, 
                                        int iRecognizerNumber) 
        {
            if (!IsValid)
                return false;

            bool bRes = false;

            try{
                XmlNodeList xmlList = m_xmlProfile.SelectNodes("/PROFILE/TYPES/TYPE[@NAMESPACE='" +
                                                                    GetNamespaceName(iNamespaceNumber) + "']/RECOGNIZERS/RECOGNIZER");
                XmlNode node = xmlList[iRecognizerNumber];

                bool bIsDSRecognizer = false;
                XmlAttribute att = node.Attributes["RECTYPE"];
                if (att != null){
                    // The type check ignores case, so "DataSet" and "DATASET" also qualify. Any
                    // other RECTYPE, or none, returns false without touching the file.
                    if (att.Value.ToLower().Equals("dataset"))
                        bIsDSRecognizer = true;
                }

                if (!bIsDSRecognizer) // only Data Set recognizers are updated from WebService
                    return false;

                // SetNamedItem replaces an existing LASTUPDATE instead of adding a second one. The
                // value is local time formatted as year, month and day, a space, then hours and
                // minutes.
                XmlAttribute attLastUpdate = m_xmlProfile.CreateAttribute("LASTUPDATE");
                attLastUpdate.Value = DateTime.Now.ToString("yyyyMMdd HH:mm");
                node.Attributes.SetNamedItem(attLastUpdate);

                // Saves the whole profile, so every edit held in memory is written too. If the
                // save throws, the new value stays in memory but the method returns false.
                m_xmlProfile.Save(Config.ProfileFullPath);

                bRes = true;
            }
            catch(Exception e) {
                STLogger.LogMessage(STHandler.GetResourceString("Error041") + e.ToString());
            }
            
            return bRes;
        }

        public static string GetNamespaceNameByVerbID(int iVerbID) {
            if (!IsValid)
                return null;

            // runtime exception its the programmers fault not users
            string sRes = null;

            try{
                // Climbs from VERBID through ACTIONS to its TYPE. A missing verb throws on the
                // first ParentNode, and the result is null.
                XmlNode node = m_xmlProfile.SelectSingleNode("/PROFILE/TYPES/TYPE/ACTIONS/VERBID[@IDNUMBER='" +
                                                                                        iVerbID.ToString() + "']")
                                                    .ParentNode.ParentNode;
                sRes = node.Attributes["NAMESPACE"].Value;
            }
            catch(Exception e) {
                STLogger.LogMessage(STHandler.GetResourceString("Error042") + e.ToString());
            }

            return sRes;
        }

        /// <summary>
        /// Runs once, before the first use of any member. The validity flag is set only if every
        /// step below succeeds, but the values read before an early return are kept. For example,
        /// Name can be set while DownloadURL is still null.
        /// </summary>
        static Profile() {
            m_xmlProfile = null;
            m_TypeNodeList = null;
            m_bValid = false;
            m_sName = null;
            m_sDescription = null;
            m_sDownloadURL = null;
            m_csApplicationMark = "{APPLICATION}";
            
            try{
                // load profile
                m_xmlProfile = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the profile are not
                // fetched.
                m_xmlProfile.XmlResolver = null;
                m_xmlProfile.Load(Config.ProfileFullPath);
                
                XmlNode tempNode;
                tempNode = m_xmlProfile.SelectSingleNode("/PROFILE/NAME");
                if (tempNode == null)
                    return;

                m_sName = tempNode.InnerXml;

                tempNode = m_xmlProfile.SelectSingleNode("/PROFILE/DESC");
                if (tempNode == null)
                    return;

                m_sDescription = tempNode.InnerXml;

                tempNode = m_xmlProfile.SelectSingleNode("/PROFILE/DOWNLOADURL");
                if (tempNode == null)
                    return;

                m_sDownloadURL = tempNode.InnerXml;

                m_TypeNodeList = m_xmlProfile.SelectNodes("/PROFILE/TYPES/TYPE");
                if (m_TypeNodeList == null)
                    return;

            }
            catch(Exception e){
                STLogger.LogMessage(STHandler.GetResourceString("Error043") + e.ToString());
                return;
            }

            m_bValid = true;
        }
    }
}
