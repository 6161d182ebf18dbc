using System;
using System.IO;

namespace DLogger.Example
{
	/// <summary>
	/// What a game does with the logger: logs while loading, starts the file,
	/// logs at each level, saves a crash, and closes the file at exit.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			var log = LogManager.GetLogger();

			// Before Start: kept, and written first once the file exists.
			log.Info("Loading");

			string folder = args[0];
			log.Start(folder);

			log.Info("Started");
			log.Info("Level loaded", new InvalidOperationException("no music"));
			log.Warning("Low frame rate");
			log.Warning("Sound off", new InvalidOperationException("no device"));
			log.Error("Save failed");
			log.Error("Save failed", new IOException("disk full"));

			// The same warning again and again is written once.
			for (int i = 0; i < 5; i++)
				log.Warning("Texture missing");

			try
			{
				throw new NullReferenceException("player is null");
			}
			catch (Exception e)
			{
				log.Crash("Game crashed", e);
			}

			LogFileWriter.CloseAll();
			Console.WriteLine("Logged to " + Path.GetFullPath(folder));
		}
	}
}
