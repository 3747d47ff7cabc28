/*
 * Rewrites an XML definition file that sits beside the installed assembly once an install commits.
 * Commit reads endpoint paths and update frequencies from the installer context and rebuilds the
 * WSDLENDPOINTS node from them. It also sets the profile's update frequency when one is given,
 * then saves the file. Install, Rollback and Uninstall only defer to the base class, so every file
 * change happens in Commit. Load, parse and save errors go to trace output and are swallowed, so a
 * bad file never fails the install.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Xml;

namespace WSConfigCA
{
	
	/// <summary>
	/// Lets installer tooling find this class and run its overrides.
	/// </summary>
	[RunInstaller(true)]
	public class WSConfig : System.Configuration.Install.Installer
	{
		/// <summary>
		/// Looked up in the same folder as the assembly named by the assemblypath parameter.
		/// </summary>
		private const string m_csWSDFileName = "WebServicesDefinition.xml";

		public override void Install(System.Collections.IDictionary stateSaver)
		{
			base.Install(stateSaver);
		}


		public override void Commit(System.Collections.IDictionary stateSaver)
		{
			base.Commit(stateSaver);
			//Modify WebServicesDefinition.xml with the endpoint addresses and update frequencies

			string csFrequency = base.Context.Parameters["updatefrequency"];
			string csProfileFrequency = base.Context.Parameters["profileupdatefrequency"];
			string csEndPoint1 = base.Context.Parameters["ep1_path"];
			string csEndPoint2 = base.Context.Parameters["ep2_path"];
			string csEndPoint3 = base.Context.Parameters["ep3_path"];
		
			//Assembly path will be null, when using installer using Visual Studio to install WSConfig
			string csAssemblyPath = base.Context.Parameters["assemblypath"];
			// Without an assembly path there is no folder to search, so nothing is changed.
			if(csAssemblyPath == null || csAssemblyPath.Length == 0)
				return;

			//All Endpoints blank.
			if((csEndPoint1 == null || csEndPoint1.Length == 0) && (csEndPoint2 == null || csEndPoint2.Length == 0) && (csEndPoint3 == null || csEndPoint3.Length == 0))
				return;
			// For a\b.dll the last backslash is at index 1, so Remove(2, 5) keeps a\. A path with
			// no backslash is left alone.
			int nIndex = csAssemblyPath.LastIndexOf("\\");
			if(nIndex == -1)
				return;
			//Remove the assembly file name
			string filePath = csAssemblyPath.Remove(nIndex + 1, csAssemblyPath.Length - nIndex - 1);

			string filename = filePath + m_csWSDFileName;
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(filename);
				// If this node is missing, the file is neither changed nor saved.
				XmlNode endpoints = doc.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/WSDLENDPOINTS");
				if(endpoints == null)
					return;

				//Now remove all WSDL End points and there WSDLENDPOINTS attribs
				endpoints.RemoveAll();
				
				// Convert.ToInt32 returns 0 for a null string and throws on non-numeric text,
				// which leaves the value at 0. Zero or negative values add no attribute.
				int nFrequency = 0;
				try	
				{
					nFrequency = Convert.ToInt32(csFrequency);
				}
				catch(Exception e)
				{
					System.Diagnostics.Trace.WriteLine("Wrong update frequency for end points. " + e.ToString());
				}
				if(csFrequency != null && csFrequency.Length > 0 && nFrequency > 0)
				{
					XmlAttribute newAttrib = doc.CreateAttribute("UPDATEFREQUENCY");
					newAttrib.Value = nFrequency.ToString();
					endpoints.Attributes.SetNamedItem(newAttrib);
				}
				// Endpoints are appended in order 1 to 3, and blank ones are skipped. RemoveAll
				// also cleared the node's attributes, so an old frequency survives only if it was
				// set again above.
				if(csEndPoint1 != null && csEndPoint1.Length > 0)
				{
					XmlElement newEndPoint = doc.CreateElement("ENDPOINT");
					newEndPoint.InnerText = csEndPoint1;
					endpoints.AppendChild(newEndPoint);
				}
				if(csEndPoint2 != null && csEndPoint2.Length > 0)
				{
					XmlElement newEndPoint = doc.CreateElement("ENDPOINT");
					newEndPoint.InnerText = csEndPoint2;
					endpoints.AppendChild(newEndPoint);
				}
				if(csEndPoint3 != null && csEndPoint3.Length > 0)
				{
					XmlElement newEndPoint = doc.CreateElement("ENDPOINT");
					newEndPoint.InnerText = csEndPoint3;
					endpoints.AppendChild(newEndPoint);
				}

				int nProfileFrequency = 0;
				try	
				{
					nProfileFrequency = Convert.ToInt32(csProfileFrequency);
				}
				catch(Exception e)
				{
					System.Diagnostics.Trace.WriteLine("Wrong update frequency for a profile. " + e.ToString());
				}
				if(csProfileFrequency != null && csProfileFrequency.Length > 0 && nProfileFrequency > 0)
				{
					// The profile frequency is skipped without a message when no PROFILE node
					// exists.
					XmlNode profile = doc.SelectSingleNode("/CONFIG/WEBSERVICESDEFINITION/PROFILE");
					if(profile != null)
					{
						XmlAttribute newProfileAttrib = doc.CreateAttribute("UPDATEFREQUENCY");
						newProfileAttrib.Value = nProfileFrequency.ToString();
						profile.Attributes.SetNamedItem(newProfileAttrib);
					}
				}
				// Reached only if every step above succeeded.
				doc.Save(filename);
			}
			catch(Exception e)
			{
				System.Diagnostics.Trace.WriteLine("Error while loading/modifying the XmlDocument. " + e.ToString());
			}
		}

		public override void Rollback(System.Collections.IDictionary stateSaver)
		{
			base.Rollback(stateSaver);
		}

		public override void Uninstall(System.Collections.IDictionary stateSaver)
		{
			base.Uninstall(stateSaver);
		}

		private System.ComponentModel.Container components = null;
		public WSConfig()
		{
			InitializeComponent();
		}
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}

	}
}
