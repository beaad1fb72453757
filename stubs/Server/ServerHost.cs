// Stands in for the app's backend host: starts the stand-in server on loopback, in-process or standalone.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace Server
{
	public static class ServerHost
	{
		static readonly ConditionalWeakTable<WebApplication, Backend> backends = new ConditionalWeakTable<WebApplication, Backend> ();

		static int busy;

		// Requests being answered now, and when the last one ended: how a host tells the app still waits on the network.
		public static int Busy { get { return busy; } }
		public static DateTime LastRequestEnd { get; private set; }

		// Whether the phone reaches the network now (set by the host); a request from an offline phone never arrives.
		public static Func<bool> Reachable { get; set; }

		// Base URL (with a trailing slash) of the server started last.
		public static string BaseUrl { get; private set; }

		public static WebApplication Start (int port = 0, string dataDir = null)
		{
			var app = Build (new string[0], dataDir, "http://127.0.0.1:" + port);
			app.StartAsync ().GetAwaiter ().GetResult ();
			var backend = BackendOf (app);
			backend.BaseUrl = app.Urls.First ().TrimEnd ('/') + "/";
			BaseUrl = backend.BaseUrl;
			return app;
		}

		public static string BaseUrlOf (WebApplication app)
		{
			return BackendOf (app).BaseUrl;
		}

		public static Backend BackendOf (WebApplication app)
		{
			Backend backend;
			return backends.TryGetValue (app, out backend) ? backend : null;
		}

		internal static WebApplication Build (string[] args, string dataDir, string url)
		{
			var builder = WebApplication.CreateBuilder (new WebApplicationOptions {
				Args = args,
				ApplicationName = typeof (ServerHost).Assembly.GetName ().Name,
				ContentRootPath = AppContext.BaseDirectory
			});
			builder.Logging.ClearProviders ();
			if (url != null)
				builder.WebHost.UseUrls (url);
			var app = builder.Build ();
			var backend = new Backend (dataDir ?? DefaultDataDir ());
			backends.Add (app, backend);
			app.Use (async (context, next) => {
				System.Threading.Interlocked.Increment (ref busy);
				try {
					if (Reachable != null && !Reachable ()) {
						context.Abort ();
						return;
					}
					await next ();
				} finally {
					LastRequestEnd = DateTime.UtcNow;
					System.Threading.Interlocked.Decrement (ref busy);
				}
			});
			app.Run (backend.Handle);
			return app;
		}

		static string DefaultDataDir ()
		{
			string dir = Path.Combine (AppContext.BaseDirectory, "data");
			if (Directory.Exists (dir))
				return dir;
			return Path.Combine (Path.GetDirectoryName (typeof (ServerHost).Assembly.Location), "data");
		}
	}
}
