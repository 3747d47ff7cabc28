/*
 * Fetches one named data set from the web service and passes each of its rows to a TermsParser.
 * ReadDataSet asks the service for the data set's file name and downloads that file from the
 * directory that holds the service. It saves the file under Config.LocalApplicationDataPath,
 * parses it with ParseDS and deletes it. ParseDS walks the sibling ROW elements and hands each
 * one's inner XML to ParseRow. ParseRow extracts TERM and ID and calls TermsParser.ParseTerm once
 * per row. Failures are logged through STLogger and reported as false instead of being thrown.
 */
namespace Selvilio.SmartTags {
    using System;
    using System.Net;
    using System.IO;
    using System.Web;
    using System.Web.Services.Protocols;
    using System.Xml;
    using SmartTagLib;

    public class DSReader {
        /// <summary>
        /// Receives every term read from a data set. It is set by the constructor and is not
        /// replaced afterwards.
        /// </summary>
        private TermsParser m_TermsParser;

        public DSReader(TermsParser tp) {
            m_TermsParser = tp;
        }

        /// <summary>
        /// Cuts WebServicesURL after its last '/'. For example, "a/SmartTags/WebService.asmx"
        /// becomes "a/SmartTags/". The result is "" when the config is invalid, when the URL has no
        /// slash, or when an exception is thrown.
        /// </summary>
        private string GetWebServiceDirectory {
            get {
                string bstrReturn = "";
                try {
                    if (Config.IsValid) {
                        string sURL = Config.WebServicesURL;
                        int i = sURL.LastIndexOf("/");
                        if (i != -1)
                            bstrReturn = sURL.Remove(i+1, sURL.Length - i - 1);
                    }
                }
                catch (Exception e) {
                    STLogger.LogMessage(STHandler.GetResourceString("Error014") + e.ToString());
                }
                return bstrReturn;
            }
        }

        // remove path from filename
        private string GetGUIDFileName(string sDSGuid) {
            // A null or empty name is logged and gives "". ReadDataSet would then build a local
            // path that ends in a bare backslash.
            if (sDSGuid == null || sDSGuid.Length == 0) {
                STLogger.LogMessage(STHandler.GetResourceString("Error015"));
                return "";
            }

            string sReturn = sDSGuid;
            try {
                // Keeps only the text after the last backslash or slash. For example, "dir\abc.xml"
                // or "/dir/abc.xml" becomes "abc.xml". A name without either is returned unchanged.
                int i = sDSGuid.LastIndexOfAny(new char[] {'\\', '/'});
                if (i != -1)
                    sReturn = sDSGuid.Remove(0, i+1);
            }
            catch (Exception e) {
                STLogger.LogMessage(STHandler.GetResourceString("Error016") + e.ToString());
            }
            return sReturn;
        }

