/*
 * Builds one shared Dispatcher at application start, rooted at the application's physical folder,
 * and stores it in application state under the key "Dispatcher" for other code to fetch. The
 * logger is pointed at WSLog.log in that folder before the start is logged. At application end the
 * end is logged and the state entry is cleared, and the other handlers do nothing.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.IO;

namespace Selvilio.SmartTags
{
	/// <summary>
	/// Summary description for Global.
	/// </summary>
	public class Global : System.Web.HttpApplication
	{
		private Dispatcher m_Dispatcher = null;

		public Global()
		{
			InitializeComponent();
		}

		protected void Application_Start(Object sender, EventArgs e)
		{
            // The check keeps a repeated start from replacing a dispatcher that is already stored.
            if (Application["Dispatcher"] == null)
            {
                m_Dispatcher = new Dispatcher(Context.Request.PhysicalApplicationPath);
                Application.Add("Dispatcher", m_Dispatcher);

                // This is set before the message below so that the start entry lands in the log
                // file.
                STLogger.SetLoggerMode(
                    LoggerMode.LogFile,
                    Path.Combine(
                    Context.Request.PhysicalApplicationPath,
                    "WSLog.log"));

                STLogger.LogMessage(m_Dispatcher.ToString() + " started.");
            }
		}
 
		protected void Session_Start(Object sender, EventArgs e)
		{
		}
 
		protected void Application_BeginRequest (Object sender, EventArgs e)
		{
		}

        protected void Application_EndRequest(Object sender, EventArgs e)
		{
		}

		protected void Application_AuthenticateRequest(Object sender, EventArgs e)
		{
		}
 
		protected void Application_Error(Object sender, EventArgs e)
		{
		}

		protected void Session_End(Object sender, EventArgs e)
		{
		}

		protected void Application_End(Object sender, EventArgs e)
		{
            if (Application["Dispatcher"] != null)
            {
                STLogger.LogMessage(Application["Dispatcher"].ToString() + " ended.");
                // Clearing the entry makes a second end call skip the log line.
                Application["Dispatcher"] = null;
            }
		}
			
		#region Web Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
		}
		#endregion
    }
}
