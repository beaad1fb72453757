// The phone around the app: the backend stand-in on a loopback port, the app in the Android stand-in,
// and the commands a person (or a script, or a test) uses on its screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using StandIn;

namespace Launcher
{
	public sealed class Phone : IDisposable
	{
		public const string Help = "commands: tap <id|text>, type <id> <text>, back, menu [item], dialog <button>, start <Activity> [key=value...], link <uri>, "
			+ "location <lat> <lon>, scan <text>, card <number> <mm/yy>, push <url> <message>, beacon <uuid> <major> <minor> | beacon none, "
			+ "notification [title], offline, online, wait <ms>, screen, quit";

		readonly Microsoft.AspNetCore.Builder.WebApplication server;
		int toastsSeen, notificationsSeen;

		public string BaseUrl { get; private set; }
		public string DataDir { get; private set; }
		// The backend stand-in itself, for what its staff do outside the app (expire or give a ticket).
		public Server.Backend Backend { get { return Server.ServerHost.BackendOf (server); } }

		// Starts the backend on a free loopback port, points the app at it through its "AppServerUrl" setting,
		// then creates the application and starts the launcher activity. A given data folder is reused.
		public Phone (string dataDir = null)
		{
			// The phone's locale.
			System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo ("en-GB");
			System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo ("en-GB");
			server = Server.ServerHost.Start (0);
			Server.ServerHost.Reachable = () => Host.Online;
			BaseUrl = Server.ServerHost.BaseUrlOf (server);
			DataDir = Path.GetFullPath (dataDir ?? Path.Combine (Path.GetTempPath (), "core-app-" + Guid.NewGuid ().ToString ("N")));
			SetSetting ("AppServerUrl", BaseUrl);
			Host.Start (DataDir);
			Settle (30000, 3000);
		}

		// Writes a string into the app's default preferences before the app starts, as Android keeps them.
		void SetSetting (string name, string value)
		{
			string path = Path.Combine (DataDir, "shared_prefs", Host.PackageName + "_preferences.xml");
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			var root = File.Exists (path) ? XDocument.Load (path).Root : new XElement ("map");
			root.Elements ("string").Where (e => (string) e.Attribute ("name") == name).Remove ();
			root.Add (new XElement ("string", new XAttribute ("name", name), value));
			new XDocument (root).Save (path);
		}

		// Lets the app work until its UI thread is idle, no request to the backend has run for quietMs and the
		// screen has stopped changing, or the time is up. An activity that shows nothing yet (a splash at work) is
		// still starting.
		public void Settle (int timeoutMs = 10000, int quietMs = 1000)
		{
			var end = DateTime.UtcNow.AddMilliseconds (timeoutMs);
			string last = null;
			while (DateTime.UtcNow < end) {
				Host.WaitIdle (Math.Max (1, (int) (end - DateTime.UtcNow).TotalMilliseconds));
				string now = Host.RunOnUi (() => Snapshot ());
				bool starting = Host.RunOnUi (() => Host.TopActivity != null && Host.TopActivity.Window.ContentParent.ChildCount == 0);
				if (now == last && !starting && Server.ServerHost.Busy == 0 && Server.ServerHost.LastRequestEnd != default (DateTime) && DateTime.UtcNow - Server.ServerHost.LastRequestEnd > TimeSpan.FromMilliseconds (quietMs))
					return;
				last = now;
				System.Threading.Thread.Sleep (300);
			}
		}

		static string Snapshot ()
		{
			var top = Host.TopActivity;
			return (top == null ? "" : top.GetType ().Name + Host.DumpViews (top.Window.DecorView)) + Host.Dialogs.Count + Host.Toasts.Count + Host.Notifications.Count;
		}

		public string Run (string line)
		{
			try {
				string result = Execute (line);
				Settle ();
				return (result != null ? result + "\n" : "") + Screen ();
			} catch (Exception e) {
				return "error: " + e.Message + "\n" + Screen ();
			}
		}

