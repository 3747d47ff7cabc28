/*
 * Copies an installer custom-action DLL into a test folder beside a copied config file, runs it
 * through InstallerHost.exe under mono with installer-style arguments, and checks the rewritten
 * XML, the created folders and the generated batch file. Install overwrites the DLL on each call,
 * so one folder serves several runs in a row. The config file is not reset between runs, so each
 * run starts from what the run before it wrote.
 */
using System.IO;
using Xunit;

namespace SelvilioSmartTags.Tests
{
	// the custom actions run by the installer stand-in on copies of the shipped files
	public class InstallerTests
	{
		/// <summary>
		/// Copies sDll from the build's installer folder into sFolder, then runs the host with the
		/// quoted copy path followed by sArgs as given; it returns everything the host printed,
		/// which the tests ignore.
		/// </summary>
		private static string Install(string sDll, string sFolder, string sArgs)
		{
			File.Copy(Path.Combine(TestSupport.Out, "installer", sDll), Path.Combine(sFolder, sDll), true);
			return TestSupport.Run("mono", TestSupport.Quote(Path.Combine(TestSupport.Out, "installer", "InstallerHost.exe")) + " " +
				TestSupport.Quote(Path.Combine(sFolder, sDll)) + " " + sArgs);
		}

		[Fact]
		public void WSConfigCACommitWritesTheGivenEndpointsAndFrequencies()
		{
			string sDir = TestSupport.NewFolder();
			string sFile = Path.Combine(sDir, "WebServicesDefinition.xml");
			File.Copy(Path.Combine(TestSupport.Root, "003_SelvilioSmartTags", "WebServicesDefinition.xml"), sFile);
			// The DLL name follows a backslash; the last test shows that a forward slash there
			// makes the action write nothing.
			string sPath = TestSupport.Quote("/assemblypath=" + sDir + "\\WSConfigCA.dll");

			// no endpoint at all leaves the file untouched
			Install("WSConfigCA.dll", sDir, sPath + " /updatefrequency=3");
			// An update frequency given alone does not make the action rewrite the shipped file.
			Assert.Contains("127.0.0.1:8080", File.ReadAllText(sFile));

			// ep2 is skipped, yet ep3 still lands and exactly two ENDPOINT elements remain, so a
			// gap in the numbering does not stop the later endpoints.
			Install("WSConfigCA.dll", sDir, sPath + " /ep1_path=http://a/ws.asmx?WSDL /ep3_path=http://c/ws.asmx?WSDL /updatefrequency=3 /profileupdatefrequency=45");
			string sXml = File.ReadAllText(sFile);
			Assert.Contains("<WSDLENDPOINTS UPDATEFREQUENCY=\"3\">", sXml);
			Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(sXml, "<ENDPOINT>").Count);
			Assert.Contains("<ENDPOINT>http://c/ws.asmx?WSDL</ENDPOINT>", sXml);
			// The profile frequency goes on the PROFILE element, apart from the endpoints' own
			// frequency.
			Assert.Contains("<PROFILE UPDATEFREQUENCY=\"45\"", sXml);

			// a frequency that is not a number leaves its attribute out
			Install("WSConfigCA.dll", sDir, sPath + " /ep2_path=http://b/ws.asmx?WSDL /updatefrequency=soon");
			// The bare element shows the "3" from the run before is dropped too, not kept.
			Assert.Contains("<WSDLENDPOINTS>", File.ReadAllText(sFile));

			// a file without PROFILE still gets the endpoints
			File.WriteAllText(sFile, "<CONFIG><WEBSERVICESDEFINITION><WSDLENDPOINTS /></WEBSERVICESDEFINITION></CONFIG>");
			Install("WSConfigCA.dll", sDir, sPath + " /ep1_path=http://d/ws.asmx?WSDL /profileupdatefrequency=45");
			Assert.Contains("<ENDPOINT>http://d/ws.asmx?WSDL</ENDPOINT>", File.ReadAllText(sFile));
		}

		[Fact]
		public void WSConfigModifierCommitWritesTheDirectoriesAndTheGzipBatch()
		{
			string sDir = TestSupport.NewFolder();
			string sFile = Path.Combine(sDir, "Config.xml");
			File.Copy(Path.Combine(TestSupport.Root, "002_SelvilioSmartTags", "site", "Config.xml"), sFile);

			// The datasets name carries a drive-style colon; the asserts below expect DataSets to
			// be written in its place.
			Install("WSConfigModifier.dll", sDir, TestSupport.Quote("/assemblypath=" + sDir + "\\WSConfigModifier.dll") +
				" /profilessubdirname=MyProfiles /datasetssubdirname=c:sets /enablegzipsupport=1");
			string sXml = File.ReadAllText(sFile);
			Assert.Contains("<Profile>MyProfiles</Profile>", sXml);
			Assert.Contains("<Dataset>DataSets</Dataset>", sXml);
			// Both folders are created inside the folder that holds the DLL.
			Assert.True(Directory.Exists(Path.Combine(sDir, "MyProfiles")) && Directory.Exists(Path.Combine(sDir, "DataSets")));
			// the batch cannot start without a Windows server, so it stays
			string sBatch = File.ReadAllText(Path.Combine(sDir, "gzipreg.bat"));
			// Six adsutil.vbs set commands and an IIS restart are expected in the batch.
			Assert.Equal(6, System.Text.RegularExpressions.Regex.Matches(sBatch, "adsutil.vbs\" set ").Count);
			Assert.Contains("IISreset.exe /restart", sBatch);
		}

		[Fact]
		public void WithoutABackslashInTheAssemblyPathNothingIsWritten()
		{
			string sDir = TestSupport.NewFolder();
			File.Copy(Path.Combine(TestSupport.Root, "002_SelvilioSmartTags", "site", "Config.xml"), Path.Combine(sDir, "Config.xml"));
			// Only the absence of folder P is checked.
			Install("WSConfigModifier.dll", sDir, TestSupport.Quote("/assemblypath=" + sDir + "/WSConfigModifier.dll") + " /profilessubdirname=P");
			Assert.False(Directory.Exists(Path.Combine(sDir, "P")));
		}
	}
}
