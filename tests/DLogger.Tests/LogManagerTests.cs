using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace DLogger.Tests
{
	/// <summary>
	/// The one LogManager of the test process, started once the way a game
	/// starts it: lines logged while loading, a Start that fails, then a Start
	/// in a folder that does not exist yet.
	/// </summary>
	public class StartedLog
	{
		public readonly LogManager Log = LogManager.GetLogger();
		public readonly string Folder = LogFileWriterTests.NewFolder();
		public readonly string BadFolder;

		public StartedLog()
		{
			// A folder inside a file cannot be created.
			string blocker = LogFileWriterTests.NewFolder();
			Directory.CreateDirectory(Path.GetDirectoryName(blocker));
			File.WriteAllText(blocker, "");
			BadFolder = Path.Combine(blocker, "logs");

			Log.Info("before the failed start");
			Log.Start(BadFolder);

			// With the line above, 1,001 early lines: the last is not kept.
			for (int i = 1; i <= 1000; i++)
				Log.Info("early " + i);

			Log.Start(Folder);
		}

		/// <summary>
		/// The log file's lines so far (CRLF ends a line; an exception's stack
		/// trace stays in its line), without waiting for or flushing anything.
		/// </summary>
		public string[] ReadLines()
		{
			return ReadShared(Directory.GetFiles(Folder).Single()).Split(new[] {"\r\n"}, StringSplitOptions.None);
		}

		/// <summary>A file's text, read while a writer still has it open.</summary>
		public static string ReadShared(string path)
		{
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (var reader = new StreamReader(stream))
				return reader.ReadToEnd();
		}

		/// <summary>The log file's lines, once everything queued is written.</summary>
		public string[] WrittenLines()
		{
			LogFileWriter.WriteAllNow();
			return ReadLines();
		}
	}

	/// <summary>
	/// LogManager's jobs, through the one started instance: the file and its
	/// lines, early lines, a failed Start, repeats, counters, the crash log and
	/// other files' problems.
	/// </summary>
	public class LogManagerTests : IClassFixture<StartedLog>
	{
		private const string Time = @"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}[+-]\d\d:\d\d";

		private readonly StartedLog started;
		private readonly LogManager log;

		public LogManagerTests(StartedLog started)
		{
			this.started = started;
			log = started.Log;
		}

		/// <summary>An exception that was thrown, so it has a stack trace.</summary>
		private static Exception Thrown(string message)
		{
			try
			{
				throw new InvalidOperationException(message);
			}
			catch (Exception e)
			{
				return e;
			}
		}

		[Fact]
		public void WritesLevelsToAFileNamedByTheTime()
		{
			Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d-\d\d-\d\d_gdgcs\.log$", Path.GetFileName(Directory.GetFiles(started.Folder).Single()));

			log.Info("info line", Thrown("info problem"));
			log.Warning("warning line", Thrown("warning problem"));
			log.Error("error line");
			log.Error("error with exception", Thrown("error problem"));
			var lines = started.WrittenLines();

			Assert.Contains(lines, l => Regex.IsMatch(l, "^" + Time + " INFO    info line -> InvalidOperationException: info problem$"));
			Assert.Contains(lines, l => Regex.IsMatch(l, "^" + Time + " WARNING warning line -> InvalidOperationException: warning problem$"));
			Assert.Contains(lines, l => Regex.IsMatch(l, "^" + Time + " ERROR   error line$"));
			// The whole exception: its stack trace follows in the same record, after a newline.
			Assert.Contains(lines, l => Regex.IsMatch(l, "^" + Time + " ERROR   error with exception -> System.InvalidOperationException: error problem\n   at .*Thrown"));
		}

		[Fact]
		public void KeepsTheFirstThousandEarlyLinesAtTheStartOfTheFile()
		{
			var lines = started.WrittenLines();

			Assert.EndsWith(" INFO    before the failed start", lines[0]);
			for (int i = 1; i < 1000; i++)
				Assert.EndsWith(" INFO    early " + i, lines[i]);
			Assert.DoesNotContain(lines, l => l.EndsWith(" early 1000"));
		}

		[Fact]
		public void AFailedStartThrowsNothingAndKeepsTheLines()
		{
			// The fixture's Start in BadFolder threw nothing and left the line before it kept.
			Assert.False(Directory.Exists(started.BadFolder));
			Assert.Single(started.WrittenLines(), l => l.EndsWith(" before the failed start"));
		}

		[Fact]
		public void WritesARepeatOnceAndCountsItAfterTenSeconds()
		{
			log.Warning("repeated", Thrown("same"));
			log.Warning("repeated", Thrown("same"));
			log.Warning("repeated", Thrown("same"));
			// Another exception message or another level is another message.
			log.Warning("repeated", Thrown("other"));
			log.Error("repeated");

			var lines = started.WrittenLines();
			string first = lines.Single(l => l.EndsWith(" WARNING repeated -> InvalidOperationException: same"));
			Assert.Single(lines, l => l.EndsWith(" WARNING repeated -> InvalidOperationException: other"));
			Assert.Single(lines, l => l.EndsWith(" ERROR   repeated"));

			Thread.Sleep(TimeSpan.FromSeconds(10));
			log.Warning("repeated", Thrown("same"));

			string since = first.Substring(11, 12);
			Assert.EndsWith(" WARNING repeated -> InvalidOperationException: same (and 2 times more since " + since + ")", started.WrittenLines().Last(l => l.Length > 0));
		}

		[Fact]
		public void CountsEveryCallButDebug()
		{
			int errors = log.GetErrorCount(), warnings = log.GetWarningCount(), infos = log.GetInfoCount();

			log.Info("counted");
			log.Info("counted");
			log.Warning("counted");
			log.Error("counted");
			log.Crash("counted crash", null);
			log.Debug("not counted");
			log.Debug("not counted", Thrown("debug"));

			Assert.Equal(errors + 2, log.GetErrorCount());
			Assert.Equal(warnings + 1, log.GetWarningCount());
			Assert.Equal(infos + 2, log.GetInfoCount());
			Assert.DoesNotContain(started.WrittenLines(), l => l.Contains("not counted"));
		}

		[Fact]
		public void CrashWritesEverythingBeforeItReturns()
		{
			string otherPath = Path.Combine(started.Folder + "-other", "other.log");
			var other = new LogFileWriter(otherPath);

			// The other writer's thread is held in ReportProblem after a pass that reports a drop,
			// so only the crash can write what is queued after that.
			var logManagerHandler = LogFileWriter.ReportProblem;
			var held = new ManualResetEventSlim();
			var release = new ManualResetEventSlim();
			LogFileWriter.ReportProblem = (writer, text) =>
			{
				held.Set();
				release.Wait();
			};
			other.Write(new byte[52428801]);
			other.WriteLine("first");
			held.Wait();
			other.WriteLine("queued in the other file");
			log.Info("before the crash");

			log.Crash("crashed", Thrown("crash problem"));

			var lines = started.ReadLines();
			string otherText = StartedLog.ReadShared(otherPath);
			release.Set();
			LogFileWriter.ReportProblem = logManagerHandler;
			other.Close();

			int crash = Array.FindIndex(lines, l => Regex.IsMatch(l, "^" + Time + " CRASH   crashed -> System.InvalidOperationException: crash problem\n   at .*Thrown"));
			Assert.True(crash > Array.FindIndex(lines, l => l.EndsWith(" before the crash")));
			Assert.Equal("first\r\nqueued in the other file\r\n", otherText);
		}

		[Fact]
		public void LogsProblemsOfOtherFilesAsWarnings()
		{
			var full = new LogFileWriter("/dev/full");
			full.Write(new byte[5000]);
			full.Close();

			var lines = started.WrittenLines();
			Assert.Single(lines, l => Regex.IsMatch(l, "^" + Time + " WARNING /dev/full: writing failed: "));
			Assert.Single(lines, l => Regex.IsMatch(l, "^" + Time + " WARNING /dev/full: 1 record\\(s\\) not written "));
		}
	}
}
