/*
 * Runs the service's Dispatcher directly on a fresh copy of the site folder, each test with its
 * own copy. One test checks the four answers on the start-up files. The other adds files while the
 * dispatcher runs and polls until it takes them up: new data sets and profiles are loaded, and the
 * files they replace go to the garbage collector queue and are deleted later. The extern alias
 * keeps the service's Selvilio.SmartTags types apart from the add-in's types of the same
 * namespace.
 */
extern alias ws;
using System;
using System.IO;
using System.Threading;
using Xunit;
using Dispatcher = ws::Selvilio.SmartTags.Dispatcher;

namespace SelvilioSmartTags.Tests
{
	// the service's Dispatcher over a site folder made by the test, as Global.Application_Start creates it
	public class DispatcherTests
	{
		private readonly string m_sSite;

		public DispatcherTests()
		{
			// Each test gets its own site copy, so files that one test adds never reach another
			// test's dispatcher.
			m_sSite = TestSupport.NewFolder() + "/";
			TestSupport.CopyFolder(Path.Combine(TestSupport.Root, "002_SelvilioSmartTags", "site"), m_sSite);
		}

		private static bool WaitFor(Func<bool> condition, int iSeconds)
		{
			// Checks every 100 ms, for example up to 100 times for 10 seconds, then returns one
			// last check of the condition.
			for (int i = 0; i < iSeconds * 10 && !condition(); i++) Thread.Sleep(100);
			return condition();
		}

		private static string Profile(Dispatcher d)
		{
			string s = null;
			d.GetProfile(ref s);
			return s;
		}

		private static string Guid(string sProfile)
		{
			// Skips the 6 characters of GUID=" and takes the 36-character GUID string after the
			// first occurrence.
			int i = sProfile.IndexOf("GUID=\"") + 6;
			return sProfile.Substring(i, 36);
		}

		[Fact]
		public void TheDispatcherAnswersTheFourCalls()
		{
			Dispatcher d = new Dispatcher(m_sSite);

			// The lookup name "CUSTOMERS" is expected to find customers.xml.
			Assert.Equal("customers.xml", Path.GetFileName(d.GetDataSetFileName("CUSTOMERS")));
			Assert.Null(d.GetDataSetFileName("unknown"));
			string sProfile = Profile(d);
			Assert.Contains("<NAME>Selvilio Smart Tags</NAME>", sProfile);
			Assert.True(d.GUIDExists(Guid(sProfile)));
			Assert.False(d.GUIDExists(System.Guid.NewGuid().ToString()));
			string sStatus = d.GetCacheStatus().OuterXml;
			Assert.Contains("<DataSet Name=\"customers\"", sStatus);
			Assert.Contains("<Profile Name=\"DEFAULT\" Guid=\"" + Guid(sProfile) + "\"", sStatus);
		}

		[Fact]
		public void CreatedFilesAreLoadedAndReplacedOnesQueuedThenDeleted()
		{
			Dispatcher d = new Dispatcher(m_sSite);
			string sOldGuid = Guid(Profile(d));

			// the data set keeps its file name's case; a replaced data set file is queued
			File.WriteAllText(Path.Combine(m_sSite, "DataSets", "Partners.xml"),
				"<ROOT DATASETNAME=\"Partners\"><ROW><ID>1</ID><TERM>Acme</TERM></ROW></ROOT>");
			Assert.True(WaitFor(() => d.GetDataSetFileName("partners") != null, 10));
			Assert.Equal("Partners.xml", Path.GetFileName(d.GetDataSetFileName("partners")));
			File.WriteAllText(Path.Combine(m_sSite, "DataSets", "customers2.xml"),
				"<ROOT DATASETNAME=\"Customers\"><ROW><ID>1</ID><TERM>C0001</TERM></ROW></ROOT>");
			// customers2.xml declares the same DATASETNAME, so it is expected to replace
			// customers.xml for that data set.
			Assert.True(WaitFor(() => d.GetDataSetFileName("customers").EndsWith("customers2.xml"), 10));

			// a profile without NAME is the DEFAULT one and replaces it with a new GUID
			File.WriteAllText(Path.Combine(m_sSite, "Profiles", "second.xml"), "<PROFILE><NAME>Second</NAME></PROFILE>");
			Assert.True(WaitFor(() => Profile(d).Contains("Second"), 10));
			// The old GUID must be gone, not just superseded.
			Assert.NotEqual(sOldGuid, Guid(Profile(d)));
			Assert.False(d.GUIDExists(sOldGuid));

			// the replaced files are queued and the garbage collector timer deletes them
			Assert.Contains("default.xml", d.GetCacheStatus().OuterXml.Split(new string[] { "GarbageCollectorItems" }, StringSplitOptions.None)[1]);
			// The timer gets up to 20 seconds to delete the replaced profile; customers.xml then
			// gets 5 more seconds.
			Assert.True(WaitFor(() => !File.Exists(Path.Combine(m_sSite, "Profiles", "default.xml")), 20));
			Assert.True(WaitFor(() => !File.Exists(Path.Combine(m_sSite, "DataSets", "customers.xml")), 5));
		}
	}
}
