using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using Xunit;

// LogManager is one per process and ReportProblem is static, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DLogger.Tests
{
	/// <summary>
	/// LogFileWriter on its own: the order of records, closing, the queue
	/// limit and failing writes.
	/// </summary>
	public class LogFileWriterTests
	{
		/// <summary>A new folder for one test's files, not created yet.</summary>
		public static string NewFolder()
		{
			return Path.Combine(Path.GetTempPath(), "dlogger-tests", Guid.NewGuid().ToString("N"));
		}

		/// <summary>Everything ReportProblem is told from now on.</summary>
		private static ConcurrentQueue<string> ListenToProblems()
		{
			var problems = new ConcurrentQueue<string>();
			LogFileWriter.ReportProblem = (writer, text) => problems.Enqueue(text);
			return problems;
		}

		[Fact]
		public void WritesRecordsInOrderAndEverythingQueuedOnClose()
		{
			string path = Path.Combine(NewFolder(), "writer.log");
			var writer = new LogFileWriter(path);

			writer.Write(Encoding.UTF8.GetBytes("a"));
			writer.Write(null);
			writer.Write(new byte[0]);
			writer.WriteLine("b");
			writer.WriteLine("c");
			writer.Close();
			writer.WriteLine("after close");

			Assert.Equal("ab\r\nc\r\n", File.ReadAllText(path));

			// CloseAll, like Close, returns only once all that was queued is in the file.
			string other = Path.Combine(NewFolder(), "other.log");
			writer = new LogFileWriter(other);
			for (int i = 0; i < 10000; i++)
				writer.WriteLine("line " + i);
			LogFileWriter.CloseAll();

			var lines = File.ReadAllLines(other);
			Assert.Equal(10000, lines.Length);
			Assert.Equal("line 9999", lines[9999]);
		}

		[Fact]
		public void DropsRecordsPastTheQueueLimitAndReportsThem()
		{
			var problems = ListenToProblems();
			string path = Path.Combine(NewFolder(), "limit.log");
			var writer = new LogFileWriter(path);

			// Bigger than the limit even with nothing queued: dropped, whatever the writer's speed.
			writer.Write(new byte[52428801]);
			// Exactly the limit still fits; a pass after the drop reports it.
			writer.Write(new byte[52428800]);
			writer.Close();

			Assert.Equal(52428800, new FileInfo(path).Length);
			Assert.Equal(new[] {path + ": 1 record(s) not written (queue full or write failed)"}, problems);
		}

		[Fact]
		public void ReportsAFailingFileOnceAndCountsTheRecordsNotWritten()
		{
			var problems = ListenToProblems();
			var writer = new LogFileWriter("/dev/full");

			// Small records fail on the flush; one bigger than the 4,096-byte buffer fails at once.
			writer.WriteLine("small");
			writer.WriteLine("small again");
			writer.Write(new byte[5000]);
			writer.Close();

			Assert.Single(problems, p => p.StartsWith("/dev/full: writing failed: "));
			Assert.Contains("/dev/full: 1 record(s) not written (queue full or write failed)", problems);
		}
	}
}
