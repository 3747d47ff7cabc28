/*
 * Client proxy for a SOAP web service, built on SoapHttpClientProtocol, that exposes four
 * operations: GetDataSetName, GetProfile, CacheStatus and GUIDExists. Each operation has a
 * blocking method, which calls Invoke and casts the first element of the returned array, and a
 * Begin/End pair that sends the same request asynchronously through BeginInvoke and EndInvoke. The
 * endpoint is set once in the constructor. Callers such as DSReader set Credentials on the
 * instance before they call an operation. The attribute on each blocking method supplies the SOAP
 * action and the request and response namespaces that Invoke puts into the message.
 */
#pragma warning disable 1591

namespace Selvilio.SmartTags {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="WebServiceSoap", Namespace="www.selvilio.com/SmartTags")]
    public class WebService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        /// <summary>
        /// Uses a fixed localhost endpoint when the URL is null or empty. Any other string becomes
        /// Url exactly as given.
        /// </summary>
        public WebService(string sWebServiceURL) {
            if (sWebServiceURL == null || sWebServiceURL.Length == 0)
                Url = "http://localhost/SmartTags/WebService.asmx";
            else 
                Url = sWebServiceURL;
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("www.selvilio.com/SmartTags/GetDataSetName", RequestNamespace="www.selvilio.com/SmartTags", ResponseNamespace="www.selvilio.com/SmartTags", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetDataSetName(string strDataSetName) {
            // Invoke looks up the proxy method by the name passed here, so this string must stay
            // equal to the method's own name. The single argument goes out as strDataSetName.
            object[] results = this.Invoke("GetDataSetName", new object[] {
                        strDataSetName});
            // The reply carries one return value, so results[0] is the data set name as a string.
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetDataSetName(string strDataSetName, System.AsyncCallback callback, object asyncState) {
            // Sends the same request without blocking. The result can only be read by passing the
            // returned IAsyncResult to EndGetDataSetName.
            return this.BeginInvoke("GetDataSetName", new object[] {
                        strDataSetName}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndGetDataSetName(System.IAsyncResult asyncResult) {
            // EndInvoke waits for the call if it has not finished yet. A SOAP fault or transport
            // error is thrown here, not from the Begin method.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("www.selvilio.com/SmartTags/GetProfile", RequestNamespace="www.selvilio.com/SmartTags", ResponseNamespace="www.selvilio.com/SmartTags", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetProfile() {
            // The operation takes no arguments, so an empty array is sent. The reply is the
            // profile as one string.
            object[] results = this.Invoke("GetProfile", new object[0]);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetProfile(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetProfile", new object[0], callback, asyncState);
        }
        
        /// <remarks/>
        public string EndGetProfile(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("www.selvilio.com/SmartTags/CacheStatus", RequestNamespace="www.selvilio.com/SmartTags", ResponseNamespace="www.selvilio.com/SmartTags", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlNode CacheStatus() {
            // The reply is deserialized as an XmlNode rather than a string, so callers receive a
            // node they can query directly.
            object[] results = this.Invoke("CacheStatus", new object[0]);
            return ((System.Xml.XmlNode)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginCacheStatus(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("CacheStatus", new object[0], callback, asyncState);
        }
        
        /// <remarks/>
        public System.Xml.XmlNode EndCacheStatus(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((System.Xml.XmlNode)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("www.selvilio.com/SmartTags/GUIDExists", RequestNamespace="www.selvilio.com/SmartTags", ResponseNamespace="www.selvilio.com/SmartTags", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool GUIDExists(string strGUID) {
            // The reply is the service's yes/no answer for the given GUID string, returned as a
            // bool.
            object[] results = this.Invoke("GUIDExists", new object[] {
                        strGUID});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGUIDExists(string strGUID, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GUIDExists", new object[] {
                        strGUID}, callback, asyncState);
        }
        
        /// <remarks/>
        public bool EndGUIDExists(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
    }
}

#pragma warning restore 1591
