/*
 * Implements the smart tag action interface for the host. When STHandler.IsValid is false, each
 * member returns a fallback such as STHandler.ErrorVisibleName, an empty string or zero; otherwise
 * it answers from Profile. Smart tag IDs and verb indexes arrive 1-based and are shifted to the
 * 0-based positions Profile uses, while verb IDs pass through unchanged. InvokeVerb looks up the
 * verb's assembly and action, applies the per-application exclusions, decodes the Base64 property
 * values, lets the user pick a record through TermsSelector when a DUPLICATES property is present,
 * and then loads the assembly to hand the call to its ISTAttain types.
 */
using System;
using System.Reflection;
using System.Xml;
using System.Runtime.InteropServices;
using SmartTagLib;
using System.Windows.Forms;

namespace Selvilio.SmartTags
{
	public class Action : ISmartTagAction
    {
        /// <summary>
        /// Only logs when the handler is invalid; the object is still created, and each member
        /// below repeats the check and returns its fallback.
        /// </summary>
        public Action()
        {
            if (!STHandler.IsValid)
            {
                STLogger.LogMessage(STHandler.GetResourceString("Error001")); 
                return;
            }
        }

        public string ProgId
        {
            get { return "STShim.STActionProxy"; }
        }

        //Interface ISmartTagAction Implementation
        public string get_Desc(int LocaleID)
        {
            if (!STHandler.IsValid) 
                return STHandler.ErrorVisibleName;
            return Profile.Description;
        }

        public string get_Name(int LocaleID)
        {
            if (!STHandler.IsValid) 
                return STHandler.ErrorVisibleName;
            return Profile.Name;
        }

        public int SmartTagCount
        {
            get
            {
                if (!STHandler.IsValid) return 0;            
                return Profile.TypeNodesCount;
            }
        }

        public string get_SmartTagCaption(int SmartTagID, int LocaleID)
        {
            if (!STHandler.IsValid) 
                return "";
            // The host numbers smart tags from 1, so SmartTagID 1 reads Profile entry 0.
            return Profile.GetMenuTitleCaption(SmartTagID - 1);
        }

        public string get_SmartTagName(int SmartTagID)
        {
            if (!STHandler.IsValid) 
                return STHandler.ErrorVisibleName;
            return Profile.GetNamespaceName(SmartTagID - 1);
        }

        public string get_VerbCaptionFromID(int VerbID, string ApplicationName, int LocaleID)
        {
            if (!STHandler.IsValid) 
                return "";
            // Unlike the smart tag ID, the verb ID goes to Profile without shifting.
            return Profile.GetVerbMenuCaption(VerbID);
        }

        public int get_VerbCount(string SmartTagName)
        {
            if (!STHandler.IsValid) 
                return 0;
            return Profile.GetActionsCount(SmartTagName);
        }

        public int get_VerbID(string SmartTagName, int VerbIndex)
        {
            if (!STHandler.IsValid) 
                return 0;
            // VerbIndex is 1-based, so index 1 asks Profile for verb position 0.
            return Profile.GetVerbID(SmartTagName, VerbIndex - 1);
        }

        public string get_VerbNameFromID(int VerbID)
        {
            if (!STHandler.IsValid) 
                return "";
            string sCaption = Profile.GetVerbMenuCaption(VerbID);
            //Remove the delimiters from name
            int i = 0;
            // The index advances only when a character is kept, because Remove shifts the next
            // character into position i; delimiters at positions 0 and 1 are both removed while i
            // stays 0.
            while (i < sCaption.Length)
            {
                if (ParserSettings.IsDelimiter(sCaption[i]))
                {
                    sCaption = sCaption.Remove(i, 1);
                }
                else i++;
            }
            return sCaption;
        }

