/*
 * Implements the Office smart tag recognizer interface on top of STHandler and Profile. Names,
 * descriptions and type counts come from Profile. Every member returns an error name, "", 0 or
 * nothing when STHandler is not valid. Recognize trims trailing cell markers from the text and
 * asks STHandler.TermsRecognizer to fill the shared m_RSTags list. For each match it builds a
 * property bag with the ID, the term, the row XML and any duplicates, then commits it to the site
 * under the match's namespace and position.
 */
namespace Selvilio.SmartTags {
    using System;
    using System.Collections;
    using System.Text;
    using SmartTagLib;

    public class Recognizer : ISmartTagRecognizer {
        /// <summary>
        /// Receives the matches from RecognizeTerm through ref and is reused on every call. It
        /// stays null if STHandler was invalid when the recognizer was created, and Recognize then
        /// does nothing.
        /// </summary>
        ArrayList m_RSTags;

        public Recognizer() {
            if (!STHandler.IsValid) {
                STLogger.LogMessage(STHandler.GetResourceString("Error044"));
                return;
            }

            try{
                m_RSTags = new ArrayList();
            }
            catch(Exception e) {
                STLogger.LogMessage(STHandler.GetResourceString("Error045") + e.ToString());
            }
        }

        ~Recognizer() {
            if (m_RSTags != null)
                m_RSTags.Clear();
        }

#region ISmartTagRecognizer Members
        public string get_Desc(int LocaleID) {
            if (!STHandler.IsValid)
                return STHandler.ErrorVisibleName;

            return Profile.Description;
        }

        public string get_Name(int LocaleID) {
            if (!STHandler.IsValid)
                return STHandler.ErrorVisibleName;

            return Profile.Name;
        }

        public string get_SmartTagDownloadURL(int SmartTagID) {
            if (!STHandler.IsValid)
                return STHandler.ErrorVisibleName;

            return Profile.DownloadURL;
        }

        public string get_SmartTagName(int SmartTagID) {
            if (!STHandler.IsValid)
                return "";

            // The smart tag IDs passed in here count from 1, while Profile's type list counts from
            // 0, so ID 1 maps to the first TYPE.
            return Profile.GetNamespaceName(SmartTagID - 1);
        }

        public void Recognize(String Text, IF_TYPE DataType, int LocaleID, 
                              ISmartTagRecognizerSite RecognizerSite) {
            if (!STHandler.IsValid || m_RSTags == null)
                return;

            if (Text == null || Text.Length == 0)
                return;

            // avoid Excel crash for the last char in the cell 
            // last char's decimal value is 0xFFFC
            // checked to be Excel last char avoid for Word and others no checks at all
            int iEndIndex = Text.Length;
            int iDecimalValue;
            // Steps back past trailing 0xFFFC and carriage-return characters. For example, "abc\r"
            // stops at index 2 and recognizes "abc". The first character is never dropped, so a
            // single 0xFFFC is still passed on.
            do {
                iEndIndex--;
                iDecimalValue = Convert.ToInt32(Text[iEndIndex]);
            }
            while (iEndIndex > 0 && (iDecimalValue == 0xFFFC || iDecimalValue == 0x0D));

            if (STHandler.TermsRecognizer.RecognizeTerm(Text.Substring(0, iEndIndex + 1), 
                                                            ref m_RSTags)) {
                foreach(RecognizedTag rst in m_RSTags) {
                    ISmartTagProperties theBag = RecognizerSite.GetNewPropertyBag();

                    // put properties
                    string sProp = rst.ID;
                    if (sProp != null) {
                        // Writes the match ID only when it is not null. TERM and XML below are
                        // likewise skipped when their lookup returns null.
                        theBag.Write("STID", rst.ID);
                    }

                    sProp = STHandler.m_WordsHash.GetTermByRowDetails(rst.TypeNumber, rst.ID, rst.NamespaceNumber);
                    if (sProp != null) {
                        theBag.Write("TERM", sProp);
                    }

                    sProp = STHandler.m_WordsHash.GetRowInnerXMLData(rst.TypeNumber, rst.ID, rst.NamespaceNumber);
                    if (sProp != null) {
                        // The row XML is stored as Base64 of its UTF-8 bytes, so a reader must
                        // decode it before parsing it as XML.
                        theBag.Write("XML", Convert.ToBase64String(Encoding.UTF8.GetBytes(sProp)));
                    }

                    // put duplicate ST's
                    ArrayList theDups = STHandler.TermsRecognizer.GetDuplicateSTDetails(rst);
                    // The DUPLICATES property is written only when more than one entry comes back.
                    // For each entry it records the type name and the ID as a ROW element,
                    // Base64-encoded like XML.
                    if (theDups != null && theDups.Count > 1) {
                        // generate value
                        StringBuilder theDupsData = new StringBuilder();
                        theDupsData.Append("<DUPLICATES>");
                        foreach (DuplicateRecognizedSTDetails dup in theDups) {
                            theDupsData.Append("<ROW TYPE=\"" + 
                                STHandler.m_WordsHash.GetTypeName(dup.TypeNumber));
                            theDupsData.Append("\" ID=\"" + dup.ID + "\" />");
                        }
                        theDupsData.Append("</DUPLICATES>");

                        theBag.Write("DUPLICATES", 
                            Convert.ToBase64String(Encoding.UTF8.GetBytes(theDupsData.ToString())));
                    }
                    
                    // commit
                    RecognizerSite.CommitSmartTag(
                        STHandler.GetPreparsedNamespaceName(rst.NamespaceNumber), 
                        rst.StartPosition + 1, rst.TermLength, theBag);
                }
            } 
        }

        public string ProgId {
            get {
                return "STShim.STRecognizerProxy";
            }
        }

        public int SmartTagCount {
            get {
                if (!STHandler.IsValid)
                    return 0;

                // One smart tag type per TYPE element in the profile. The count is 0 when
                // STHandler or the profile is invalid.
                return Profile.TypeNodesCount;
            }
        }
#endregion
    }
}
