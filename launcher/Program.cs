// The host's part: plays the phone for the app. Starts the backend stand-in, starts the app, then reads
// commands from standard input and prints the screen after each (see Phone.Help).
using System;

namespace Launcher
{
	public static class Program
	{
		public static int Main (string[] args)
		{
			// --data <folder> reuses an app data folder, --locale xx-XX sets the phone's language, --server-login runs the
			// app's server-login-at-launch variant.
			int data = Array.IndexOf (args, "--data"), locale = Array.IndexOf (args, "--locale");
			string dataDir = data >= 0 && data + 1 < args.Length ? args [data + 1] : null;
			using (var phone = new Phone (dataDir, locale >= 0 && locale + 1 < args.Length ? args [locale + 1] : "en-GB", Array.IndexOf (args, "--server-login") >= 0)) {
				Console.WriteLine ("backend stand-in at " + phone.BaseUrl + ", app data in " + phone.DataDir);
				Console.WriteLine (phone.Screen ());
				string line;
				while ((line = Console.ReadLine ()) != null) {
					line = line.Trim ();
					if (line.Length == 0 || line.StartsWith ("#"))
						continue;
					if (line == "quit")
						break;
					Console.WriteLine ("> " + line);
					Console.WriteLine (phone.Run (line));
				}
			}
			return 0;
		}
	}
}