        public bool ReadDataSet(string sName, string sNamespace) {
            try {
                // get the name and the DS name file exists from the Web Service
                WebService ws = new WebService(Config.WebServicesURL);
                // Sends the credentials of the current security context. The WebClient below does
                // the same.
                ws.Credentials = CredentialCache.DefaultCredentials;
                string sDS = ws.GetDataSetName(sName);
                // An empty name from the service means there is nothing to fetch, so no download
                // is attempted.
                if (sDS == null || sDS.Length == 0)
                    return false;

                // download the needed cached file from INetSrv\[virtual dir]\GUID\
                // if we already have file with the needed name in our cache
                // file will be overwriten
                WebClient wc = new WebClient();
                wc.Credentials = CredentialCache.DefaultCredentials;
                // The download address is the service directory plus the name exactly as returned,
                // which may include backslash-separated folders. The local file is saved under the
                // file-name part only. For example, "g\abc.xml" is saved as
                // LocalApplicationDataPath\abc.xml.
                wc.DownloadFile(GetWebServiceDirectory + sDS, 
                                    Config.LocalApplicationDataPath + @"\" + GetGUIDFileName(sDS));

                // parse the cached file
                // if parsing fails local copy remains unchanged

                bool bRes = ParseDS(Config.LocalApplicationDataPath + "\\" +
                                        GetGUIDFileName(sDS), sName, sNamespace);

                // delete the cached file
                File.Delete(Config.LocalApplicationDataPath + "\\" + GetGUIDFileName(sDS));

                // This reflects only the parse result. The downloaded file has already been
                // deleted either way.
                return bRes;
            }
            catch (Exception e) {
                // Errors from the web call, the download or the delete all land here. If the
                // delete fails, the method returns false even though every row has already reached
                // the TermsParser.
                STLogger.LogMessage(STHandler.GetResourceString("Error017") + e.ToString());
            }

            return false;
        }

        private bool ParseRow(string sXMLRow, string sName, string sNamespace) {
            // An empty row tells ParseDS that there are no more rows.
            if (sXMLRow.Length == 0)
                return false;

            try{
                // Parses the row as a fragment in element context, so sibling elements such as
                // "<ID>7</ID><TERM>x</TERM>" can be read without a single root.
                XmlTextReader reader = new XmlTextReader(sXMLRow, XmlNodeType.Element, null);
                reader.XmlResolver = null;
                reader.WhitespaceHandling = WhitespaceHandling.None;
                string sCurrNodeName = "";
                string sTerm = "";
                string sID = "";

                // Text is assigned to the name of the most recently opened element. If TERM or ID
                // appears more than once, the last value wins.
                while (reader.Read()){
                    switch(reader.NodeType){
                        case XmlNodeType.Element:
                            sCurrNodeName = reader.Name;
                            break;
                        case XmlNodeType.Text:
                            if (sCurrNodeName.Equals("TERM")) {
                                sTerm = reader.Value;
                            }
                            else if (sCurrNodeName.Equals("ID")) {
                                sID = reader.Value;
                            }
                            break;
                    }
                }
                
                // Called once per row even when TERM or ID is missing, in which case an empty
                // string is passed. The whole row XML is also passed so the parser can keep the
                // row's data.
                m_TermsParser.ParseTerm(sTerm, sID, sName, sNamespace, sXMLRow);

                reader.Close();
            }
            catch (Exception e) {
                STLogger.LogMessage(STHandler.GetResourceString("Error018") + e.ToString());
                // A malformed row returns false, and that also stops the ParseDS loop, so later
                // rows are not read.
                return false;
            }

            return true;
        }

        private bool ParseDS(string sXMLDSFileName, string sName, string sNamespace) {
            // Each missing or empty argument is logged with its own message, and nothing is read.
            if (sXMLDSFileName == null) {
                STLogger.LogMessage(STHandler.GetResourceString("Error019"));
                return false;
            }
            if (sXMLDSFileName.Length == 0) {
                STLogger.LogMessage(STHandler.GetResourceString("Error020"));
                return false;
            }
            if (sName == null) {
                STLogger.LogMessage(STHandler.GetResourceString("Error021"));
                return false;
            }
            if (sName.Length == 0) {
                STLogger.LogMessage(STHandler.GetResourceString("Error022"));
                return false;
            }
            if (sNamespace == null) {
                STLogger.LogMessage(STHandler.GetResourceString("Error023"));
                return false;
            }
            if (sNamespace.Length == 0) {
                STLogger.LogMessage(STHandler.GetResourceString("Error024"));
                return false;
            }
            
            XmlTextReader reader = null;
            try{
                reader = new XmlTextReader(sXMLDSFileName);
                if (reader == null){
                    STLogger.LogMessage(STHandler.GetResourceString("Error025"));
                    return false;
                }
                reader.XmlResolver = null;
                reader.WhitespaceHandling = WhitespaceHandling.None;
                
                // get to the row node
                do{
                    // If the file has no ROW element, the reads run out here. ReadInnerXml then
                    // returns "", so no terms are parsed and the method still returns true.
                    if (!reader.Read())
                        break;
                }while(reader.NodeType != XmlNodeType.Element || !reader.Name.Equals("ROW"));

                // ReadInnerXml returns the current element's content and moves past its end tag.
                // Because whitespace is skipped, that move lands on the next sibling element,
                // whatever its name. The loop stops at the parent's end tag, where "" comes back,
                // or at the first empty or failing row.
                while(ParseRow(reader.ReadInnerXml(), sName, sNamespace)){
                }

                reader.Close();
            }
            catch (Exception e) {
                if (reader != null) reader.Close();
                STLogger.LogMessage(STHandler.GetResourceString("Error026") + e.ToString());
                return false;
            }

            return true;
        }

    }
}
