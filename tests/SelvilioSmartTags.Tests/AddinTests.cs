/*
 * Runs the add-in end to end, each test in a fresh add-in copy and home folder against one shared
 * service. The service's site is copied and its profile gains three verbs: 6 with a file address,
 * 7 without INVOKE, and 8 pointing at the plug-in namespace at the end of this file. Each test
 * runs OfficeHost.exe with the text, verb ID and application name, then checks its printed tags,
 * its menu, the Office macro calls it prints, and the files and log left in the home folder.
 */
using System;
using System.IO;
using Xunit;

namespace SelvilioSmartTags.Tests
{
	// the web service started as the README does, on its own port and a copy of the site
	public class ServiceFixture : IDisposable
	{
		public const int Port = 18080;
		public readonly string Site;

		public ServiceFixture()
		{
			Site = Path.Combine(TestSupport.NewFolder(), "site");
			TestSupport.CopyFolder(Path.Combine(TestSupport.Out, "site"), Site);
			// two more verbs: one whose address HTTPURL must refuse, one without INVOKE
			string sProfile = Path.Combine(Site, "Profiles", "default.xml");
			// The regex replaces only the first </ACTIONS>, while string.Replace adds the ASSEMBLY
			// entry at every </ASSEMBLIES>; LOCATION is this test assembly, so verb 8 loads
			// SelvilioSmartTags.Tests.Plugin from here.
			File.WriteAllText(sProfile, new System.Text.RegularExpressions.Regex("</ACTIONS>").Replace(File.ReadAllText(sProfile),
				"<VERBID IDNUMBER=\"6\" MENUCAPTION=\"File\" INVOKE=\"HTTPURL\" INVOKEVALUE=\"file:///tmp/{TERM}\" />" +
				"<VERBID IDNUMBER=\"7\" MENUCAPTION=\"Broken\" INVOKEVALUE=\"x\" />" +
				"<VERBID IDNUMBER=\"8\" MENUCAPTION=\"Plug-in\" INVOKE=\"SelvilioSmartTags.Tests.Plugin\" INVOKEVALUE=\"x\" /></ACTIONS>", 1)
				.Replace("</ASSEMBLIES>", "<ASSEMBLY INVOKE=\"SelvilioSmartTags.Tests.Plugin\" LOCATION=\"" + typeof(ServiceFixture).Assembly.Location + "\" /></ASSEMBLIES>"));
			// Throws at once when the output lacks "Service started", so a service that fails to
			// start stops every test in the collection with its output.
			string sOut = Service("start");
			if (!sOut.Contains("Service started")) throw new Exception("The service did not start: " + sOut);
		}

		public string Service(string sCommand)
		{
			// The port and site folder reach service.sh as environment variables of the one quoted
			// bash -c command.
			return TestSupport.Run("bash", "-c " + TestSupport.Quote("SERVICE_PORT=" + Port + " SITE_DIR=" + Site + " bash " +
				Path.Combine(TestSupport.Root, "002_SelvilioSmartTags", "service.sh") + " " + sCommand));
		}

		public void Dispose()
		{
			Service("stop");
		}
	}

	/// <summary>
	/// xUnit creates one ServiceFixture for all classes marked [Collection("service")], disposes it
	/// after the last of them, and runs them one after another.
	/// </summary>
	[CollectionDefinition("service")]
	public class ServiceCollection : ICollectionFixture<ServiceFixture>
	{
	}

	// the add-in as Office loads it: the OfficeHost stand-in in a copy of the add-in folder,
	// configured for the test service, with its own local application data
	[Collection("service")]
	public class AddinTests
	{
		private readonly string m_sAddin;
		private readonly string m_sHome;

