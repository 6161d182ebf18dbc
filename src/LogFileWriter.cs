using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace DLogger
{
	/// <summary>
	/// Writes records to one file, from a background thread, without ever making
	/// its caller wait for the disk.
	///
	/// The caller just queues the record; the thread below writes it to the file
	/// soon afterwards.  So logging a lot never slows this library down, and one
	/// slow or blocked disk can no longer freeze the whole game.
	/// </summary>
	/// <remarks>
	/// The queue is held to at most 50 MB.  If the thread cannot write that fast
	/// — the disk is full, saving has stopped, the network file is gone, or
	/// something is logging far too much — we drop new records instead of
	/// filling up memory until the game is killed for using too much of it, and
	/// we report the loss after each pass of the writer.  The log always keeps
	/// the oldest records, so the start of a long problem is still there.
	/// </remarks>
	public class LogFileWriter
	{
		/// <summary>
		/// The most records allowed to be waiting to be written.  52,428,800 bytes
		/// is 50 megabytes; if that fills you already have a bigger problem, and
		/// the lost records are counted and reported.
		/// </summary>
		private const long QueueLimitBytes = 52428800;

		/// <summary>
		/// Called whenever this file runs into trouble — failing to write, or
		/// losing records.  The writer cannot report that into its own file
		/// (that is what is wrong), so LogManager gives it this to log the
		/// problem into a different file.  Everything in the library fails
		/// silently otherwise — that is the point of the library — so without
		/// this a full disk or a lost network drive would go entirely unnoticed.
		/// It is called from the writer thread, so must be quick and must not
		/// throw; exceptions thrown from here are ignored.
		/// </summary>
		public static Action<LogFileWriter, string> ReportProblem;

		/// <summary>
		/// Every file writer not closed yet, so everything still waiting to be
		/// written can be written when the process is shutting down.
		/// </summary>
		private static readonly List<LogFileWriter> openFiles = new List<LogFileWriter>();

		/// <summary>
		/// The file the records are appended to; only the writer thread touches
		/// it after this constructor has run.
		/// </summary>
		private readonly FileStream file;

		/// <summary>
		/// The records waiting to be written, in the order they were queued.
		/// </summary>
		private readonly ConcurrentQueue<byte[]> queue = new ConcurrentQueue<byte[]>();

		/// <summary>
		/// Rung every time a record is queued, so the writer never sleeps while
		/// there is something to write.
		/// </summary>
		private readonly AutoResetEvent queued = new AutoResetEvent(false);

		/// <summary>
		/// The background thread that writes the records.
		/// </summary>
		private readonly Thread writer;

		/// <summary>
		/// How many bytes of records are waiting in the queue; Interlocked, so
		/// the writer and the code queuing records do not need a lock.
		/// </summary>
		private long queuedBytes;

		/// <summary>
		/// How many records were thrown away because the queue or the disk were
		/// full; reported and reset by the writer after each pass over the queue.
		/// </summary>
		private long droppedRecords;

		/// <summary>
		/// Why writing is failing right now, or null if it is not; only read or
		/// written with the file lock held, so no other lock is needed.
		/// </summary>
		private string writeFailure;

		/// <summary>
		/// Set once Close has been called: the writer is finishing what is
		/// still queued and then letting the file go.
		/// </summary>
		private volatile bool closing;

		/// <summary>
		/// The lock the whole file is guarded by.  The writer thread holds it
		/// while it writes; WriteNow takes it with a timeout while a crash is
		/// being saved, so a write that is still in progress never stops the
		/// crash log from being written.
		/// </summary>
		private readonly object fileLock = new object();

		/// <summary>The path the log is written to.</summary>
		public string FilePath { get; }

		/// <summary>
		/// Sets the file up and starts the writer thread.  The file is opened
		/// first, so a file that cannot be written to is found out here, by the
		/// caller, rather than on the background thread afterwards; the
		/// directory is created first if it is missing (opening the file does
		/// not create the directory).
		/// </summary>
		public LogFileWriter(string filePath)
		{
			FilePath = filePath;
			// Creates the folder before opening, since FileStream does not create missing folders;
			// an existing folder is left as it is, and a bare file name (no folder) opens in the
			// current one.
			string folder = Path.GetDirectoryName(filePath);
			if (!string.IsNullOrEmpty(folder))
				Directory.CreateDirectory(folder);

			// Append creates the file if it is missing and starts at its end; FileShare.Read lets
			// other programs read the log while it is open, but not write to it.
			file = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read, 4096);

			// A background thread never keeps the process alive at exit, which is why CloseAll and
			// WriteAllNow exist to write out what is still queued.
			writer = new Thread(WriterLoop)
				 {IsBackground = true, Name = "Log writer " + Path.GetFileName(filePath)};
			writer.Start();

			// Registered only after the file opened and the thread started, so a constructor that
			// throws leaves nothing in the list.
			lock (openFiles)
				openFiles.Add(this);
		}

		/// <summary>
		/// Queues one record to be written to the file; it reaches the file on
		/// the background thread, some time after this returns.  Does nothing if
		/// there is no data or the file is closing.
		/// </summary>
		public void Write(byte[] record)
		{
			// Records arriving after Close are ignored without being counted as dropped.
			if (closing || record == null || record.Length == 0)
				return;

			// Interlocked.Read, because the writer thread changes this number
			// too — reading it plainly would be a race.
			if (Interlocked.Read(ref queuedBytes) + record.Length > QueueLimitBytes)
			{
				// For example, with 52,428,700 bytes queued, a 200-byte record would pass
				// 52,428,800 and is counted here instead; a later 50-byte record still fits.
				Interlocked.Increment(ref droppedRecords);
				return;
			}

			// The bytes are added before the record is queued, so the writer never subtracts a
			// record's size before it has been added.
			Interlocked.Add(ref queuedBytes, record.Length);

			queue.Enqueue(record);
			// An AutoResetEvent remembers one Set, so a record queued while the writer is busy
			// still wakes its next WaitOne; several Sets fold into one wake, which is enough
			// because the writer drains the whole queue.
			queued.Set();
		}

		/// <summary>
		/// Queues one line of text to be written (UTF-8, plus CRLF) to the file;
		/// nothing is added between the lines.
		/// </summary>
		public void WriteLine(string line)
		{
			// Every line gets its own CRLF, so the caller passes the text without one.
			Write(Encoding.UTF8.GetBytes(line + "\r\n"));
		}

		/// <summary>
		/// Writes a record straight to the file and flushes it, making the caller
		/// wait — but waiting for the background thread could be waiting for the
		/// very thing being logged (a write that has blocked on the disk), so
		/// waits at most a second for the file before giving up rather than
		/// taking the process with it.  Also writes everything queued before it,
		/// in the order it was queued, since the writer thread may be idle.  Used
		/// for the crash log.
		/// </summary>
		public void WriteNow(byte[] record)
		{
			// If the lock is not free within 1000 ms, this record is not written and is not
			// counted anywhere.
			if (!Monitor.TryEnter(fileLock, 1000))
				return;

			try
			{
				// The queue goes first, so the crash line lands after everything logged before it.
				WriteQueueToFile();
				if (record != null)
					WriteToFile(record);
				// Flush pushes the 4096-byte FileStream buffer on to the operating system before
				// returning.
				file.Flush();
			}
			catch
			{
				// The log must never take the application with it.
			}
			finally
			{
				Monitor.Exit(fileLock);
			}
		}

		/// <summary>
		/// Asks the background thread to write everything still queued and stop;
		/// waits for it for up to three seconds (a write that has blocked on a
		/// disk never finishes, and this must not wait forever for it).  The
		/// writer closes the file when it stops, so the later records are not
		/// lost.  Called when the process is shutting down normally.
		/// </summary>
		public void Close()
		{
			// Set before waking the writer, so it sees the flag when it checks after draining.
			closing = true;
			queued.Set();
			// Join returns after 3000 ms whether or not the thread has finished; the writer still
			// closes the file itself if it finishes later.
			writer.Join(3000);

			// Removed from the list even if the writer is still running.
			lock (openFiles)
				openFiles.Remove(this);
		}

		/// <summary>
		/// Closes every log file this process has, writing everything still
		/// queued, in the order it was queued.  Called when the process shuts
		/// down normally, so nothing logged just before it exited is left behind.
		/// </summary>
		public static void CloseAll()
		{
			LogFileWriter[] all;

			// A copy is taken under the lock, so Close, which takes the same lock, runs while it
			// is not held.
			lock (openFiles)
				all = openFiles.ToArray();

			foreach (var f in all)
				f.Close();
		}

		/// <summary>
		/// Writes everything still queued, to every log file this process has,
		/// from the calling thread itself.  Called when saving a crash log: the
		/// background threads are stopped by then and may not get back to their
		/// queues at all.
		/// </summary>
		public static void WriteAllNow()
		{
			LogFileWriter[] all;

			lock (openFiles)
				all = openFiles.ToArray();

			foreach (var f in all)
				f.WriteNow(null);
		}

		/// <summary>
		/// The background thread: write whatever is queued, flush, report any
		/// dropped records, and wait to be told there is more.
		/// </summary>
		private void WriterLoop()
		{
			while (true)
			{
				// Only writing and flushing are done under the lock; dropped records are reported
				// outside it, so a slow listener does not hold up WriteNow.
				lock (fileLock)
				{
					WriteQueueToFile();

					try
					{
						file.Flush();

						// Recovery is reported once, on the first flush that succeeds after a failure;
						// a write into the 4,096-byte buffer succeeds even while the disk fails.
						if (writeFailure != null)
						{
							Report(FilePath + ": writing works again (failed before: " + writeFailure + ")");
							writeFailure = null;
						}
					}
					catch (Exception ex)
					{
						NoteFailure(ex);
					}
				}

				ReportDroppedRecords();

				// Checked after draining; a record queued in between leaves the queue non-empty,
				// so the loop goes round once more.
				if (closing && queue.IsEmpty)
					break;

				// No timeout: the thread sleeps until Write or Close sets the event.
				queued.WaitOne();
			}

			// Disposed under the lock, so a WriteNow cannot be writing while the file closes.
			lock (fileLock)
			{
				try
				{
					file.Dispose();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Writes everything currently in the queue to the file, oldest first,
		/// including records queued while this runs; called with the file lock
		/// held.
		/// </summary>
		private void WriteQueueToFile()
		{
			while (queue.TryDequeue(out var record))
			{
				// Subtracted before writing, so a record whose write fails still frees its share
				// of the limit.
				Interlocked.Add(ref queuedBytes, -record.Length);

				WriteToFile(record);
			}
		}

		/// <summary>
		/// Writes one record to the file, keeping track of whether writing works;
		/// called with the file lock held.
		/// </summary>
		private void WriteToFile(byte[] record)
		{
			try
			{
				file.Write(record, 0, record.Length);
			}
			catch (Exception ex)
			{
				// A record that failed to write counts as dropped and is not tried again.
				Interlocked.Increment(ref droppedRecords);
				NoteFailure(ex);
			}
		}

		/// <summary>
		/// Remembers that writing has started failing (reported once, not once
		/// per record); called with the file lock held.
		/// </summary>
		private void NoteFailure(Exception ex)
		{
			// Only the first failure is reported until a write succeeds again.
			if (writeFailure != null)
				return;

			writeFailure = ex.Message;
			Report(FilePath + ": writing failed: " + ex.Message);
		}

		/// <summary>
		/// Reports how many records were thrown away, if any, and starts the
		/// count again; only from the writer thread.
		/// </summary>
		private void ReportDroppedRecords()
		{
			// Exchange reads and zeroes in one step, so records dropped by Write meanwhile are
			// reported on the next pass rather than lost.
			long dropped = Interlocked.Exchange(ref droppedRecords, 0);
			if (dropped > 0)
				Report(string.Format("{0}: {1} record(s) not written (queue full or write failed)", FilePath, dropped));
		}

		/// <summary>
		/// Tells whoever is listening about a problem; the listener writes into
		/// another file, which can itself turn out to be broken, so this
		/// ignores what is thrown in return.
		/// </summary>
		private void Report(string text)
		{
			try
			{
				// The delegate is read once, so a Start replacing it meanwhile cannot cause a null
				// call.
				ReportProblem?.Invoke(this, text);
			}
			catch
			{
				// There is nowhere left to say a thing.
			}
		}
	}
}
