/*
 * Exposes four web methods that each read the shared Dispatcher from application state and pass
 * the request on to it. The dispatcher must already be stored under "Dispatcher" at application
 * start. Each method catches any exception, including the null reference from a missing entry, and
 * returns a fallback value instead.
 */
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using Selvilio;

namespace Selvilio.SmartTags
{
	/// <summary>
	/// Summary description for WebService.
	/// </summary>
	[WebService(Namespace="www.selvilio.com/SmartTags")]
	public class WebService : System.Web.Services.WebService
	{
        /// <summary>
        /// Reassigned from application state at the start of every web method, so no value carries
        /// over between calls.
        /// </summary>
        private Dispatcher m_Dispatcher = null;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public WebService()
        {
            //CODEGEN: This call is required by the ASP.NET Web Services Designer
            InitializeComponent();
        }

        private void InitializeComponent()
        {
        }

        protected override void Dispose( bool disposing )
        {
            if(disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        [WebMethod]
        public string GetDataSetName(string strDataSetName)
        {
            try
            {
                m_Dispatcher = (Dispatcher)Application["Dispatcher"];

                return m_Dispatcher.GetDataSetFileName(strDataSetName);
            }
            catch
            {
                return "";
            }
        }

        [WebMethod]
        public string GetProfile()
        {
            try
            {
                string strProfile = null;

                m_Dispatcher = (Dispatcher)Application["Dispatcher"];

                // The profile comes back through the ref argument, and if the dispatcher leaves it
                // null, null is returned.
                m_Dispatcher.GetProfile(ref strProfile);

                return strProfile;
            }
            catch
            {
                return "";
            }
        }

        [WebMethod]
        public System.Xml.XmlDataDocument CacheStatus()
        {
            try
            {
                m_Dispatcher = (Dispatcher)Application["Dispatcher"];

                return m_Dispatcher.GetCacheStatus();
            }
            catch
            {
                // On failure the caller still gets a well-formed document whose only element is
                // ERROR.
                System.Xml.XmlDataDocument document = new System.Xml.XmlDataDocument();
                document.LoadXml("<ERROR/>");
                return document;
            }
        }

        [WebMethod]
        public bool GUIDExists(string strGUID)
        {
            try
            {
                m_Dispatcher = (Dispatcher)Application["Dispatcher"];

                return m_Dispatcher.GUIDExists(strGUID);
            }
            catch
            {
                // Any exception, such as a missing dispatcher, is reported as false.
                return false;
            }
        }
	}
}
