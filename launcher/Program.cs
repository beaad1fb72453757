// The host's part: plays the phone for the app. Starts the backend stand-in, starts the app, then reads
// commands from standard input and prints the screen after each (see Phone.Help).
using System;

namespace Launcher
{
	public static class Program
	{
		public static int Main (string[] args)
		{
			string dataDir = args.Length > 1 && args [0] == "--data" ? args [1] : null;
			using (var phone = new Phone (dataDir)) {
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
