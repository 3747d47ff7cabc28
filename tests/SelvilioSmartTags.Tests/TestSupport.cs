/*
 * Finds the build output folder and the folder above it from the test assembly's location, and
 * gives the tests unique temp folders, recursive copies, argument quoting and a way to run a
 * program to its end and read all it printed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SelvilioSmartTags.Tests
{
	// paths of the build output and small process helpers shared by the tests
	public static class TestSupport
	{
		/// <summary>
		/// One level above the test assembly's folder: for /x/out/tests/T.dll, Out is /x/out and
		/// Root is /x.
		/// </summary>
		public static readonly string Out = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(TestSupport).Assembly.Location), ".."));
		public static readonly string Root = Path.GetFullPath(Path.Combine(Out, ".."));

		public static string NewFolder()
		{
			// The "N" format gives 32 hex digits with no hyphens, so each call gets a fresh
			// folder; nothing here deletes it.
			string s = Path.Combine(Path.GetTempPath(), "stt-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(s);
			return s;
		}

		public static void CopyFolder(string sFrom, string sTo)
		{
			Directory.CreateDirectory(sTo);
			// Existing files are overwritten, and subfolders are copied by recursion.
			foreach (string f in Directory.GetFiles(sFrom)) File.Copy(f, Path.Combine(sTo, Path.GetFileName(f)), true);
			foreach (string d in Directory.GetDirectories(sFrom)) CopyFolder(d, Path.Combine(sTo, Path.GetFileName(d)));
		}

		// runs a program to its end and returns what it printed
		public static string Run(string sFile, string sArgs, string sHome = null, string sPath = null)
		{
			ProcessStartInfo psi = new ProcessStartInfo(sFile, sArgs);
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			if (sHome != null) psi.EnvironmentVariables["HOME"] = sHome;
			// The extra folder goes first in PATH, joined with the Unix colon separator.
			if (sPath != null) psi.EnvironmentVariables["PATH"] = sPath + ":" + psi.EnvironmentVariables["PATH"];
			using (Process p = Process.Start(psi))
			{
				string sErr = null;
				// Stderr is read asynchronously while stdout is read to its end, so a full stderr
				// pipe cannot stall the child; its text is appended after stdout, not interleaved.
				p.ErrorDataReceived += (o, e) => { if (e.Data != null) sErr += e.Data + "\n"; };
				p.BeginErrorReadLine();
				string sOut = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return sOut + sErr;
			}
		}

		public static string Quote(string s)
		{
			// Backslashes and quotes are escaped before wrapping: a\b"c becomes "a\\b\"c".
			return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}
	}
}