		string Execute (string line)
		{
			var words = line.Split (new [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			string command = words [0].ToLowerInvariant ();
			string rest = line.Substring (words [0].Length).Trim ();
			var top = Host.TopActivity;
			switch (command) {
			case "tap":
				var view = Find (rest) ?? throw new ArgumentException ("nothing shown is called " + rest);
				if (Host.RunOnUi (() => Host.Tap (view)))
					return null;
				var button = Host.RunOnUi (() => Host.VisibleViews (Host.TopActivity.Window.DecorView).OfType<Button> ()
					.FirstOrDefault (b => b != view && string.Equals (b.Text, rest, StringComparison.OrdinalIgnoreCase) && Host.OnScreen (b))
					?? (view.Parent is View parent ? Host.VisibleViews (parent).OfType<CompoundButton> ().FirstOrDefault () : null));
				return button != null && Host.RunOnUi (() => Host.Tap (button)) ? null : "(the tap did nothing)";
			case "type":
				int named = Enumerable.Range (1, words.Length - 1).Reverse ().FirstOrDefault (n => FindField (string.Join (" ", words, 1, n)) != null);
				var field = (named > 0 ? FindField (string.Join (" ", words, 1, named)) : Find (words [1])) ?? throw new ArgumentException ("no field " + words [1]);
				string typed = string.Join (" ", words.Skip (1 + Math.Max (named, 1)));
				Host.RunOnUi (() => Host.Type (field, typed));
				return null;
			case "back":
				var shown = Host.Dialogs.LastOrDefault (d => d.Owner == null || d.Owner == top);
				if (shown != null)
					Host.RunOnUi (() => shown.Cancel ());
				else if (Host.ScanningScanner != null)
					Host.CancelScan (); // the scanner's own back: the scan ends with no result
				else
					Host.PressBack ();
				return null;
			case "menu":
				if (top == null)
					return "no activity";
				if (rest.Length == 0)
					return MenuText (top);
				if (rest == "up" || rest == "home")
					return Host.PressUp (top) ? null : "(up did nothing)";
				return Host.SelectMenuItem (top, rest) ? null : "no menu item " + rest;
			case "dialog":
				var dialog = Host.Dialogs.LastOrDefault (d => d.Owner == null || d.Owner == top) ?? throw new ArgumentException ("no dialog is shown");
				return Host.RunOnUi (() => dialog.Press (rest) || (int.TryParse (rest, out int i) && dialog.Choose (i))) ? null : "no dialog button " + rest;
			case "start":
				var intent = new Intent ();
				intent.ComponentType = Host.CoreAssembly.GetType ("Core." + words [1]) ?? throw new ArgumentException ("no activity " + words [1]);
				foreach (var pair in words.Skip (2)) {
					int eq = pair.IndexOf ('=');
					intent.PutExtra (pair.Substring (0, eq), pair.Substring (eq + 1));
				}
				Host.RunOnUi (() => Host.Launch (intent));
				return null;
			case "link":
				Host.RunOnUi (() => Host.Launch (new Intent (Intent.ActionView, Android.Net.Uri.Parse (rest))));
				return null;
			case "location":
				Host.SetLocation (double.Parse (words [1], System.Globalization.CultureInfo.InvariantCulture), double.Parse (words [2], System.Globalization.CultureInfo.InvariantCulture));
				return null;
			case "scan":
				return Host.Scan (rest) ? null : "(no scanner is open)";
			case "card":
				var expiry = words [2].Split ('/');
				Host.SupplyCard (words [1], int.Parse (expiry [0]), 2000 + int.Parse (expiry [1]));
				return null;
			case "push":
				Host.Push (words [1], rest.Substring (words [1].Length).Trim ());
				return null;
			case "beacon":
				if (words [1] == "none")
					Host.ClearBeacons ();
				else
					Host.SetBeacons ((words [1], int.Parse (words [2]), int.Parse (words [3]), 1.0));
				return null;
			case "offline":
			case "online":
				Host.Online = command == "online";
				return null;
			case "notification":
				var posted = Host.Notifications.LastOrDefault (n => n.Title == rest || n.Text == rest) ?? Host.Notifications.LastOrDefault ()
					?? throw new ArgumentException ("no notification");
				Host.RunOnUi (posted.Tap);
				return null;
			case "wait":
				System.Threading.Thread.Sleep (int.Parse (words [1]));
				return null;
			case "screen":
				return null;
			default:
				return Help;
			}
		}

		// A shown view by its id name, or by its text.
		View Find (string name)
		{
			var roots = new List<View> ();
			var dialog = Host.Dialogs.LastOrDefault (d => d.Owner == null || d.Owner == Host.TopActivity);
			if (dialog?.View != null)
				roots.Add (dialog.View);
			if (Host.TopActivity != null)
				roots.Add (Host.TopActivity.Window.DecorView);
			return Host.RunOnUi (() => roots.Select (r => Host.FindByIdName (r, name) ?? Host.FindByText (r, name)).FirstOrDefault (v => v != null && Host.OnScreen (v)));
		}

		// A shown text field by its hint (which may be several words).
		View FindField (string hint)
		{
			var roots = new List<View> ();
			var dialog = Host.Dialogs.LastOrDefault (d => d.Owner == null || d.Owner == Host.TopActivity);
			if (dialog?.View != null)
				roots.Add (dialog.View);
			if (Host.TopActivity != null)
				roots.Add (Host.TopActivity.Window.DecorView);
			return Host.RunOnUi (() => roots.SelectMany (r => Host.VisibleViews (r)).OfType<EditText> ().FirstOrDefault (v => string.Equals (v.Hint, hint, StringComparison.OrdinalIgnoreCase) && Host.OnScreen (v)));
		}

		static string MenuText (Activity activity)
		{
			var menu = Host.Menu (activity);
			var sb = new StringBuilder ("menu:");
			for (int i = 0; i < menu.Size (); i++) {
				var item = menu.GetItem (i);
				if (item.IsVisible)
					sb.Append (" [").Append (item.TitleFormatted).Append (']');
			}
			return sb.ToString ();
		}

		// The screen: top activity, its shown views, the dialog on top, and the toasts and notifications new since last time.
		public string Screen ()
		{
			return Host.RunOnUi (() => {
				var sb = new StringBuilder ();
				var top = Host.TopActivity;
				sb.Append ("== ").Append (top == null ? "(no activity)" : top.GetType ().Name).Append ('\n');
				if (top != null)
					sb.Append (Host.DumpViews (top.Window.DecorView));
				foreach (var dialog in Host.Dialogs.Where (d => d.Owner == null || d.Owner == top)) {
					sb.Append ("-- dialog: ").Append (dialog.Title).Append (" | ").Append (dialog.Message).Append ('\n');
					foreach (var item in dialog.Items)
						sb.Append ("   item \"").Append (item).Append ("\"\n");
					if (dialog.View != null)
						sb.Append (Host.DumpViews (dialog.View));
					sb.Append ("   buttons: ").Append (string.Join (", ", dialog.Buttons.Select (b => "[" + b + "]"))).Append ('\n');
				}
				var toasts = Host.Toasts;
				foreach (var toast in toasts.Skip (toastsSeen))
					sb.Append ("-- toast: ").Append (toast).Append ('\n');
				toastsSeen = toasts.Count;
				var notifications = Host.Notifications;
				foreach (var n in notifications.Skip (notificationsSeen))
					sb.Append ("-- notification: ").Append (n.Title).Append (" | ").Append (n.Text).Append ('\n');
				notificationsSeen = notifications.Count;
				return sb.ToString ().TrimEnd ();
			});
		}

		public void Dispose ()
		{
			server.StopAsync ().Wait (2000);
		}
	}
}
