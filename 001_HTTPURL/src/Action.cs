/*
 * Builds a web address from a smart tag's properties and opens it in the default handler. It
 * parses the verb's XML, takes the first node's INVOKEVALUE attribute as a template, and replaces
 * each {key} placeholder with that property's escaped value. Only an absolute http or https result
 * is started, and every failure is traced rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace HTTPURL
{
    public class Action : Selvilio.SmartTags.ISTAttain
    {
        public void InvokeAction(string sVerbDetails, string ApplicationName, ref object Target, ref SmartTagLib.ISmartTagProperties Properties, string strWSDLFullFilePath, string strWebServicesURL)
        {
            try
            {
                string strMyPropertyName;
                System.Xml.XmlDocument objVerbActionXMLDoc = new System.Xml.XmlDocument();
                objVerbActionXMLDoc.LoadXml(sVerbDetails);
                // If the first child node lacks INVOKEVALUE, for example an XML declaration, this
                // throws and the outer catch logs it.
                System.Text.StringBuilder strBuilderInvokeValue = new System.Text.StringBuilder(objVerbActionXMLDoc.ChildNodes[0].Attributes.GetNamedItem("INVOKEVALUE").Value);
                for (int i = 0; i < Properties.Count; i++)
                {
                    strMyPropertyName = "{" + Properties.get_KeyFromIndex(i) + "}";
                    // Values are percent-escaped, so "A&B" becomes "A%26B", and null becomes
                    // empty; unmatched placeholders stay literal.
                    strBuilderInvokeValue.Replace(strMyPropertyName, Uri.EscapeDataString(Properties.get_ValueFromIndex(i) ?? string.Empty));
                }
                Uri invokeUri;
                // Rejecting other schemes keeps file or program paths from reaching Process.Start.
                if (!Uri.TryCreate(strBuilderInvokeValue.ToString(), UriKind.Absolute, out invokeUri)
                    || (invokeUri.Scheme != Uri.UriSchemeHttp && invokeUri.Scheme != Uri.UriSchemeHttps))
                {
                    Trace.WriteLine("Invalid web address: " + strBuilderInvokeValue.ToString());
                    Trace.Flush();
                    return;
                }
                try
                {
                    Process myProcess = new Process();
                    ProcessStartInfo myProcessStartInfo = new ProcessStartInfo();
                    myProcessStartInfo.WindowStyle = ProcessWindowStyle.Maximized;
                    myProcessStartInfo.FileName = invokeUri.AbsoluteUri;
                    myProcess.StartInfo = myProcessStartInfo;
                    myProcess.Start();

                }
                catch (Exception exceptp)
                {
                    // Start failures are logged here, apart from template errors.
                    Trace.WriteLine(exceptp.ToString());
                    Trace.Flush();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
                Trace.Flush();
            }
        }
    }
}