		/// <summary>
		/// xUnit builds this class anew for each test, so every test starts with an empty home
		/// folder and no cached profile, hash or log.
		/// </summary>
		public AddinTests(ServiceFixture service)
		{
			string sBase = TestSupport.NewFolder();
			m_sAddin = Path.Combine(sBase, "addin");
			m_sHome = Path.Combine(sBase, "home");
			TestSupport.CopyFolder(Path.Combine(TestSupport.Out, "addin"), m_sAddin);
			// Points the add-in at the test service's port and names the log STAttain.log, which
			// later tests read from the data folder.
			File.WriteAllText(Path.Combine(m_sAddin, "WebServicesDefinition.xml"),
				"<CONFIG><WEBSERVICESDEFINITION><WSDLENDPOINTS UPDATEFREQUENCY=\"7\"><ENDPOINT>http://127.0.0.1:" + ServiceFixture.Port +
				"/WebService.asmx?WSDL</ENDPOINT></WSDLENDPOINTS><PROFILE UPDATEFREQUENCY=\"60\" /><TRACE MODE=\"2\" NAME=\"STAttain.log\" /></WEBSERVICESDEFINITION></CONFIG>");
		}

		private string Data(string sFile)
		{
			// The path where these tests expect the add-in's local application data under the test
			// home folder.
			return Path.Combine(m_sHome, ".local", "share", "STAttain", sFile);
		}

		private string Host(string sArgs)
		{
			return TestSupport.Run("mono", TestSupport.Quote(Path.Combine(m_sAddin, "OfficeHost.exe")) + " " + sArgs, m_sHome);
		}

		[Fact]
		public void ConfigurationDownloadsTheProfileAndRecognizeCommitsTheTags()
		{
			// Start counts from 1: "Ask " is 4 characters, so Fabrikam is at 5, and "Ask Fabrikam
			// or " is 16, so North Wind Traders is at 17.
			string sOut = Host("\"Ask Fabrikam or North Wind Traders, Smith & Sons and Miller about C1234 today\"");

			Assert.True(File.Exists(Data("Profile.xml")), sOut);
			Assert.Contains("LASTUPDATE", File.ReadAllText(Path.Combine(m_sAddin, "WebServicesDefinition.xml")));
			Assert.Contains("Tag urn:selvilio:smarttags#customer at 5 length 8 \"Fabrikam\"", sOut);
			Assert.Contains("Tag urn:selvilio:smarttags#customer at 17 length 18 \"North Wind Traders\"", sOut);
			Assert.Contains("\"Smith & Sons\"", sOut);
			Assert.Contains("TERM = North Wind Traders", sOut);
			Assert.Contains("XML = " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("<ID>2</ID><TERM>North Wind Traders</TERM><CITY>Oslo</CITY>")), sOut);
			Assert.Contains("Tag urn:selvilio:smarttags#number at 67 length 5 \"C1234\"", sOut);
			// Exactly one committed tag may carry a DUPLICATES property.
			Assert.Single(System.Text.RegularExpressions.Regex.Matches(sOut, "DUPLICATES = "));
			Assert.DoesNotContain("\"today\"", sOut);
			Assert.Contains("Smart tag 1: urn:selvilio:smarttags#customer \"Customer\"", sOut);
			// The expected verb name is the caption with its spaces removed: "Write a letter"
			// gives "Writealetter".
			Assert.Contains("  Verb 2: \"Write a letter\" Writealetter", sOut);
			Assert.Contains("Smart tag 2: urn:selvilio:smarttags#number \"Customer number\"", sOut);
			Assert.Contains("  Verb 5: \"Look up the number\" Lookupthenumber", sOut);
		}

		[Fact]
		public void TheSecondStartReusesTheCachesAndAnUnreadableLogIsReplaced()
		{
			Host("Fabrikam");
			DateTime dtHash = File.GetLastWriteTimeUtc(Data("DataHash.bin"));
			
			// the data set is due but its GUID is cached: DataHash.bin is not rewritten
			System.Threading.Thread.Sleep(1100);
			File.WriteAllText(Data("Profile.xml"), System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(Data("Profile.xml")),
				"LASTUPDATE=\"[^\"]*\"", "LASTUPDATE=\"20000101 00:00\""));
			Assert.Contains("Tag urn:selvilio:smarttags#customer at 1 length 8", Host("Fabrikam"));
			Assert.Contains("PROFILE", File.ReadAllText(Data("DataSetLog.bin")));
			Assert.Equal(dtHash, File.GetLastWriteTimeUtc(Data("DataHash.bin")));

