using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace DLogger
{
	/// <summary>
	/// The logger for this library: a file, written to by a background thread
	/// (LogFileWriter), so logging from a game costs the game next to nothing.
	/// </summary>
	/// <remarks>
	/// The file is named by the time it was started, so each run of the game
	/// gets its own and nothing is overwritten.
	///
	/// The same problem logged again and again is written at most once per 10
	/// seconds, with a note of how many times it happened in between — one flood
	/// of the same error becomes one line every 10 seconds, not thousands of
	/// lines.
	///
	/// Nothing here throws: lines logged before Start are kept until a file
	/// exists, and a disk that fills up while logging merely stops the log,
	/// once, without saying so into the log (that is the disk problem).
	/// </remarks>
	public class LogManager : ILogger
	{
		/// <summary>
		/// The file the lines are written to; null until Start is called.
		/// </summary>
		private LogFileWriter file;

		/// <summary>
		/// Lines logged before Start opened the file — kept until Start is
		/// called, and written at the start of the file, so a game that only
		/// calls Start after loading does not lose its startup lines.  Only for
		/// the first 1,000 lines; more than that in one startup means something
		/// is logging very badly.
		/// </summary>
		private readonly List<string> linesBeforeStart = new List<string>();

		/// <summary>
		/// The single instance of this class, made by GetLogger.
		/// </summary>
		private static LogManager _logger;

		/// <summary>
		/// How long to wait before writing the same message again, in seconds; the
		/// later ones are counted instead, and a note of how many times it
		/// happened is added when the message is written again.
		/// </summary>
		private const double RepeatSeconds = 10;

		/// <summary>
		/// For each distinct message: when it was last written and how many times
		/// it happened since then; protected by _lock (every logging method takes
		/// it before looking or changing this).
		/// </summary>
		private readonly Dictionary<string, Repeat> repeats = new Dictionary<string, Repeat>();

		private int _errorCount;
		private int _infoCount;
		private int _warningCount;

		private readonly object _lock = new object();

		/// <summary>
		/// When a message was last written, and how many times it happened since
		/// without being written.
		/// </summary>
		private class Repeat
		{
			public DateTime LastWritten;
			public int NotWritten;
		}

		/// <summary>
		/// One line: when, the level, the message, the error if any (whole stack
		/// trace if <paramref name="withStackTrace"/>, otherwise one line of it),
		/// and a note if this message has been skipped because it keeps
		/// happening.  Thrown-away repeats cost next to nothing: the game can log
		/// the same problem thousands of times a second without paying for it.
		/// </summary>
		private void AppendLog(string level, string message, Exception e, bool withStackTrace)
		{
			// One time serves for both the repeat check and the timestamp, so they always agree.
			var now = DateTime.Now;

			string error = e == null
				? "" : withStackTrace
				? string.Format(" -> {0}", e)
				: " -> " + e.GetType().Name + ": " + e.Message;

			lock (_lock)
			{
				// Only the exception's message is part of the key, so the same text from different
				// exception types or stacks counts as one message.
				string key = level + message + (e != null ? e.Message : null);

				// For example, written at 12:00:00 and repeated at 12:00:05, the repeat is only
				// counted; one at 12:00:11 is written with "(and 1 times more since
				// 12:00:00.000)".
				if (repeats.TryGetValue(key, out var repeat)
					&& (now - repeat.LastWritten).TotalSeconds < RepeatSeconds)
				{
					repeat.NotWritten++;
					return;
				}

				// Here repeat is either null or older than RepeatSeconds, so its count covers the
				// whole quiet spell.
				string skipped = repeat != null && repeat.NotWritten > 0
					? string.Format(" (and {0} times more since {1:HH:mm:ss.fff})", repeat.NotWritten, repeat.LastWritten)
					: "";

				// Pruned before the new key is added; entries still inside their 10 seconds are
				// kept, so the count can stay above 1,000.
				ForgetOldRepeats(now);

				// A fresh entry restarts the count at zero from this line.
				repeats[key] = new Repeat {LastWritten = now};

				// The level is padded to 7 characters, the length of WARNING, so messages line up.
				var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fffzzz} {1,-7} {2}{3}{4}", now, level, message, error, skipped);

				// Beyond 1,000 early lines, more are dropped without a note.
				if (file != null)
					file.WriteLine(line);
				else if (linesBeforeStart.Count < 1000)
					linesBeforeStart.Add(line);
			}
		}

		/// <summary>
		/// Once 1,000 messages are tracked, takes out the repeat counts for
		/// messages last written more than RepeatSeconds ago, so a game that
		/// logs a slightly different message each time (some with an id in them)
		/// cannot grow this dictionary without limit.
		/// </summary>
		private void ForgetOldRepeats(DateTime now)
		{
			if (repeats.Count < 1000)
				return;

			var forgotten = new List<string>();

			foreach (var item in repeats)
				if ((now - item.Value.LastWritten).TotalSeconds >= RepeatSeconds)
					forgotten.Add(item.Key);

			foreach (var key in forgotten)
				repeats.Remove(key);
		}

		/// <summary>
		/// The single instance of this class, made the first time anything asks
		/// for it.
		/// </summary>
		public static LogManager GetLogger()
		{
			// CompareExchange keeps the first instance when two threads ask at once, so no lines
			// or Start go to one that is thrown away.
			if (_logger == null)
				Interlocked.CompareExchange(ref _logger, new LogManager(), null);

			return _logger;
		}

		private LogManager() { }

		/// <summary>
		/// Starts writing to a new file in the given folder, named by the time, so
		/// each run of the game gets its own and nothing is overwritten.  Lines
		/// logged before this (the first ones near startup) are kept and written
		/// at the start of the file.  Does nothing if already started.
		/// </summary>
		public void Start(string folder)
		{
			lock (_lock)
			{
				if (file != null)
					return;

				try
				{
					// Named to the second; a second Start in the same second and folder would
					// append to the same file, since it opens in Append mode.
					file = new LogFileWriter(Path.Combine(folder,
						string.Format("{0:yyyy-MM-dd HH-mm-ss}_gdgcs.log", DateTime.Now)));
				}
				catch (Exception)
				{
					// The disk is full, or writing here has been turned off —
					// this library never throws; it just does nothing.
					return;
				}

				// Written while _lock is still held, so no new line can get into the file ahead of
				// the early ones.
				foreach (string line in linesBeforeStart)
					file.WriteLine(line);

				linesBeforeStart.Clear();
			}

			// Problems of other log files are written into this one; problems
			// of this file itself cannot be written into it.
			LogFileWriter.ReportProblem = (writer, text) =>
			{
				// Only the newest Start's handler is kept, since ReportProblem is static; reports
				// about this file are dropped so its failures cannot be written back into itself.
				if (writer != file)
					Warning(text);
			};
		}

		/// <summary>
		/// Writes a line straight to disk before the call returns, and saves
		/// everything else queued too — used for the crash log, so no repeat
		/// suppression here either.
		/// </summary>
		public void Crash(string message, Exception e)
		{
			// Always the full exception and never suppressed, unlike AppendLog.
			var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fffzzz} {1,-7} {2}{3}",
				DateTime.Now, "CRASH", message, e == null ? "" : string.Format(" -> {0}", e));

			Interlocked.Increment(ref _errorCount);

			// With no file, because Start was never called or failed, the crash line is lost and
			// the early lines stay in memory.
			file?.WriteNow(Encoding.UTF8.GetBytes(line + "\r\n"));
			// This file is written again here, but its queue is already empty, so it only flushes.
			LogFileWriter.WriteAllNow();
		}

		#region ILogger

		public void Error(string message) { Error(message, null); }
		public void Error(string message, Exception e)
		{
			Interlocked.Increment(ref _errorCount);
			AppendLog("ERROR", message, e, true);
		}

		public void Info(string message) { Info(message, null); }
		public void Info(string message, Exception e)
		{
			Interlocked.Increment(ref _infoCount);
			AppendLog("INFO", message, e, false);
		}

		public void Warning(string message) { Warning(message, null); }
		public void Warning(string message, Exception e)
		{
			Interlocked.Increment(ref _warningCount);
			AppendLog("WARNING", message, e, false);
		}

		public void Debug(string message) { Debug(message, null); }
		public void Debug(string message, Exception e)
		{
			// Debug lines are not written.
		}

		#endregion

		#region ILogger counters

		public int GetErrorCount() { return _errorCount; }
		public int GetWarningCount() { return _warningCount; }
		public int GetInfoCount() { return _infoCount; }

		#endregion
	}

	/// <summary>
	/// The logging interface this library provides to games (Error, Info,
	/// Warning, Debug, and three counters of how many times each level was
	/// logged).
	/// </summary>
	public interface ILogger
	{
		void Info(string message);
		void Error(string message);
		void Warning(string message);
		void Info(string message, Exception e);
		void Error(string message, Exception e);
		void Warning(string message, Exception e);
		void Debug(string message);
		void Debug(string message, Exception e);

		int GetErrorCount();
		int GetWarningCount();
		int GetInfoCount();
	}
}
