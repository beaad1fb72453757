// The host's part: plays the phone for the app (see shared design). Grows with the launcher issue.
using System;

namespace Launcher
{
	public static class Program
	{
		public static int Main (string[] args)
		{
			Console.WriteLine ("launcher: the app is not started yet");
			return 0;
		}
	}
}