			// an unreadable DataSetLog.bin gives an empty cache: the data set is loaded again
			File.WriteAllText(Data("DataSetLog.bin"), "x");
			Assert.Contains("Tag urn:selvilio:smarttags#customer at 1 length 8", Host("Fabrikam"));
			Assert.NotEqual(dtHash, File.GetLastWriteTimeUtc(Data("DataHash.bin")));
			Assert.True(new FileInfo(Data("DataSetLog.bin")).Length > 4);
		}

		[Fact]
		public void InvokeVerbRunsTheTemplateMacroWithTheProperties()
		{
			// Three arguments: the text to tag, verb ID 2 and the application name.
			string sOut = Host("Fabrikam 2 Outlook");
			Assert.Contains("Word: new document from Templates\\Letter.dot", sOut);
			Assert.Contains("Word: Run SmartTagInitialize({STID=1, TERM=Fabrikam, XML=<ID>1</ID><TERM>Fabrikam</TERM><CITY>Lyon</CITY>}, ", sOut);
			Assert.Contains("SmartTagWebService.WSDL, http://127.0.0.1:" + ServiceFixture.Port + "/WebService.asmx)", sOut);

			Assert.Contains("Excel: Run ThisWorkbook.SmartTagInitialize({STID=1", Host("Fabrikam 3 Outlook"));
			// Presentations.Open names the presentation after the template file plus "1", so
			// "Meeting1" is the expected name.
			Assert.Contains("PowerPoint: Run Meeting1!SmartTagInitialize({STID=1", Host("Fabrikam 4 Outlook"));
		}

		[Fact]
		public void HTTPURLStartsOnlyAnHttpAddressAndNotWhereExcluded()
		{
			// The application named here is excluded for verb 1, so HTTPURL.Action must not appear
			// in the log.
			Host("Fabrikam 1 \"Microsoft Internet Explorer\"");
			Assert.DoesNotContain("HTTPURL.Action", File.ReadAllText(Data("STAttain.log")));

			// the address reaches Process.Start, which Mono here cannot hand to xdg-open
			Host("\"Smith & Sons\" 1 Outlook");
			Assert.Contains("at HTTPURL.Action.InvokeAction", File.ReadAllText(Data("STAttain.log")));

			Host("Fabrikam 6 Outlook");
			Assert.Contains("Invalid web address: file:///tmp/Fabrikam", File.ReadAllText(Data("STAttain.log")));
		}

		[Fact]
		public void AnExcludedApplicationOrAnUnknownVerbInvokesNothing()
		{
			Assert.DoesNotContain("Excel:", Host("Fabrikam 3 Excel.Application.11"));
			Assert.DoesNotContain("PowerPoint:", Host("Fabrikam 4 Word.Application.11"));
			// Verb 9 is not in the profile.
			Assert.DoesNotContain(": Run", Host("Fabrikam 9 Outlook"));
			Host("Fabrikam 7 Outlook");
			Assert.Contains("The verb has no INVOKE.", File.ReadAllText(Data("STAttain.log")));
		}

		[Fact]
		public void APlugInNamespaceMayHoldTypesThatAreNoActions()
		{
			// Verb 8's namespace declares Helper before Action; the action must still be invoked.
			Assert.Contains("Plug-in action invoked", Host("Fabrikam 8 Outlook"));
		}
	}
}

namespace SelvilioSmartTags.Tests.Plugin
{
	// a helper declared before the plug-in's action in the same namespace
	public class Helper
	{
	}

	public class Action : Selvilio.SmartTags.ISTAttain
	{
		public void InvokeAction(string sVerbDetails, string ApplicationName, ref object Target, ref SmartTagLib.ISmartTagProperties Properties, string strWSDLFullFilePath, string strWebServicesURL)
		{
			Console.WriteLine("Plug-in action invoked");
		}
	}
}
