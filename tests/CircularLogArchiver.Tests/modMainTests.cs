/*
 * Runs the built archiver through the dotnet host against a fresh temporary log folder, then
 * checks both its printed output and the files left behind. Each test gets its own folder, which
 * Dispose deletes recursively. MakeFile seeds files with chosen write times, Run starts the
 * program and captures standard output, and AssertArchived confirms that a log was moved into a
 * zip. Runs that do real work use the stubs folder as the working directory.
 */
using System;
using Xunit;

namespace CircularLogArchiver.Tests
{
	// Runs the built program as its users do, with a temporary log folder
	public class modMainTests : IDisposable
	{
		private static readonly string strTestBin = AppContext.BaseDirectory;
		/// <summary>
		/// Five levels up from the test output folder, such as
		/// tests/CircularLogArchiver.Tests/bin/&lt;config&gt;/&lt;framework&gt;, is the repository
		/// root.
		/// </summary>
		private static readonly string strRoot = System.IO.Path.GetFullPath(System.IO.Path.Combine(strTestBin, "..", "..", "..", "..", ".."));
		private static readonly string strStubs = System.IO.Path.Combine(strRoot, "stubs");
		/// <summary>
		/// Takes the test's own bin-relative path and applies it under src/Server, so the program
		/// is loaded from the matching configuration and framework output.
		/// </summary>
		private static readonly string strProgram = System.IO.Path.Combine(strRoot, "src", "Server", System.IO.Path.GetRelativePath(System.IO.Path.Combine(strRoot, "tests", "CircularLogArchiver.Tests"), strTestBin), "CircularLogArchiver.dll");
		/// <summary>
		/// xUnit creates one class instance per test, so every test gets a separate folder and
		/// tests never see each other's files.
		/// </summary>
		private readonly string strLogPath = System.IO.Directory.CreateTempSubdirectory("cla").FullName;

		public void Dispose()
		{
			System.IO.Directory.Delete(strLogPath, true);
		}

		private string MakeFile(string strName, DateTime tmpLastWrite)
		{
			string strFile = System.IO.Path.Combine(strLogPath, strName);
			System.IO.File.WriteAllText(strFile, strName);
			// Set after writing, because writing the file resets its timestamp; the tests age
			// files only through this value.
			System.IO.File.SetLastWriteTime(strFile, tmpLastWrite);
			return strFile;
		}

		private void AssertArchived(string strLog, string strArchive)
		{
			// A log counts as archived only when the original is gone and the zip holds an entry
			// under its bare name.
			Assert.False(System.IO.File.Exists(System.IO.Path.Combine(strLogPath, strLog)));
			using (System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(System.IO.Path.Combine(strLogPath, strArchive)))
			{
				Assert.NotNull(zip.GetEntry(strLog));
			}
		}

		private static string Run(string strWorkingDirectory, params string[] strArgs)
		{
			System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("dotnet");
			psi.WorkingDirectory = strWorkingDirectory;
			psi.RedirectStandardOutput = true;
			psi.ArgumentList.Add(strProgram);
			foreach (string strArg in strArgs)
			{
				psi.ArgumentList.Add(strArg);
			}
			using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
			{
				// Reading to the end before WaitForExit keeps a full output pipe from stalling the
				// child process.
				string strOutput = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return strOutput;
			}
		}

		[Fact]
		public void ReportsSettingsAndUsage()
		{
			// Without GO the settings and usage are printed; the invalid /AI:X is reported as
			// Months and the non-numeric /AOT:abc as 0.
			string strOutput = Run(strLogPath, "/LP:" + strLogPath, "/LE:*.txt", "/AI:X", "/AOT:abc", "/DAOT:7", "/DOT:9");

			Assert.Contains("GO=False\n", strOutput);
			Assert.Contains("Log Path=" + strLogPath + "\n", strOutput);
			Assert.Contains("Log Extention=*.txt\n", strOutput);
			Assert.Contains("Archive Interval=Months\n", strOutput);
			Assert.Contains("Archive Older Than=0\n", strOutput);
			Assert.Contains("Don't Archive Older Than=7\n", strOutput);
			Assert.Contains("Delete Older Than=9\n", strOutput);
			Assert.Contains("Usage   : CircularLogArchiver.exe GO", strOutput);
			Assert.Contains("7z.exe and 7z.dll must be in %System32%", strOutput);
		}

		[Fact]
		public void DeletesExpiredLogsAndArchives()
		{
			// Five months is older than the 3 set by /DOT, so old .log and .zip files are deleted,
			// while notes.txt survives because it is not a log.
			DateTime tmpOld = DateTime.Now.AddMonths(-5);
			string strOldLog = MakeFile("old.log", tmpOld);
			string strOldZip = MakeFile("CLA (2020-01).zip", tmpOld);
			string strNotes = MakeFile("notes.txt", tmpOld);
			string strFreshLog = MakeFile("fresh.log", DateTime.Now);

			string strOutput = Run(strStubs, "GO", "/LP:" + strLogPath, "/AOT:1", "/DAOT:3", "/DOT:3");

			Assert.False(System.IO.File.Exists(strOldLog));
			Assert.False(System.IO.File.Exists(strOldZip));
			Assert.Contains("Deleting\told.log\n", strOutput);
			Assert.Contains("Deleting\tCLA (2020-01).zip\n", strOutput);
			Assert.True(System.IO.File.Exists(strNotes));
			Assert.True(System.IO.File.Exists(strFreshLog));
			Assert.Contains("Ignoring\tfresh.log\n", strOutput);
		}

		[Fact]
		public void ChecksGoAndLogPathBeforeWork()
		{
			string strNoGo = Run(strStubs, "/LP:" + strLogPath);
			// Each run breaks exactly one precondition, so each message can be attributed to its
			// cause.
			string strNoPath = Run(strStubs, "GO", "/LP:" + System.IO.Path.Combine(strLogPath, "missing"));

			Assert.Contains("Usage   :", strNoGo);
			Assert.Contains("GO must be specified", strNoGo);
			Assert.Contains("Usage   :", strNoPath);
			Assert.Contains("Log Path does not exist", strNoPath);
		}

		[Fact]
		public void ArchivesLogsByMonthAndDay()
		{
			DateTime tmpA = DateTime.Now.AddMonths(-2);
			DateTime tmpB = DateTime.Now.AddMonths(-1);
			MakeFile("a.log", tmpA);
			MakeFile("b.log", tmpB);
			string strText = MakeFile("c.txt", tmpA);

			Run(strStubs, "GO", "/LP:" + strLogPath, "/AI:M", "/AOT:1", "/DAOT:3");

			// With monthly intervals each log goes into the zip named after its own write month,
			// so a.log and b.log land in different archives.
			AssertArchived("a.log", "CLA (" + tmpA.ToString("yyyy-MM") + ").zip");
			AssertArchived("b.log", "CLA (" + tmpB.ToString("yyyy-MM") + ").zip");
			Assert.True(System.IO.File.Exists(strText));

			// DateDiff counts whole 24-hour days: this log is 2 days old
			DateTime tmpD = DateTime.Now.AddDays(-2);
			MakeFile("d.log", tmpD);

			// With /AI:D the 2-day-old log falls between /AOT:1 and /DAOT:5 and is archived into a
			// zip named by its day.
			Run(strStubs, "GO", "/LP:" + strLogPath, "/AI:D", "/AOT:1", "/DAOT:5");

			AssertArchived("d.log", "CLA (" + tmpD.ToString("yyyy-MM-dd") + ").zip");
		}
	}
}
