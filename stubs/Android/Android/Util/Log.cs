// Stands in for Mono.Android: Android.Util.Log, written to the host's standard error as logcat lines.
using System;

namespace Android.Util
{
	public enum LogPriority
	{
		Verbose = 2,
		Debug = 3,
		Info = 4,
		Warn = 5,
		Error = 6,
		Assert = 7,
	}

	public static partial class Log
	{
		/// <summary>
		/// Returns the character count of the printed line; Android returns the number of bytes
		/// written to the log.
		/// </summary>
		public static int Println (LogPriority priority, string tag, string msg)
		{
			string line = priority.ToString ().Substring (0, 1) + "/" + tag + ": " + msg;
			Console.Error.WriteLine (line);
			return line.Length;
		}

		public static int Debug (string tag, string msg)
		{
			return Println (LogPriority.Debug, tag, msg);
		}

		public static int Info (string tag, string msg)
		{
			return Println (LogPriority.Info, tag, msg);
		}

		public static int Warn (string tag, string msg)
		{
			return Println (LogPriority.Warn, tag, msg);
		}

		public static int Error (string tag, string msg)
		{
			return Println (LogPriority.Error, tag, msg);
		}

		public static void Error (string tag, string format, params object[] args)
		{
			Println (LogPriority.Error, tag, string.Format (format, args));
		}
	}
}
