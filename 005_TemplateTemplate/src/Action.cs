/*
 * Opens an Office template named by a smart tag action and hands the tag's properties to a macro
 * inside it. InvokeAction parses the verb details XML for the template path and picks Word, Excel
 * or PowerPoint from the file's extension. It starts that application through late-bound COM
 * creation, makes it visible, and creates or opens a document from the template. It then runs the
 * template's SmartTagInitialize macro with the properties, the WSDL file path and the web services
 * URL. Failures are written to the trace log and flushed rather than thrown, and COM references
 * are released in finally blocks before a final garbage collection.
 */
using System;
using System.Diagnostics;
using System.Xml;
using SmartTagLib;
using Microsoft.Office;
using PowerPoint;
using Word;
using Microsoft.VisualBasic;
using System.Reflection;
using System.Runtime.InteropServices;


namespace Template.Template
{
    /// <summary>
    /// Keeps no fields; every COM reference lives in locals of InvokeAction, so each call starts
    /// its own application instance.
    /// </summary>
    public class Action : Selvilio.SmartTags.ISTAttain
    {
        public Action() : base()
        {
        }

        /// <summary>
        /// Only the Word branch writes back into Properties; in the Excel and PowerPoint branches
        /// the ref value is passed on unchanged.
        /// </summary>
        public void InvokeAction(string strVerbDetails, string ApplicationName, ref object Target, ref ISmartTagProperties Properties, string strWSDLFullFilePath, string strWebServicesURL)
        {
            // Declared outside the branches so the finally blocks can release whatever was
            // acquired before a failure; null means not acquired.
            Document doc = null;
            Word.Application app = null;
            Excel.Workbook wkb = null;
            Excel.Workbooks wkbs = null;
            Excel.Application xla = null;
            PowerPoint.Application pta = null;
            Presentation ptx = null;
            Presentations ptxs = null;
            string sFile;

            try
            {
                XmlDocument verbInput = new XmlDocument();

                verbInput.LoadXml(strVerbDetails);

                // Takes the INVOKEVALUE attribute of the first child node; if that node is not an
                // element carrying it, a NullReferenceException reaches the outer catch and
                // nothing opens.
                sFile = verbInput.ChildNodes.Item(0).Attributes.GetNamedItem("INVOKEVALUE").Value;

                // InStrRev gives the 1-based position of the last dot, so Len minus it is the
                // extension length. For "C:\T\Offer.dot", length 14 and the dot at 11 give
                // Right(sFile, 3) = "dot", uppercased to "DOT". With no dot InStrRev is 0 and the
                // whole path is compared; any extension other than DOT, XLT or POT falls through
                // with no action.
                switch (Strings.UCase(Strings.Right(sFile, Strings.Len(sFile) - Strings.InStrRev(sFile, "."))))
                {


                    case "DOT":
                        {
                            try
                            {
                                app = (Word.Application)Interaction.CreateObject("Word.Application", "");
                                app.Visible = true;

                                object template = sFile;
                                object missing = Missing.Value;

                                // Documents.Add with the path as Template creates a new document
                                // based on it rather than opening the template file itself.
                                doc = app.Documents.Add(ref template, ref missing, ref missing, ref missing);

                                // Nested so that a failing macro is logged while the new document
                                // stays open for the user.
                                try
                                {
                                    object properties = Properties;
                                    object wsdlFullFilePath = strWSDLFullFilePath;
                                    object webServicesURL = strWebServicesURL;

                                    // Word's Run takes the macro name and thirty optional
                                    // arguments: three real values here, the remaining
                                    // twenty-seven passed as Missing.
                                    app.Run("SmartTagInitialize", 
                                        ref properties, 
                                        ref wsdlFullFilePath, 
                                        ref webServicesURL, 
                                        ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, 
                                        ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
                                        ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
                                        ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
                                        ref missing, ref missing, ref missing);

                                    // Because the argument went by reference, the macro may
                                    // replace the properties object; the result is copied back to
                                    // the caller, and if it is no longer an ISmartTagProperties
                                    // the cast throws and is logged.
                                    Properties = (ISmartTagProperties)properties;
                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine(ex.ToString());
                                    Trace.Flush();
                                }
                            }

                            catch (Exception ex)
                            {
                                Trace.WriteLine(ex.ToString());
                                Trace.Flush();
                            }

                            finally
                            {
                                // Releases in reverse order of acquisition; the application is not
                                // quit, so Word stays open with the new document.
                                if (doc != null)
                                    Marshal.ReleaseComObject(doc);

                                doc = null;

                                if (app != null)
                                    Marshal.ReleaseComObject(app);

                                app = null;


                            }
                            break;
                        }

                    case "XLT":
                        {
                            try
                            {
                                xla = (Excel.Application)Interaction.CreateObject("Excel.Application", "");
                                xla.Visible = true;

                                wkbs = xla.Workbooks;
                                // Workbooks.Add with a template path creates a new workbook based
                                // on that template.
                                wkb = wkbs.Add(sFile);

                                try
                                {
                                    // The macro name is qualified with the ThisWorkbook module; as
                                    // with Word, the three values are followed by Missing up to
                                    // thirty arguments.
                                    xla.Run("ThisWorkbook.SmartTagInitialize", Properties, strWSDLFullFilePath, strWebServicesURL,
                                        Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                        Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                        Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                        Missing.Value, Missing.Value, Missing.Value);


                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine(ex.ToString());
                                    Trace.Flush();
                                }
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine(ex.ToString());
                                Trace.Flush();
                            }
                            finally
                            {
                                if (wkb != null)
                                    Marshal.ReleaseComObject(wkb);

                                wkb = null;

                                if (wkbs != null)
                                    Marshal.ReleaseComObject(wkbs);

                                wkbs = null;

                                if (xla != null)
                                    Marshal.ReleaseComObject(xla);

                                xla = null;
                            }

                            break;
                        }

                    case "POT":
                        {
                            try
                            {
                                pta = (PowerPoint.Application)Interaction.CreateObject("PowerPoint.Application", "");

                                pta.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;

                                ptxs = pta.Presentations;

                                // Arguments are ReadOnly false, Untitled true and WithWindow true,
                                // so the template opens as an untitled copy in a window.
                                ptx = ptxs.Open(sFile, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoTrue, Microsoft.Office.Core.MsoTriState.msoTrue);

                                try
                                {
                                    object[] macroArgs = new object[] { Properties, strWSDLFullFilePath, strWebServicesURL };

                                    // Prefixing the presentation's full name tells Run which file
                                    // holds the macro; the arguments travel as one object array.
                                    pta.Run(ptx.FullName + "!SmartTagInitialize", ref macroArgs);

                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine(ex.ToString());
                                    Trace.Flush();
                                }
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine(ex.ToString());
                                Trace.Flush();
                            }
                            finally
                            {
                                if (ptx != null)
                                    Marshal.ReleaseComObject(ptx);

                                ptx = null;

                                if (ptxs != null)
                                    Marshal.ReleaseComObject(ptxs);

                                ptxs = null;

                                if (pta != null)
                                    Marshal.ReleaseComObject(pta);

                                pta = null;
                            }

                            break;
                        }

                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the branches, such as malformed XML or a missing
                // attribute.
                Trace.WriteLine(ex.ToString());
                Trace.Flush();
            }

            // Runs on every path, including after errors, so wrappers not released explicitly,
            // such as the Documents collection read from app.Documents, can be finalized.
            GC.Collect();
        }

    }

}