        public void InvokeVerb(int VerbID, string ApplicationName, object Target, SmartTagLib.ISmartTagProperties Properties, string Text, string Xml)
        {
            if (!STHandler.IsValid) 
                return;

            string Assembly; string Action; string NotInWord; string NotInIE; string NotInExcel;

            // A verb whose attributes the profile cannot supply ends the call without logging.
            if (!Profile.GetVerbAttributesByVerbID(VerbID, out Assembly, out Action,out NotInIE,out NotInWord,out NotInExcel)) return;

            //Control of Invoke Action parameters
            if (Action == null) { STLogger.LogMessage(STHandler.GetResourceString("Error002")); return; }
            if (Action.Length == 0) { STLogger.LogMessage(STHandler.GetResourceString("Error003")); return; }
            if (Assembly == null) { STLogger.LogMessage(STHandler.GetResourceString("Error004")); return; }
            if (Assembly.Length == 0) { STLogger.LogMessage(STHandler.GetResourceString("Error005")); return; }

            //Don't execute the action if the invocation is from an application as Microsoft Word(TM) or Internet Explorer (TM) where the action should not be invoked
            if (NotInIE != null && NotInIE.ToLower().Equals("true") && ApplicationName.IndexOf("Internet Explorer") != -1) return;
            // A flag blocks the action only when its value is "true" in any letter case and
            // ApplicationName contains the matching text; a null flag never blocks.
            if (NotInWord != null && NotInWord.ToLower().Equals("true") && ApplicationName.IndexOf("Word.Application") != -1) return;
            if (NotInExcel != null && NotInExcel.ToLower().Equals("true") && ApplicationName.IndexOf("Excel.Application.") != -1) return;

            //Looking for duplicates
            string sLocation = Profile.GetAssemblyLocationByInvoke(Assembly);            
            // An assembly name the profile cannot resolve to a location ends the call silently.
            if (sLocation == null || sLocation.Length == 0) return;

            int i;
            string sXMLDuplicates = null;
            // Property values are Base64-encoded UTF-8; DUPLICATES is decoded into a local string,
            // while XML is decoded and written back into Properties so the invoked action receives
            // plain text.
            for (i = 0; i < Properties.Count; i++)
            {
                if (Properties.get_KeyFromIndex(i).Equals("DUPLICATES"))
                {
                    sXMLDuplicates = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(Properties.get_ValueFromIndex(i)));
                }
                else if (Properties.get_KeyFromIndex(i).Equals("XML"))
                {
                    try
                    {
                        string sXML = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(Properties.get_ValueFromIndex(i)));
                        Properties.Write("XML", sXML);
                    }
                    catch (Exception Exc) 
                    { 
                        // FromBase64String throws on text that is not Base64, which is how an XML
                        // value that is already decoded is detected and left unchanged.
                        System.Diagnostics.Trace.WriteLine("The XML property already has been decoded. " + Exc.ToString());
                    }
                }
            }

            // Rows are added in document order, so the index the dialog returns selects the same
            // node from xmlNodeList after it closes.
            if (sXMLDuplicates != null)
            {
                TermsSelector ts = new TermsSelector();
                ts.SetTerm(Text);

                XmlDocument xmlDocumentDuplicate = new XmlDocument();
                xmlDocumentDuplicate.LoadXml(sXMLDuplicates);
                XmlNodeList xmlNodeList = xmlDocumentDuplicate.SelectNodes("/DUPLICATES/ROW");

                for(int i2=0; i2 < xmlNodeList.Count; i2++)
                {
                    XmlNode xmlNode = xmlNodeList.Item(i2);
                    ts.AddTermData(xmlNode.Attributes["ID"].Value,xmlNode.Attributes["TYPE"].Value);
                }

                // Any result other than OK ends the call without invoking an action.
                if (ts.ShowDialog() == DialogResult.OK)
                {
                    XmlNode xmlNodeSelection = xmlNodeList.Item(ts.SelectedTermIndex);
                    ts.Dispose();
                    Properties.Write("STID",xmlNodeSelection.Attributes["ID"].Value);
                    // Replaces the XML property with the cached row data for the chosen ID, looked
                    // up by the row's TYPE number and the number of the namespace the verb belongs
                    // to.
                    Properties.Write("XML",STHandler.m_WordsHash.GetRowInnerXMLData(STHandler.m_WordsHash.GetTypeNumber(xmlNodeSelection.Attributes["TYPE"].Value), xmlNodeSelection.Attributes["ID"].Value, STHandler.m_WordsHash.GetNamespaceNumber(Profile.GetNamespaceNameByVerbID(VerbID))));
                }
                else
                {
                    //No term was selected so there is no need to continue
                    ts.Dispose();
                    return;
                }
            }

            //Invoke
            try
            {
                System.Reflection.Assembly myAssembly = System.Reflection.Assembly.LoadFrom(sLocation);
                System.Type[] Types = myAssembly.GetTypes();
                foreach (System.Type sType in Types)
                {
                    // Case-insensitive suffix test: with Assembly "Orders", namespace
                    // "Company.Orders" gives i = 8, and 8 + 6 = 14 is its full length, so it
                    // matches.
                    i = sType.Namespace.ToLower().LastIndexOf(Assembly.ToLower());

                    if ( i != -1 && i + Assembly.Length == sType.Namespace.Length && typeof(ISTAttain).IsAssignableFrom(sType))
                    {
                        // Every type that passes the test and implements ISTAttain is created and
                        // invoked, not only the first; other types of the namespace, such as
                        // helpers, are skipped. Any exception ends the loop in the catch below.
                        ISTAttain Attain = (ISTAttain)System.Activator.CreateInstance(sType);
                        string sVerbOuter = Profile.GetVerbOuterXML(VerbID);
                        // Passes the verb's full profile XML plus the local WSDL path and web
                        // service URL from Config; Target and Properties go by reference so the
                        // action can replace them.
                        Attain.InvokeAction(sVerbOuter, ApplicationName, ref Target, ref Properties, Config.LocalWSDLFileFullPath, Config.WebServicesURL);
                    }
                }
            }
            catch (Exception ex) { STLogger.LogMessage(STHandler.GetResourceString("Error006") + ex.ToString()); return; }
        }
    }
}
