/*
 * Points the add-in at the shared test service by writing WebServicesDefinition.xml next to it,
 * with both update frequencies set to zero. Each run recognizes "Miller", copies the committed
 * tag's properties into a bag and calls verb 2. Meanwhile a WinForms timer waits for the
 * TermsSelector dialog, selects a row or none, and clicks OK or Cancel. Console output is captured
 * so the test can check the "Word:" line the verb prints.
 */
using System;
using System.IO;
using System.Windows.Forms;
using OfficeHost;
using SmartTagLib;
using Xunit;

namespace SelvilioSmartTags.Tests
{
	// the add-in loaded in this process beside the test assembly, configured for the test service;
	// a timer on the dialog's thread plays the user of TermsSelector
	[Collection("service")]
	public class TermsSelectorTests
	{
		public TermsSelectorTests(ServiceFixture service)
		{
			string sAddin = Path.GetDirectoryName(typeof(Selvilio.SmartTags.Action).Assembly.Location);
			File.WriteAllText(Path.Combine(sAddin, "WebServicesDefinition.xml"),
				"<CONFIG><WEBSERVICESDEFINITION><WSDLENDPOINTS UPDATEFREQUENCY=\"0\"><ENDPOINT>http://127.0.0.1:" + ServiceFixture.Port +
				"/WebService.asmx?WSDL</ENDPOINT></WSDLENDPOINTS><PROFILE UPDATEFREQUENCY=\"0\" /></WEBSERVICESDEFINITION></CONFIG>");
			// When unset, the variable is pointed at a new empty temp folder; a value that is
			// already set is kept.
			if (Environment.GetEnvironmentVariable("XDG_DATA_HOME") == null)
				Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestSupport.NewFolder());
		}

		// invokes the Word template verb on "Miller", which two rows share, choosing a row or cancelling
		private static string InvokeOnDuplicates(ISmartTagProperties props, int iChoice)
		{
			RecognizerSite site = new RecognizerSite();
			new Selvilio.SmartTags.Recognizer().Recognize("Miller", IF_TYPE.IF_TYPE_PARA, 1033, site);
			CommittedTag tag = (CommittedTag)site.Tags[0];
			// Every property is copied by index, so the verb sees exactly what the recognizer
			// committed.
			for (int i = 0; i < tag.Properties.Count; i++) props.Write(tag.Properties.get_KeyFromIndex(i), tag.Properties.get_ValueFromIndex(i));

			Timer timer = new Timer();
			// A WinForms timer ticks on this thread, so its ticks come through the dialog's modal
			// message loop while InvokeVerb is still running.
			timer.Interval = 200;
			timer.Tick += (o, e) =>
			{
				foreach (Form f in Application.OpenForms)
				{
					if (!(f is Selvilio.SmartTags.TermsSelector)) continue;
					// Stopping first means a later tick cannot click a second time.
					timer.Stop();
					foreach (Control c in f.Controls)
					{
						// iChoice is the list row to select; -1 selects none.
						if (c is ListView && iChoice >= 0) ((ListView)c).Items[iChoice].Selected = true;
					}
					foreach (Control c in f.Controls)
					{
						Button b = c as Button;
						// OK is clicked when a row was chosen, Cancel for -1.
						if (b != null && b.DialogResult == (iChoice >= 0 ? DialogResult.OK : DialogResult.Cancel)) b.PerformClick();
					}
					return;
				}
			};
			timer.Start();

			TextWriter console = Console.Out;
			StringWriter sw = new StringWriter();
			Console.SetOut(sw);
			try
			{
				new Selvilio.SmartTags.Action().InvokeVerb(2, "Outlook", null, props, "Miller", "");
			}
			finally
			{
				// Console and timer are restored even if InvokeVerb throws, so a failing run does
				// not leave output redirected.
				Console.SetOut(console);
				timer.Dispose();
			}
			return sw.ToString();
		}

		[Fact]
		public void TheChosenRowIsWrittenIntoThePropertiesAndACancelInvokesNothing()
		{
			PropertyBag props = new PropertyBag();
			string sOut = InvokeOnDuplicates(props, 1);
			// Choice 1, the second list row, comes out as STID 5, and the written XML carries that
			// row's details.
			Assert.Contains("Word: Run SmartTagInitialize({STID=5, TERM=Miller, XML=<ID>5</ID><TERM>Miller</TERM><CITY>Graz</CITY>", sOut);

			// After Cancel, no Word line is printed.
			Assert.DoesNotContain("Word:", InvokeOnDuplicates(new PropertyBag(), -1));
		}
	}
}
