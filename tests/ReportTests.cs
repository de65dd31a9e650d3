/*
 * Runs the report tool end to end as a separate process and checks the zip it writes. Each test
 * builds a fake RIP folder under its own temp root, copies the tool's built assembly alone into a
 * tool folder, and starts it with mono under environment variables that redirect PATH, the event
 * log and the registry into that root. Start, Press and Finish must run in that order: Start
 * clicks the Start button, Press answers any prompt, and Finish waits for the zip, confirms the
 * closing message and waits for the process to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace SDPRIP_Report.Tests
{
	// Report job end to end: the built exe copied alone, run with mono and driven with xdotool
	public class ReportTests : IDisposable
	{
		/// <summary>
		/// Walks up from the test output folder until a parent holds a "stubs" folder; that folder
		/// goes first on the tool's PATH, so its executables are found before system ones.
		/// </summary>
		static readonly string stubs = Stubs(AppDomain.CurrentDomain.BaseDirectory);
		/// <summary>
		/// xUnit creates a new instance for each test, so every test gets its own root, which
		/// Dispose deletes recursively.
		/// </summary>
		readonly string root = Path.Combine(Path.GetTempPath(), "sdprip-" + Guid.NewGuid().ToString("N"));

		string EventLogType
		{
			// The "local:" form makes Mono keep the event log as files under root rather than in a
			// system log.
			get { return "local:" + Path.Combine(root, "eventlog"); }
		}

		static string Stubs(string folder)
		{
			while(!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
			return Path.Combine(folder, "stubs");
		}

		public void Dispose()
		{
			Directory.Delete(root, true);
		}

		static void Write(string path, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
		}

		string MakeRip()
		{
			string rip = Path.Combine(root, "rip");
			Write(Path.Combine(rip, "SDP-RIP.exe"), "");
			Write(Path.Combine(rip, "ripmate.ini"), "[ripmate]");
			string sw = Path.Combine(rip, "SW");
			Write(Path.Combine(sw, "Config", "Devices", "Printer", "device.cfg"), "device");
			Write(Path.Combine(sw, "Config", "Page Setups", "A4.ps"), "a4");
			Write(Path.Combine(sw, "Config", "general.cfg"), "general");
			Write(Path.Combine(sw, "AI", "ai.cfg"), "ai");
			Write(Path.Combine(sw, "Page Features", "feature.ps"), "feature");
			Write(Path.Combine(sw, "Sys", "sys.cfg"), "sys");
			Write(Path.Combine(sw, "version"), "1.0");
			File.WriteAllLines(Path.Combine(sw, "LOGFILE"), Enumerable.Range(0, 200000).Select(i => "log line " + i.ToString("D6")));
			return rip;
		}

		Process Start(string toolDir)
		{
			Directory.CreateDirectory(toolDir);
			string exe = Path.Combine(toolDir, "SDPRIP_Report.exe");
			// Only the tool's assembly is copied, so any library the tool needs beside it must
			// come from the tool itself.
			File.Copy(typeof(Form1).Assembly.Location, exe, true);
			ProcessStartInfo p = new ProcessStartInfo("mono", "\"" + exe + "\"");
			p.UseShellExecute = false;
			p.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
			// Makes Mono match Windows-style paths case-insensitively and with backslashes, so the
			// tool's paths resolve on Linux.
			p.EnvironmentVariables["MONO_IOMAP"] = "all";
			p.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = EventLogType;
			p.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
			Process tool = Process.Start(p);
			Press("Start");
			return tool;
		}

		static void Press(string button)
		{
			// --sync blocks until a visible window titled exactly with the button text exists; the
			// 30 second timeout ends the search with a nonzero exit code if none appears.
			ProcessStartInfo p = new ProcessStartInfo("timeout", "30 xdotool search --sync --onlyvisible --name ^" + button + "$");
			p.UseShellExecute = false;
			p.RedirectStandardOutput = true;
			using(Process search = Process.Start(p))
			{
				string id = search.StandardOutput.ReadLine();
				// The 35 second wait is longer than the 30 second timeout, so a missing button
				// shows up as a failed assert.
				Assert.True(search.WaitForExit(35000) && search.ExitCode == 0, "no " + button + " button");
				Process.Start("xdotool", "mousemove --window " + id + " 20 10 click 1").WaitForExit();
			}
		}

		// Waits for the zip, confirms the message and waits for the tool to end; returns the zip's path.
		static string Finish(Process tool, string toolDir)
		{
			// Polls up to 300 times at 200 ms, about 60 seconds, for a zip to appear.
			for(int i = 0; i < 300 && Directory.GetFiles(toolDir, "*.zip").Length == 0; i++) Thread.Sleep(200);
			Press("OK");
			Assert.True(tool.WaitForExit(60000));
			return Assert.Single(Directory.GetFiles(toolDir, "*.zip"));
		}

		static string Text(ZipArchive zip, string name)
		{
			// A missing entry makes GetEntry return null, so the test fails there.
			using(StreamReader r = new StreamReader(zip.GetEntry(name).Open())) return r.ReadToEnd();
		}

		[Fact]
		public void ReportFromTheRipFolder()
		{
			string rip = MakeRip();
			string toolDir = Path.Combine(rip, "tool");
			// With SDP-RIP.exe beside the copied tool, the rip folder is the tool folder's parent
			// rather than the registry path.
			Write(Path.Combine(toolDir, "SDP-RIP.exe"), "");
			// The seeded entries must go into the same local store the tool reads, so the variable
			// is set only while writing them.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", EventLogType);
			EventLog.WriteEntry("ReportTest", "seeded error one", EventLogEntryType.Error);
			EventLog.WriteEntry("ReportTest", "seeded information", EventLogEntryType.Information);
			EventLog.WriteEntry("ReportTest", "seeded error two", EventLogEntryType.Error);
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
			DateTime started = DateTime.Now;
			string zipFile = Finish(Start(toolDir), toolDir);
			using(ZipArchive zip = ZipFile.OpenRead(zipFile))
			{
				DateTime named = DateTime.ParseExact(Path.GetFileName(zipFile), "'SDP-RIP_'yyMMdd_HHmm'.zip'", null);
				// The name has minute precision, so the lower bound drops the start's seconds and
				// one more; a start at 10:42:37 allows names from 10:41:59 on.
				Assert.InRange(named, started.AddSeconds(-started.Second - 1), DateTime.Now);
				string[] names = zip.Entries.Select(e => e.FullName).ToArray();
				foreach(string name in new[] { "ripmate.ini", "SW/Config/Devices/Printer/device.cfg", "SW/Config/Page Setups/A4.ps", "SW/Config/general.cfg", "SW/AI/ai.cfg", "SW/Page Features/feature.ps", "SW/Sys/sys.cfg", "SW/version" })
				{
					Assert.Contains(name, names);
				}
				string log = Text(zip, "SW/LOGFILE");
				// The first log line is missing while the last one closes the file, so only the
				// tail of LOGFILE was packed.
				Assert.DoesNotContain("log line 000000", log);
				Assert.EndsWith("log line 199999" + Environment.NewLine, log);
				string listing = Text(zip, "Directory.txt");
				Assert.Contains("ripmate.ini", listing);
				Assert.Contains("Page Features", listing);
				string status = Text(zip, "Status.txt");
				Assert.Contains(Environment.MachineName, status);
				Assert.Contains("seeded error one", status);
				Assert.Contains("seeded error two", status);
				Assert.DoesNotContain("seeded information", status);
			}
			// No Report folder may remain in the rip folder, and no SharpZipLib DLL may remain
			// beside the tool.
			Assert.False(Directory.Exists(Path.Combine(rip, "Report")));
			Assert.False(File.Exists(Path.Combine(toolDir, "ICSharpCode.SharpZipLib.dll")));
		}

		[Fact]
		public void ReportFromTheRegistryFolderOrNoneOnCancel()
		{
			string rip = MakeRip();
			// The tool folder lies outside the rip folder, so the tool can locate it only through
			// the App Paths "Path" value in the Mono registry under root.
			string toolDir = Path.Combine(root, "tool");
			Write(Path.Combine(root, "registry", "LocalMachine", "software", "microsoft", "windows", "currentversion", "app paths", "sdp-rip.exe", "values.xml"),
				"<values><value name=\"Path\" type=\"string\">" + rip + "</value></values>");
			Process tool = Start(toolDir);
			Press("Cancel");
			Assert.True(tool.WaitForExit(60000));
			Assert.Empty(Directory.GetFiles(toolDir, "*.zip"));
			Assert.False(Directory.Exists(Path.Combine(rip, "Report")));
			tool = Start(toolDir);
			// The second run answers OK where the first answered Cancel.
			Press("OK");
			using(ZipArchive zip = ZipFile.OpenRead(Finish(tool, toolDir)))
			{
				Assert.Contains("1.0", Text(zip, "SW/version"));
			}
		}
	}
}
