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
	/// <summary>
	/// Phone drives the app for a person, script or test. The constructor starts the backend and
	/// the app, Run executes one command line, lets the app settle and returns what the screen
	/// shows, and Dispose stops the backend.
	/// </summary>
	public sealed class Phone : IDisposable
	{
		/// <summary>
		/// The usage text returned for an unknown command and for malformed map and staff commands.
		/// quit is listed here but is read by the input loop, not by Execute.
		/// </summary>
		public const string Help = "commands: tap <id|text>, type <id> <text>, back, menu [item], dialog <button>, start <Activity> [key=value...], link <uri>, "
			+ "location <lat> <lon>, scan <text>, card <number> <mm/yy>, push <url> <message>, beacon <uuid> <major> <minor> | beacon none, "
			+ "notification [title], offline, online, wait <ms>, screen, quit; scroll, pull, contact <name> <number>, picture <file>, "
			+ "date <yyyy-mm-dd>, time <hh:mm>, sms <from> <text>, social <username> [key=value...], marker <id|title>, infowindow <id|title>, "
			+ "map [n] tap <lat> <lon>, map [n] camera <lat> <lon> [zoom], weblink <url>, staff tickets|otherphone <user>, staff expire <ticket>";

		/// <summary>
		/// The web application that hosts the backend on loopback; Backend, BaseUrl and Dispose all
		/// reach the backend through it.
		/// </summary>
		readonly Microsoft.AspNetCore.Builder.WebApplication server;
		/// <summary>
		/// How many toasts, notifications, sounds and outgoing intents earlier screen prints
		/// already showed. Screen prints only entries past these counts and then sets them to the
		/// current totals, so each entry is printed once: with 3 toasts seen and 5 now, toasts 4
		/// and 5 are printed and the count becomes 5.
		/// </summary>
		int toastsSeen, notificationsSeen, soundsSeen, sentSeen;
		/// <summary>
		/// Requests to other apps that contact or picture already answered, so Pending skips them
		/// and the next answer goes to a newer request.
		/// </summary>
		readonly HashSet<ExternalStart> answered = new HashSet<ExternalStart> ();

		/// <summary>
		/// Read back from the server after it starts, because the port is chosen only then.
		/// </summary>
		public string BaseUrl { get; private set; }
		/// <summary>
		/// Always an absolute path.
		/// </summary>
		public string DataDir { get; private set; }
		// The backend stand-in itself, for what its staff do outside the app (expire or give a ticket).
		public Server.Backend Backend { get { return Server.ServerHost.BackendOf (server); } }

		// Starts the backend on a free loopback port, points the app at it through its "AppServerUrl" setting,
		// then creates the application and starts the launcher activity. A given data folder is reused. serverLogin runs
		// the app's server-login-at-launch variant: its config.xml as that build ships it, and a backend that asks for it.
		public Phone (string dataDir = null, string locale = "en-GB", bool serverLogin = false)
		{
			// The phone's locale.
			System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo (locale);
			// The defaults above cover threads started later; this line sets the culture of the
			// current thread, so numbers and dates format in the chosen locale here too.
			System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo (locale);
			// Port 0 lets the system pick a free port.
			server = Server.ServerHost.Start (0);
			// The backend is told to require the login, and the app's config.xml asset is edited
			// before Host.Start, so the app reads the changed setting on its first launch.
			if (serverLogin) {
				Backend.RequireServerLogin = true;
				XDocument config;
				// The shipped config is read from the assets and not from disk, so only
				// requireserverloginatlaunch differs from the build's own file.
				using (var shipped = new Android.Content.Res.AssetManager ().Open ("config.xml"))
					config = XDocument.Load (shipped);
				// The config must have an authentication element; if it has none, Element returns
				// null and this line throws.
				config.Root.Element ("authentication").SetElementValue ("requireserverloginatlaunch", "true");
				Host.ReplaceAsset ("config.xml", Encoding.UTF8.GetBytes (config.ToString ()));
			}
			// Whether the backend can be reached follows Host.Online, which the offline and online
			// commands set.
			Server.ServerHost.Reachable = () => Host.Online;
			// The URL is read only after Start has bound the port.
			BaseUrl = Server.ServerHost.BaseUrlOf (server);
			// With no folder given, a new folder named with a fresh GUID under the temp path is
			// used, so each run starts with empty app data. GetFullPath turns a relative --data
			// argument into an absolute path.
			DataDir = Path.GetFullPath (dataDir ?? Path.Combine (Path.GetTempPath (), "core-app-" + Guid.NewGuid ().ToString ("N")));
			// Written before Host.Start, so the app sees the local backend's URL as soon as it
			// launches.
			SetSetting ("AppServerUrl", BaseUrl);
			Host.Start (DataDir);
			// The launch gets a 30-second limit and needs 3 seconds of backend quiet, more than
			// the defaults later commands use.
			Settle (30000, 3000);
		}

		// Writes a string into the app's default preferences before the app starts, as Android keeps them.
		void SetSetting (string name, string value)
		{
			// Android's layout for default preferences:
			// <data>/shared_prefs/<package>_preferences.xml.
			string path = Path.Combine (DataDir, "shared_prefs", Host.PackageName + "_preferences.xml");
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			// An existing file is loaded so that settings already stored there are kept.
			var root = File.Exists (path) ? XDocument.Load (path).Root : new XElement ("map");
			// Earlier string entries with this name are removed first, so the setting appears only
			// once after the save.
			root.Elements ("string").Where (e => (string) e.Attribute ("name") == name).Remove ();
			root.Add (new XElement ("string", new XAttribute ("name", name), value));
			new XDocument (root).Save (path);
		}

		// Lets the app work until its UI thread is idle, no request to the backend has run for quietMs and the
		// screen has stopped changing, or the time is up. An activity that shows nothing yet (a splash at work), or
		// its progress dialog, is still working.
		public void Settle (int timeoutMs = 10000, int quietMs = 1000)
		{
			// One deadline for the whole wait; every step below measures against it.
			var end = DateTime.UtcNow.AddMilliseconds (timeoutMs);
			string last = null;
			while (DateTime.UtcNow < end) {
				// WaitIdle gets the time that is left, but at least 1 ms, so it is never passed
				// zero or a negative value near the deadline.
				Host.WaitIdle (Math.Max (1, (int) (end - DateTime.UtcNow).TotalMilliseconds));
				// A text print of the screen, compared with the previous pass to see whether the
				// screen is still changing.
				string now = Host.RunOnUi (() => Snapshot ());
				// True while the top activity has nothing in its content area yet, or owns a
				// progress dialog.
				bool starting = Host.RunOnUi (() => Host.TopActivity != null && (Host.TopActivity.Window.ContentParent.ChildCount == 0
					|| Host.Dialogs.Any (d => d.Dialog is ProgressDialog && d.Owner == Host.TopActivity)));
				// Four things must hold: the same print twice in a row, nothing starting, no
				// request running, and the last request ended more than quietMs ago.
				// LastRequestEnd stays at its default until some request has ended, so before the
				// first request finishes, this never returns early and the loop runs to the
				// timeout.
				if (now == last && !starting && Server.ServerHost.Busy == 0 && Server.ServerHost.LastRequestEnd != default (DateTime) && DateTime.UtcNow - Server.ServerHost.LastRequestEnd > TimeSpan.FromMilliseconds (quietMs))
					return;
				last = now;
				// Two matching prints are therefore at least 300 ms apart.
				System.Threading.Thread.Sleep (300);
			}
		}

		/// <summary>
		/// A cheap fingerprint of the screen: the top activity's type and view dump, plus the
		/// numbers of dialogs, toasts and notifications. A new toast changes it even when no view
		/// changes.
		/// </summary>
		static string Snapshot ()
		{
			var top = Host.TopActivity;
			return (top == null ? "" : top.GetType ().Name + Host.DumpViews (top.Window.DecorView)) + Host.Dialogs.Count + Host.Toasts.Count + Host.Notifications.Count;
		}

		/// <summary>
		/// Runs a command, waits with Settle's defaults (10 s limit, 1 s of quiet), and returns the
		/// command's result line, if any, followed by the screen. Any exception, such as the
		/// ArgumentException for something not shown or a failed number parse, becomes an "error:"
		/// line followed by the screen, so a script can go on.
		/// </summary>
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
			// A blank line gives no words, so words[0] throws, and Run reports that as an error.
			var words = line.Split (new [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			string command = words [0].ToLowerInvariant ();
			// Everything after the command word, trimmed, with inner spaces kept, so texts, titles
			// and URIs may contain spaces.
			string rest = line.Substring (words [0].Length).Trim ();
			// The top activity is taken once, before the command runs; the cases below act on this
			// activity.
			var top = Host.TopActivity;
			switch (command) {
			case "tap":
				// Find looks at the top dialog before the activity, so a dialog's view wins over a
				// view with the same name behind it.
				var view = Find (rest) ?? throw new ArgumentException ("nothing shown is called " + rest);
				// When Host.Tap reports that the view handled the tap, nothing more is done.
				if (Host.RunOnUi (() => Host.Tap (view)))
					return null;
				// Two fallbacks. First, another Button on screen whose text is the name, ignoring
				// case. Otherwise, the first CompoundButton among the children of the found view's
				// parent, for a label beside a check box or a switch.
				var button = Host.RunOnUi (() => Host.VisibleViews (Host.TopActivity.Window.DecorView).OfType<Button> ()
					.FirstOrDefault (b => b != view && string.Equals (b.Text, rest, StringComparison.OrdinalIgnoreCase) && Host.OnScreen (b))
					?? (view.Parent is View parent ? Host.VisibleViews (parent).OfType<CompoundButton> ().FirstOrDefault () : null));
				return button != null && Host.RunOnUi (() => Host.Tap (button)) ? null : "(the tap did nothing)";
			case "type":
				// Finds the longest run of words after the command that is a field's hint. For
				// "type First name Ann Lee", n is tried as 4, 3, 2 and 1, and "First name" (n = 2)
				// matches. named is 0 when no hint matches.
				int named = Enumerable.Range (1, words.Length - 1).Reverse ().FirstOrDefault (n => FindField (string.Join (" ", words, 1, n)) != null);
				// With no hint match, the first word is looked up as an id, a text or a *n mark.
				var field = (named > 0 ? FindField (string.Join (" ", words, 1, named)) : Find (words [1])) ?? throw new ArgumentException ("no field " + words [1]);
				// The typed text starts after the hint's words, or after the single field word:
				// Max(named, 1) covers the case where no hint matched.
				string typed = string.Join (" ", words.Skip (1 + Math.Max (named, 1)));
				Host.RunOnUi (() => Host.Type (field, typed));
				return null;
			case "back":
				// Dialogs with no owner, or owned by the top activity, count as shown; the last
				// one is on top.
				var shown = Host.Dialogs.LastOrDefault (d => d.Owner == null || d.Owner == top);
				// An open barcode scanner is cancelled first. If there is none, the top dialog is
				// cancelled. Back is pressed on the activity only when neither is open.
				if (Host.ScanningScanner != null)
					Host.CancelScan ();
				else if (shown != null)
					Host.RunOnUi (() => shown.Cancel ());
				else
					Host.PressBack ();
				return null;
			case "menu":
				if (top == null)
					return "no activity";
				// "menu" alone prints the visible items; "menu up" and "menu home" press the up
				// button.
				if (rest.Length == 0)
					return MenuText (top);
				if (rest == "up" || rest == "home")
					return Host.PressUp (top) ? null : "(up did nothing)";
				var menu = Host.Menu (top);
				// Only visible items are matched, by their trimmed title, ignoring case.
				var found = Enumerable.Range (0, menu.Size ()).Select (i => menu.GetItem (i))
					.FirstOrDefault (i => i.IsVisible && string.Equals (i.TitleFormatted?.ToString ().Trim (), rest, StringComparison.OrdinalIgnoreCase));
				if (found == null)
					return "no menu item " + rest;
				Host.SelectMenuItem (top, found);
				return null;
			case "dialog":
				var dialog = Host.Dialogs.LastOrDefault (d => d.Owner == null || d.Owner == top) ?? throw new ArgumentException ("no dialog is shown");
				// The word is first tried as a button label. If no button has it and it is an
				// integer, that number is passed to Choose to pick a list item.
				return Host.RunOnUi (() => dialog.Press (rest) || (int.TryParse (rest, out int i) && dialog.Choose (i))) ? null : "no dialog button " + rest;
			case "start":
				var intent = new Intent ();
				// The activity is looked up by name as a type "Core.<name>" in the app's assembly.
				intent.ComponentType = Host.CoreAssembly.GetType ("Core." + words [1]) ?? throw new ArgumentException ("no activity " + words [1]);
				foreach (var pair in words.Skip (2)) {
					// Each word after the name is split at its first '=' into a string extra. A
					// word with no '=' gives -1 here, and Substring then throws.
					int eq = pair.IndexOf ('=');
					intent.PutExtra (pair.Substring (0, eq), pair.Substring (eq + 1));
				}
				Host.RunOnUi (() => Host.Launch (intent));
				return null;
			case "link":
				Host.RunOnUi (() => Host.Launch (new Intent (Intent.ActionView, Android.Net.Uri.Parse (rest))));
				return null;
			case "location":
				// The invariant culture is used because the constructor set the thread to the
				// phone's locale, in which a comma may be the decimal separator.
				Host.SetLocation (double.Parse (words [1], System.Globalization.CultureInfo.InvariantCulture), double.Parse (words [2], System.Globalization.CultureInfo.InvariantCulture));
				return null;
			case "scan":
				return Host.Scan (rest) ? null : "(no scanner is open)";
			case "card":
				var expiry = words [2].Split ('/');
				// "07/27" gives month 7 and year 2000 + 27 = 2027.
				Host.SupplyCard (words [1], int.Parse (expiry [0]), 2000 + int.Parse (expiry [1]));
				return null;
			case "push":
				// The message is the rest of the line after the URL, with its spaces.
				Host.Push (words [1], rest.Substring (words [1].Length).Trim ());
				return null;
			case "beacon":
				// "beacon none" clears all beacons; otherwise exactly one beacon is set, with the
				// given uuid, major and minor and 1.0 as its fourth value.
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
				// The last notification whose title or text is the argument. Without a match, or
				// with no argument, the last one posted is used.
				var posted = Host.Notifications.LastOrDefault (n => n.Title == rest || n.Text == rest) ?? Host.Notifications.LastOrDefault ()
					?? throw new ArgumentException ("no notification");
				Host.RunOnUi (posted.Tap);
				return null;
			case "scroll":
				var scroll = Host.RunOnUi (() => Host.VisibleViews (top.Window.DecorView).OfType<ScrollView> ().FirstOrDefault (Host.OnScreen))
					?? throw new ArgumentException ("nothing scrolls here");
				// A large offset scrolls the first on-screen ScrollView to its end.
				Host.RunOnUi (() => scroll.ScrollTo (0, int.MaxValue / 2));
				return null;
			case "pull":
				return Host.PullToRefresh (top.Window.DecorView) ? null : "(nothing to pull)";
			case "contact":
				// The contacts app answers the pick with this one contact and its mobile number.
				var pick = Pending (Intent.ActionPick);
				// The number is the last word, and the name is every word between the command and
				// the number.
				string number = words.Last (), person = string.Join (" ", words, 1, words.Length - 2);
				// Queries to any URI not ending in "/data" get one row with _id 1 and the name in
				// every other column. Queries to the data URI whose selection mentions phone_v2
				// get one row with ids 2, the number and a null. Any other query gets an empty
				// cursor.
				Host.RegisterContentProvider ("com.android.contacts", (uri, projection, selection, args, sort) => {
					var cursor = new Android.Database.MatrixCursor (projection);
					if (!uri.ToString ().EndsWith ("/data"))
						cursor.AddRow (projection.Select (c => c == "_id" ? (object) 1L : person).ToArray ());
					else if (selection != null && selection.Contains ("phone_v2"))
						cursor.AddRow (new object [] { 2L, number, 2L, null });
					return cursor;
				});
				// The reply points at contact 1, which the provider above answers for.
				Answer (pick, new Intent ().SetData (Android.Net.Uri.Parse ("content://com.android.contacts/contacts/1")));
				return null;
			case "picture":
				// The camera or the gallery answers with the picture in this file.
				var asked = Pending (Android.Provider.MediaStore.ActionImageCapture, Intent.ActionGetContent);
				byte [] bytes = File.ReadAllBytes (rest);
				var picked = new Intent ();
				// A gallery reply is a content URI under the media path, named after the file,
				// with the file's bytes registered at that URI.
				if (asked.Intent.Action == Intent.ActionGetContent) {
					string uri = "content://media/external/images/media/" + Path.GetFileName (rest);
					Host.SetContent (uri, bytes);
					picked.SetData (Android.Net.Uri.Parse (uri));
				} else {
					// A camera reply carries the decoded bitmap in the "data" extra; bytes that
					// don't decode as an image throw.
					picked.PutExtra ("data", Android.Graphics.BitmapFactory.DecodeByteArray (bytes, 0, bytes.Length) ?? throw new ArgumentException (rest + " is no picture"));
				}
				Answer (asked, picked);
				return null;
			case "date":
			case "time":
				// A date or time picker is looked for only as the top dialog's view.
				var picker = Host.Dialogs.LastOrDefault (d => d.Owner == null || d.Owner == top)?.View;
				// yyyy-mm-dd gives year, month and day; "14:30" gives hour 14 and minute 30.
				var parts = rest.Split ('-', ':').Select (int.Parse).ToArray ();
				if (command == "date" && picker is DatePicker datePicker)
					Host.RunOnUi (() => datePicker.UpdateDate (parts [0], parts [1] - 1, parts [2]));
				else if (command == "time" && picker is TimePicker timePicker)
					Host.RunOnUi (() => { timePicker.Hour = parts [0]; timePicker.Minute = parts [1]; });
				else
					return "no " + command + " picker is shown";
				return null;
			case "sms":
				// The sender is the first word, and the text is the rest of the line.
				Host.ReceiveSms (words [1], rest.Substring (words [1].Length).Trim ());
				return null;
			case "social":
				// The social network's sign-in page: the next sign-in completes with this account.
				Host.SupplySocialAccount (words [1], words.Skip (2).Select (w => w.Split (new [] { '=' }, 2)).ToDictionary (w => w [0], w => w.Length > 1 ? w [1] : ""));
				return null;
			case "marker":
			case "infowindow":
				// Picks the last shown map that has a visible marker with this id or title; the
				// same lookup is run again below to get the marker to click.
				var map = ShownMaps ().LastOrDefault (m => FindMarker (m, rest) != null) ?? throw new ArgumentException ("no marker " + rest);
				if (command == "marker")
					map.ClickMarker (FindMarker (map, rest));
				else
					map.ClickInfoWindow (FindMarker (map, rest));
				return null;
			case "map":
				var maps = ShownMaps ();
				int n = maps.Count;
				// On failure, TryParse writes 0 into n, so the line below resets it to the count.
				// "map 2 tap 51.5 -0.1" uses the second map, and "map tap 51.5 -0.1" uses the last
				// one.
				bool numbered = words.Length > 1 && int.TryParse (words [1], out n);
				if (!numbered)
					n = maps.Count;
				// Map numbers count from 1, in the order Host.ShownMaps returns them.
				var shownMap = n >= 1 && n <= maps.Count ? maps [n - 1] : throw new ArgumentException ("no map " + n);
				var at = words.Skip (numbered ? 2 : 1).ToArray ();
				// The action and two coordinates are required; an optional zoom may follow them.
				if (at.Length < 3)
					return Help;
				var inv = System.Globalization.CultureInfo.InvariantCulture;
				if (at [0] == "tap")
					shownMap.ClickMap (double.Parse (at [1], inv), double.Parse (at [2], inv));
				else if (at [0] == "camera")
					shownMap.MoveCameraTo (double.Parse (at [1], inv), double.Parse (at [2], inv), at.Length > 3 ? float.Parse (at [3], inv) : shownMap.CameraPosition.Zoom);
				else
					return Help;
				return null;
			case "weblink":
				// The URL is handed to the first WebView in the top activity.
				var web = Host.RunOnUi (() => Host.VisibleViews (top.Window.DecorView).OfType<Android.Webkit.WebView> ().FirstOrDefault ()) ?? throw new ArgumentException ("no web page is shown");
				Host.RunOnUi (() => web.NavigateFromPage (rest));
				return null;
			case "staff":
				return Staff (words);
			case "wait":
				// Run still settles after the sleep, so the wait adds to the settle time.
				System.Threading.Thread.Sleep (int.Parse (words [1]));
				return null;
			case "screen":
				// Returns nothing, so Run prints only the screen.
				return null;
			default:
				return Help;
			}
		}

		// The last request to another app (contacts, camera, gallery) with one of these actions that has no answer yet.
		ExternalStart Pending (params string [] actions)
		{
			// The list of external intents is read under the same lock that Screen takes on it.
			lock (Host.ExternalIntents)
				return Host.ExternalIntents.LastOrDefault (e => actions.Contains (e.Intent.Action) && !answered.Contains (e))
					?? throw new ArgumentException ("no app is asked for that");
		}

		void Answer (ExternalStart request, Intent data)
		{
			// Marked before the reply, so this request is not picked again.
			answered.Add (request);
			request.Reply (Result.Ok, data);
		}

		static List<Android.Gms.Maps.GoogleMap> ShownMaps ()
		{
			// Runs on the UI thread and gives an empty list when no activity is shown, so callers
			// need not check for null.
			return Host.RunOnUi (() => Host.TopActivity == null ? new List<Android.Gms.Maps.GoogleMap> () : Host.ShownMaps (Host.TopActivity));
		}

		static Android.Gms.Maps.Model.Marker FindMarker (Android.Gms.Maps.GoogleMap map, string name)
		{
			// Only visible markers count; an exact id match wins over a title match, which ignores
			// case.
			return Host.RunOnUi (() => map.Markers.Where (m => m.Visible).FirstOrDefault (m => m.Id == name)
				?? map.Markers.Where (m => m.Visible).FirstOrDefault (m => string.Equals (m.Title, name, StringComparison.OrdinalIgnoreCase)));
		}

		// What the backend's staff do, which the phone can't: list a user's tickets, expire one, or hold the user's tickets on another phone.
		string Staff (string [] words)
		{
			// The backend is looked up once, through the server, for the whole command.
			var backend = Backend;
			// Every staff command needs a verb and one argument.
			if (words.Length < 3)
				return Help;
			if (words [1] == "expire")
				return backend.ExpireTicket (words [2]) ? "ticket " + words [2] + " expired by the staff" : "no ticket " + words [2];
			// The argument's digits, without leading zeros, are matched against the end of each
			// user's phone: "0123" becomes "123". With no digits, only the user ID can match.
			string digits = new string (words [2].Where (char.IsDigit).ToArray ()).TrimStart ('0');
			var user = backend.Users.FirstOrDefault (u => u.ID == words [2] || digits.Length > 0 && u.Phone != null && u.Phone.EndsWith (digits))
				?? throw new ArgumentException ("no user " + words [2]);
			if (words [1] == "otherphone") {
				// Sets the user's ticket device to another value, so the user's tickets count as
				// held on another phone.
				user.TicketDevice = "another-phone";
				return user.ID + "'s tickets are held by another phone";
			}
			if (words [1] == "tickets")
				return string.Join ("\n", backend.Tickets.Where (t => t.UserID == user.ID).ToList ().Select (t => "ticket " + t.ID + " " + t.Product
					+ (t.ForceExpired ? " expired" : t.Activated != null ? " activated " + t.Activated.Value.ToString ("u") : " not activated")));
			return Help;
		}

		// A shown view by its id name, or by its text, or by its *n mark in the screen print.
		View Find (string name)
		{
			var roots = Roots ();
			// "*n" picks the nth unnamed view, counting from 1, from the first root that has that
			// many; unlike a name lookup, it is not checked for being on screen.
			if (name.StartsWith ("*") && int.TryParse (name.Substring (1), out int mark))
				return Host.RunOnUi (() => roots.Select (r => Host.Unnamed (r)).Select (u => mark >= 1 && mark <= u.Count ? u [mark - 1] : null).FirstOrDefault (v => v != null));
			// For each root, the id name is tried before the text, and the first match that is on
			// screen is returned.
			return Host.RunOnUi (() => roots.Select (r => Host.FindByIdName (r, name) ?? Host.FindByText (r, name)).FirstOrDefault (v => v != null && Host.OnScreen (v)));
		}

		// A shown text field by its hint (which may be several words).
		View FindField (string hint)
		{
			var roots = Roots ();
			// Matches an EditText on screen whose hint equals the given text, ignoring case; the
			// top dialog is searched before the activity.
			return Host.RunOnUi (() => roots.SelectMany (r => Host.VisibleViews (r)).OfType<EditText> ().FirstOrDefault (v => string.Equals (v.Hint, hint, StringComparison.OrdinalIgnoreCase) && Host.OnScreen (v)));
		}

		// Where shown views are looked for: the dialog on top, then the top activity.
		static List<View> Roots ()
		{
			// The top dialog's view comes first, so lookups prefer what lies over the activity.
			var roots = new List<View> ();
			var dialog = Host.Dialogs.LastOrDefault (d => d.Owner == null || d.Owner == Host.TopActivity);
			if (dialog?.View != null)
				roots.Add (dialog.View);
			if (Host.TopActivity != null)
				roots.Add (Host.TopActivity.Window.DecorView);
			return roots;
		}

		static string MenuText (Activity activity)
		{
			var menu = Host.Menu (activity);
			// Gives "menu: [Title] [Title]" for the visible items only.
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
			// Everything is read on the UI thread, so views, dialogs and counts come from one
			// moment.
			return Host.RunOnUi (() => {
				var sb = new StringBuilder ();
				var top = Host.TopActivity;
				sb.Append ("== ").Append (top == null ? "(no activity)" : top.GetType ().Name).Append ('\n');
				if (top != null) {
					sb.Append (Host.DumpViews (top.Window.DecorView));
					var maps = Host.ShownMaps (top);
					for (int i = 0; i < maps.Count; i++)
						sb.Append ("-- map ").Append (i + 1).Append (": ").Append (Host.DescribeMap (maps [i]));
					// A negative brightness means the window sets none, so it is printed only when
					// the app sets one.
					float brightness = top.Window.Attributes.ScreenBrightness;
					if (brightness >= 0)
						sb.Append ("-- screen brightness ").Append (brightness.ToString (System.Globalization.CultureInfo.InvariantCulture)).Append ('\n');
				}
				if (Host.ScanningScanner != null)
					sb.Append ("-- barcode scanner open (scan <text>, or back)\n");
				// Every dialog shown over the top activity is printed, not only the top one.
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
				// The count moves to the current total only after printing, so the next screen
				// shows only newer toasts.
				toastsSeen = toasts.Count;
				var notifications = Host.Notifications;
				foreach (var n in notifications.Skip (notificationsSeen))
					sb.Append ("-- notification: ").Append (n.Title).Append (" | ").Append (n.Text).Append ('\n');
				notificationsSeen = notifications.Count;
				var sounds = Host.PlayedSounds;
				foreach (var sound in sounds.Skip (soundsSeen))
					sb.Append ("-- sound: ").Append (sound).Append ('\n');
				soundsSeen = sounds.Count;
				// The list of outgoing intents is read under its lock.
				lock (Host.ExternalIntents) {
					foreach (var sent in Host.ExternalIntents.Skip (sentSeen))
						sb.Append ("-- to another app: ").Append (sent).Append ('\n');
					sentSeen = Host.ExternalIntents.Count;
				}
				// Drops the final newline.
				return sb.ToString ().TrimEnd ();
			});
		}

		public void Dispose ()
		{
			// Waits at most 2 seconds for the server to stop.
			server.StopAsync ().Wait (2000);
		}
	}
}
