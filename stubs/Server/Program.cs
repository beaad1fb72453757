// Stands in for the app's backend: runs the stand-in server standalone (dotnet run -- --urls http://127.0.0.1:5080 [--data dir]).
using System;
using System.Linq;

namespace Server
{
	public static class Program
	{
		public static void Main (string[] args)
		{
			int data = Array.IndexOf (args, "--data");
			string dataDir = data >= 0 && data + 1 < args.Length ? args [data + 1] : null;
			bool hasUrls = args.Any (a => a.StartsWith ("--urls"));
			var app = ServerHost.Build (args, dataDir, hasUrls ? null : "http://127.0.0.1:5080");
			app.Lifetime.ApplicationStarted.Register (() => {
				var backend = ServerHost.BackendOf (app);
				backend.BaseUrl = app.Urls.First ().TrimEnd ('/') + "/";
				Console.WriteLine ("Server listening on " + backend.BaseUrl);
			});
			app.Run ();
		}
	}
}
