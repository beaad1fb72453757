// Stands in for the Android system around the app (like Robolectric): starts the Application, runs the UI thread,
// keeps the activity back stack, services, broadcasts, notifications and alarms, and lets the launcher and tests drive them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;

namespace StandIn
{
	public static partial class Host
	{
		static readonly List<Activity> stack = new List<Activity> ();
		static readonly Dictionary<System.Type, Service> services = new Dictionary<System.Type, Service> ();
		static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> receivers = new List<(BroadcastReceiver, IntentFilter)> ();
		static readonly Dictionary<string, Func<Context, Java.Lang.Object>> serviceFactories = new Dictionary<string, Func<Context, Java.Lang.Object>> ();
		static readonly Dictionary<string, Java.Lang.Object> serviceInstances = new Dictionary<string, Java.Lang.Object> ();
		static readonly Dictionary<string, Func<Android.Net.Uri, string [], string, string [], string, Android.Database.ICursor>> providers = new Dictionary<string, Func<Android.Net.Uri, string [], string, string [], string, Android.Database.ICursor>> ();
		static readonly Dictionary<string, byte []> contents = new Dictionary<string, byte []> ();
		static readonly List<PostedNotification> notifications = new List<PostedNotification> ();
		static Android.Content.Res.Resources resources;
		static Android.Content.PM.PackageManager packageManager;
		static ContentResolver contentResolver;
		static string packageName;
		static Assembly coreAssembly;

		// ---- app identity and data ----

		public static string DataDir { get; private set; } = Path.Combine (Path.GetTempPath (), "standin-app");

		public static string ExternalStoragePath {
			get { return Dir ("external"); }
		}

		public static string CachePath {
			get { return Dir ("cache"); }
		}

		public static string PackageName {
			get { return packageName ?? (packageName = ReadManifest ("package") ?? "com.transit.core"); }
			set { packageName = value; }
		}

		public static string VersionName { get; set; } = ReadManifest ("versionName") ?? "1.0";

		public static int VersionCode { get; set; } = int.TryParse (ReadManifest ("versionCode"), out int code) ? code : 1;

		public static string InstallerPackageName { get; set; }

		public static string ApplicationLabel {
			get {
				var type = Application?.GetType ();
				var attr = type?.GetCustomAttribute<ApplicationAttribute> ();
				return attr?.Label ?? PackageName;
			}
		}

		/// <summary>
		/// A fixed feature set reported on every run, unlike a real device, where the package
		/// manager reports only the hardware actually present.
		/// </summary>
		public static HashSet<string> SystemFeatures { get; } = new HashSet<string> {
			"android.hardware.camera",
			"android.hardware.camera.front",
			"android.hardware.location",
			"android.hardware.location.gps",
			"android.hardware.location.network",
			"android.hardware.bluetooth",
			"android.hardware.bluetooth_le",
			"android.hardware.telephony",
			"android.hardware.touchscreen",
		};

		public static Assembly CoreAssembly {
			get { return coreAssembly ?? (coreAssembly = Assembly.Load ("Core")); }
		}

		public static Application Application { get; private set; }

		// Set when the app asked Process.KillProcess; the host process keeps running.
		public static bool Killed { get; private set; }

		public static event Action KillRequested;

		public static List<Exception> UnhandledExceptions { get; } = new List<Exception> ();

		public static List<long> Vibrations { get; } = new List<long> ();

		public static List<string> PermissionRequests { get; } = new List<string> ();

		public static List<Alarm> Alarms { get; } = new List<Alarm> ();

		// Activity intents no activity of the app answers (browser, share, mail, pickers), newest last.
		public static List<ExternalStart> ExternalIntents { get; } = new List<ExternalStart> ();

		public static Android.Content.Res.Resources Resources {
			get {
				lock (stack)
					return resources ?? (resources = new Android.Content.Res.Resources (new Android.Content.Res.AssetManager (), null, null));
			}
		}

		internal static Android.Content.PM.PackageManager PackageManagerInstance {
			get { return packageManager ?? (packageManager = new Android.Content.PM.PackageManager ()); }
		}

		internal static ContentResolver ContentResolverInstance {
			get { return contentResolver ?? (contentResolver = new ContentResolver ()); }
		}

		static string Dir (string name)
		{
			string path = Path.Combine (DataDir, name);
			Directory.CreateDirectory (path);
			return path;
		}

		static string ReadManifest (string attribute)
		{
			foreach (var dir in new [] { AppContext.BaseDirectory, Path.Combine (AppContext.BaseDirectory, "Properties") }) {
				string path = Path.Combine (dir, "AndroidManifest.xml");
				if (!File.Exists (path))
					continue;
				var root = XDocument.Load (path).Root;
				XNamespace android = "http://schemas.android.com/apk/res/android";
				return (string) root.Attribute (attribute) ?? (string) root.Attribute (android + attribute);
			}
			return null;
		}

		// ---- start ----

		// Creates the [Application] class of the Core assembly, runs its OnCreate on the UI thread, then starts the
		// MainLauncher activity. .NET's Personal folder is <dataDir>/files and ApplicationData <dataDir>/files/.config, as on
		// Xamarin.Android (HOME and XDG variables of this process are set for it).
		public static void Start (string dataDir)
		{
			DataDir = Path.GetFullPath (dataDir);
			Directory.CreateDirectory (DataDir);
			string files = Dir ("files");
			Directory.CreateDirectory (Path.Combine (files, ".config"));
			Directory.CreateDirectory (Path.Combine (files, ".local", "share"));
			System.Environment.SetEnvironmentVariable ("HOME", files);
			System.Environment.SetEnvironmentVariable ("XDG_CONFIG_HOME", Path.Combine (files, ".config"));
			System.Environment.SetEnvironmentVariable ("XDG_DATA_HOME", Path.Combine (files, ".local", "share"));
			File.WriteAllText (Path.Combine (files, ".config", "user-dirs.dirs"), "XDG_DOCUMENTS_DIR=\"" + files + "\"\n");

			var types = CoreTypes ();
			var appType = types.FirstOrDefault (t => t.GetCustomAttribute<ApplicationAttribute> () != null && typeof (Application).IsAssignableFrom (t)) ?? typeof (Application);
			RunOnUi (() => {
				var app = (Application) Create (appType);
				AttachApplication (app);
				app.OnCreate ();
			});

			var main = types.FirstOrDefault (t => t.GetCustomAttribute<ActivityAttribute> ()?.MainLauncher == true);
			if (main != null) {
				var intent = new Intent (ActionMain).AddCategory (CategoryLauncher).AddFlags (ActivityFlags.NewTask);
				intent.ComponentType = main;
				StartActivity (Application, intent, -1, null);
			}
		}

		const string ActionMain = Intent.ActionMain;
		const string CategoryLauncher = Intent.CategoryLauncher;

		internal static void AttachApplication (Application app)
		{
			if (Application == null)
				Application = app;
		}

		static System.Type [] CoreTypes ()
		{
			try {
				return CoreAssembly.GetTypes ();
			} catch (ReflectionTypeLoadException e) {
				return e.Types.Where (t => t != null).ToArray ();
			}
		}

		static object Create (System.Type type)
		{
			var ctor = type.GetConstructor (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
			if (ctor != null)
				return ctor.Invoke (null);
			return Activator.CreateInstance (type, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
		}

		// Marks the app as killed (Process.KillProcess); nothing else stops.
		internal static void Kill ()
		{
			Killed = true;
			Console.Error.WriteLine ("[host] the app asked to kill its process");
			KillRequested?.Invoke ();
		}

		// ---- UI thread ----

		public static bool IsUiThread {
			get { return Looper.OnMainThread; }
		}

		// Runs the action on the UI thread and waits; exceptions are rethrown to the caller.
		public static void RunOnUi (Action action)
		{
			var looper = Looper.MainLooper;
			if (looper.IsCurrentThread) {
				action ();
				return;
			}
			ExceptionDispatchInfo error = null;
			using (var done = new ManualResetEventSlim ()) {
				looper.Post (() => {
					try {
						action ();
					} catch (Exception e) {
						error = ExceptionDispatchInfo.Capture (e);
					} finally {
						done.Set ();
					}
				});
				done.Wait ();
			}
			error?.Throw ();
		}

		public static T RunOnUi<T> (Func<T> func)
		{
			T result = default (T);
			RunOnUi (() => { result = func (); });
			return result;
		}

		// Returns true once the UI queue has nothing due within 50 ms and has been quiet for 20 ms; false on timeout.
		public static bool WaitIdle (int timeoutMs)
		{
			var looper = Looper.MainLooper;
			long end = Looper.Now + timeoutMs;
			while (true) {
				if (looper.IsIdle (50, 20))
					return true;
				if (Looper.Now >= end)
					return false;
				Thread.Sleep (5);
			}
		}

		internal static void ReportUiException (Exception e)
		{
			ReportException (e);
		}

		internal static void ReportException (Exception e)
		{
			lock (UnhandledExceptions)
				UnhandledExceptions.Add (e);
			Console.Error.WriteLine ("[host] unhandled exception: " + e);
		}

		// ---- activities ----

		// The back stack, bottom first (finishing activities excluded).
		public static IReadOnlyList<Activity> Activities {
			get { lock (stack) return stack.Where (a => !a.Finishing).ToList (); }
		}

		public static Activity TopActivity {
			get { lock (stack) return stack.LastOrDefault (a => !a.Finishing); }
		}

		// Sends an intent as the system would (e.g. a deep link or an explicit `start`), as a new task.
		public static void Launch (Intent intent)
		{
			intent.AddFlags (ActivityFlags.NewTask);
			StartActivity (Application, intent, -1, null);
		}

		// A class of the app by simple or full name (e.g. for an explicit `start <Activity>`).
		public static System.Type FindType (string name)
		{
			return CoreTypes ().FirstOrDefault (t => t.FullName == name) ?? CoreTypes ().FirstOrDefault (t => t.Name == name);
		}

		// Presses a key on the top activity (Back runs OnKeyDown/OnKeyUp, whose default calls OnBackPressed).
		public static void PressKey (Android.Views.Keycode key)
		{
			RunOnUi (() => TopActivity?.PerformKey (key));
		}

		public static void PressBack ()
		{
			PressKey (Android.Views.Keycode.Back);
		}

		// The home button: the app's top activity goes to the background (paused, then stopped).
		public static void PressHome ()
		{
			RunOnUi (() => {
				var top = TopActivity;
				if (top != null && top.State == ActivityState.Resumed) {
					top.PerformPause ();
					top.PerformStop ();
				}
			});
		}

		// The app chosen again from the launcher or recent apps: its top activity restarts and resumes.
		public static void Reopen ()
		{
			RunOnUi (() => {
				var top = TopActivity;
				if (top != null && top.State == ActivityState.Stopped) {
					top.PerformStart (true);
					top.PerformResume ();
				}
			});
		}

		internal static void StartActivity (Context source, Intent intent, int requestCode, Activity caller)
		{
			var sent = new Intent (intent);
			// No app on the phone opens a link of an unknown scheme (part://...): Android throws at once.
			string scheme = sent.Data?.Scheme?.ToLowerInvariant ();
			// Only an unknown scheme throws here. An unresolvable intent with no data, or with a
			// scheme listed in PhoneSchemes, is accepted, and Launch files it in ExternalIntents.
			// Android instead throws ActivityNotFoundException from StartActivity whenever no
			// installed activity answers the intent.
			if (sent.ComponentType == null && scheme != null && Array.IndexOf (PhoneSchemes, scheme) < 0 && Resolve (sent, typeof (Activity), true) == null)
				throw new ActivityNotFoundException ("No Activity found to handle " + sent);
			Looper.MainLooper.Post (() => Launch (sent, requestCode, caller));
		}

		// Link schemes the phone's other apps (browser, dialler, mail, messages, store, maps, files) open.
		static readonly string [] PhoneSchemes = { "http", "https", "tel", "mailto", "sms", "smsto", "market", "geo", "content", "file" };

		static void Launch (Intent intent, int requestCode, Activity caller)
		{
			var type = intent.ComponentType ?? Resolve (intent, typeof (Activity), true);
			if (type == null) {
				var external = new ExternalStart (intent, requestCode, caller);
				lock (ExternalIntents)
					ExternalIntents.Add (external);
				Console.Error.WriteLine ("[host] no app activity for " + intent + "; kept in Host.ExternalIntents");
				return;
			}
			intent.ComponentType = type;
			var flags = intent.Flags;
			Activity top = TopActivity;

			if ((flags & ActivityFlags.ClearTop) != 0) {
				Activity existing;
				lock (stack)
					existing = stack.LastOrDefault (a => !a.Finishing && a.GetType () == type);
				if (existing != null) {
					List<Activity> above;
					lock (stack)
						above = stack.Skip (stack.IndexOf (existing) + 1).Where (a => !a.Finishing).ToList ();
					foreach (var a in above)
						Destroy (a);
					if ((flags & ActivityFlags.SingleTop) != 0) {
						Deliver (existing, intent);
						return;
					}
					Destroy (existing);
					top = TopActivity;
				}
			}
			if ((flags & ActivityFlags.SingleTop) != 0 && top != null && top.GetType () == type) {
				Deliver (top, intent);
				return;
			}

			// The screen shown is paused first, as on Android, even when it is finishing (StartActivity then Finish)
			Activity shown;
			lock (stack)
				shown = stack.LastOrDefault (a => a.State == ActivityState.Resumed);
			if (shown != null)
				shown.PerformPause ();

			var activity = (Activity) Create (type);
			activity.Intent = intent;
			activity.Caller = requestCode >= 0 ? caller : null;
			activity.RequestCode = requestCode;
			activity.NoHistory = (flags & ActivityFlags.NoHistory) != 0 || type.GetCustomAttribute<ActivityAttribute> ()?.NoHistory == true;
			lock (stack)
				stack.Add (activity);

			activity.PerformCreate (null);
			if (!activity.Finishing) {
				activity.PerformStart (false);
				activity.PerformPostCreate (null);
				if (!activity.Finishing)
					activity.PerformResume ();
			}
			if (activity.Finishing) {
				if (top != null && top.State == ActivityState.Paused && TopActivity == top)
					top.PerformResume ();
				return;
			}

			if (top != null && top.State == ActivityState.Paused) {
				top.PerformStop ();
				if (top.NoHistory && !top.Finishing) {
					top.Finishing = true;
					Destroy (top);
				}
			}
		}

		static void Deliver (Activity activity, Intent intent)
		{
			bool resumed = activity.State == ActivityState.Resumed;
			if (resumed)
				activity.PerformPause ();
			activity.PerformNewIntent (intent);
			if (activity.State == ActivityState.Stopped)
				activity.PerformStart (true);
			activity.PerformResume ();
			BringToFront (activity);
		}

		static void BringToFront (Activity activity)
		{
			Activity previous = null;
			lock (stack) {
				if (stack.LastOrDefault (a => !a.Finishing) == activity)
					return;
				previous = stack.LastOrDefault (a => !a.Finishing);
				stack.Remove (activity);
				stack.Add (activity);
			}
			if (previous != null && previous.State == ActivityState.Resumed) {
				previous.PerformPause ();
				previous.PerformStop ();
			}
		}

		// Ends an activity: pause, stop and destroy, without resuming anything.
		static void Destroy (Activity a)
		{
			a.Finishing = true;
			lock (stack)
				stack.Remove (a);
			if (a.State == ActivityState.Resumed)
				a.PerformPause ();
			if (a.State == ActivityState.Started || a.State == ActivityState.Paused)
				a.PerformStop ();
			if (a.State != ActivityState.Destroyed)
				a.PerformDestroy ();
		}

		// Runs after Activity.Finish: the activity below comes back (with the result when it asked for one).
		internal static void CompleteFinish (Activity activity)
		{
			if (activity.State == ActivityState.Destroyed)
				return;
			bool wasTop;
			lock (stack) {
				wasTop = stack.LastOrDefault () == activity || stack.Skip (stack.IndexOf (activity) + 1).All (a => a.Finishing);
				stack.Remove (activity);
			}
			if (activity.State == ActivityState.Resumed)
				activity.PerformPause ();

			var caller = activity.Caller;
			if (caller != null && caller.State != ActivityState.Destroyed && activity.RequestCode >= 0)
				caller.PerformActivityResult (activity.RequestCode, activity.ResultCode, activity.ResultData);

			if (wasTop) {
				var below = TopActivity;
				if (below != null && below.State != ActivityState.Resumed) {
					if (below.State == ActivityState.Stopped)
						below.PerformStart (true);
					below.PerformResume ();
				}
			}
			if (activity.State == ActivityState.Started || activity.State == ActivityState.Paused)
				activity.PerformStop ();
			activity.PerformDestroy ();
		}

		// Finds the component class of an implicit intent from the [IntentFilter]s of the app's classes.
		static System.Type Resolve (Intent intent, System.Type kind, bool forActivity)
		{
			// When several app classes match, the first one in the assembly's type order wins.
			// Android, by contrast, asks the user to choose among matching activities.
			foreach (var type in CoreTypes ()) {
				if (!kind.IsAssignableFrom (type) || type.IsAbstract)
					continue;
				foreach (var filter in type.GetCustomAttributes<IntentFilterAttribute> ())
					if (Matches (filter.Actions, filter.Categories, filter.DataScheme, filter.DataHost, intent, forActivity))
						return type;
			}
			return null;
		}

		static bool Matches (IEnumerable<string> actions, IEnumerable<string> categories, string scheme, string host, Intent intent, bool forActivity)
		{
			// An intent without an action never matches here, while Android lets an action-less
			// intent pass the action test of any filter that lists at least one action. Only
			// action, categories, scheme and host are compared; MIME types, ports and paths in a
			// filter play no part.
			if (intent.Action == null || !actions.Contains (intent.Action))
				return false;
			var filterCategories = (categories ?? new string [0]).Select (c => c.Replace ("@PACKAGE_NAME@", PackageName)).ToList ();
			var wanted = new List<string> (intent.Categories ?? new string [0]);
			if (forActivity && !wanted.Contains (Intent.CategoryDefault))
				wanted.Add (Intent.CategoryDefault);
			if (wanted.Any (c => !filterCategories.Contains (c)))
				return false;
			string data = intent.DataString;
			if (scheme == null)
				return data == null;
			if (data == null)
				return false;
			int colon = data.IndexOf (':');
			if (colon < 0 || !string.Equals (data.Substring (0, colon), scheme, StringComparison.OrdinalIgnoreCase))
				return false;
			if (host == null)
				return true;
			string rest = data.Substring (colon + 1).TrimStart ('/');
			int end = rest.IndexOfAny (new [] { '/', '?', '#', ':' });
			return string.Equals (end < 0 ? rest : rest.Substring (0, end), host, StringComparison.OrdinalIgnoreCase);
		}

		// ---- services ----

		public static IReadOnlyList<Service> RunningServices {
			get { lock (services) return services.Values.ToList (); }
		}

		internal static ComponentName StartService (Intent intent)
		{
			var type = intent.ComponentType ?? Resolve (intent, typeof (Service), false);
			if (type == null)
				return null;
			var sent = new Intent (intent);
			Looper.MainLooper.Post (() => {
				Service service;
				bool created = false;
				lock (services) {
					if (!services.TryGetValue (type, out service)) {
						service = (Service) Create (type);
						services [type] = service;
						created = true;
					}
				}
				if (created)
					service.OnCreate ();
				// The StartCommandResult that OnStartCommand returns is dropped and the flags
				// passed are always 0. On Android that result decides whether the service is
				// restarted after its process is killed.
				service.OnStartCommand (sent, 0, ++service.LastStartId);
			});
			return new ComponentName (Application, type);
		}

		internal static bool StopService (Intent intent)
		{
			var type = intent.ComponentType ?? Resolve (intent, typeof (Service), false);
			Service service;
			lock (services)
				if (type == null || !services.TryGetValue (type, out service))
					return false;
			StopServiceInstance (service);
			return true;
		}

		internal static void StopServiceInstance (Service service)
		{
			Looper.MainLooper.Post (() => {
				lock (services) {
					if (!services.TryGetValue (service.GetType (), out var running) || running != service)
						return;
					services.Remove (service.GetType ());
				}
				service.OnDestroy ();
			});
		}

		// ---- broadcasts ----

		internal static void SendBroadcast (Context source, Intent intent)
		{
			var sent = new Intent (intent);
			Looper.MainLooper.Post (() => Deliver (sent));
		}

		// Sends a broadcast as the system would (e.g. an SMS or a push).
		public static void Broadcast (Intent intent)
		{
			SendBroadcast (Application, intent);
		}

		static void Deliver (Intent intent)
		{
			var targets = new List<BroadcastReceiver> ();
			if (intent.ComponentType != null) {
				targets.Add ((BroadcastReceiver) Create (intent.ComponentType));
			} else {
				foreach (var type in CoreTypes ()) {
					if (!typeof (BroadcastReceiver).IsAssignableFrom (type) || type.IsAbstract || type.GetCustomAttribute<BroadcastReceiverAttribute> () == null)
						continue;
					// The intent's data is removed and no scheme or host is passed, so a filter's
					// data scheme is never checked. A receiver whose filter has no scheme
					// therefore also gets broadcasts that carry a URI, which Android would not
					// deliver to it, and a filter with a scheme gets broadcasts without data.
					if (type.GetCustomAttributes<IntentFilterAttribute> ().Any (f => Matches (f.Actions, f.Categories, null, null, WithoutData (intent), false)))
						targets.Add ((BroadcastReceiver) Create (type));
				}
				lock (receivers)
					targets.AddRange (receivers.Where (r => Matches (r.Filter.Actions, r.Filter.Categories, null, null, WithoutData (intent), false)).Select (r => r.Receiver));
			}
			foreach (var receiver in targets) {
				try {
					receiver.OnReceive (Application, intent);
				} catch (Exception e) {
					// An exception from one receiver is recorded in UnhandledExceptions and the
					// remaining receivers still run. On Android, an uncaught exception in
					// onReceive crashes the app's process.
					ReportException (e);
				}
			}
		}

		static Intent WithoutData (Intent intent)
		{
			if (intent.Data == null)
				return intent;
			var copy = new Intent (intent);
			copy.Data = null;
			return copy;
		}

		internal static void RegisterReceiver (BroadcastReceiver receiver, IntentFilter filter)
		{
			lock (receivers)
				receivers.Add ((receiver, filter));
		}

		internal static void UnregisterReceiver (BroadcastReceiver receiver)
		{
			lock (receivers)
				receivers.RemoveAll (r => r.Receiver == receiver);
		}

		// ---- system services ----

		// Lets an area make the object Context.GetSystemService(name) returns; the factory is asked on every call.
		// Register from a [ModuleInitializer] in your Host.<Area>.cs so it is in place before the app starts.
		public static void RegisterService (string name, Func<Context, Java.Lang.Object> factory)
		{
			lock (serviceFactories)
				serviceFactories [name] = factory;
		}

		internal static Java.Lang.Object GetSystemService (Context context, string name)
		{
			Func<Context, Java.Lang.Object> factory;
			lock (serviceFactories)
				serviceFactories.TryGetValue (name, out factory);
			if (factory != null)
				return factory (context);
			if (name == Context.LayoutInflaterService)
				return Android.Views.LayoutInflater.From (context);
			lock (serviceFactories) {
				if (serviceInstances.TryGetValue (name, out var made))
					return made;
				Java.Lang.Object service = null;
				if (name == Context.NotificationService)
					service = new NotificationManager ();
				else if (name == Context.AlarmService)
					service = new AlarmManager ();
				else if (name == Context.VibratorService)
					service = new Vibrator ();
				else if (name == Context.ActivityService)
					service = new ActivityManager ();
				if (service != null)
					serviceInstances [name] = service;
				else
					Console.Error.WriteLine ("[host] no system service \"" + name + "\"");
				return service;
			}
		}

		// ---- content ----

		// Answers ContentResolver.Query for content://authority/... uris.
		public static void RegisterContentProvider (string authority, Func<Android.Net.Uri, string [], string, string [], string, Android.Database.ICursor> query)
		{
			lock (providers)
				providers [authority] = query;
		}

		// Bytes ContentResolver.OpenInputStream returns for this uri (e.g. a picked gallery image).
		public static void SetContent (string uri, byte [] data)
		{
			lock (contents)
				contents [uri] = data;
		}

		internal static Func<Android.Net.Uri, string [], string, string [], string, Android.Database.ICursor> FindContentProvider (Android.Net.Uri uri)
		{
			string s = uri?.ToString () ?? "";
			if (!s.StartsWith ("content://", StringComparison.OrdinalIgnoreCase))
				return null;
			string rest = s.Substring ("content://".Length);
			int slash = rest.IndexOf ('/');
			string authority = slash < 0 ? rest : rest.Substring (0, slash);
			lock (providers)
				return providers.TryGetValue (authority, out var q) ? q : null;
		}

		internal static byte [] FindContent (string uri)
		{
			lock (contents)
				return contents.TryGetValue (uri, out var data) ? data : null;
		}

		// ---- notifications ----

		public static IReadOnlyList<PostedNotification> Notifications {
			get { lock (notifications) return notifications.ToList (); }
		}

		internal static void PostNotification (int id, Notification notification)
		{
			lock (notifications) {
				// Replacing and cancelling use the id alone, since no tag is taken here; Android
				// identifies a posted notification by its tag and id together.
				notifications.RemoveAll (n => n.Id == id);
				notifications.Add (new PostedNotification (id, notification));
			}
		}

		internal static void CancelNotification (int? id)
		{
			lock (notifications)
				notifications.RemoveAll (n => id == null || n.Id == id);
		}
	}

	// A notification in the status bar; Tap sends its content intent (and removes it when AutoCancel).
	public sealed class PostedNotification
	{
		internal PostedNotification (int id, Notification notification)
		{
			Id = id;
			Notification = notification;
		}

		public int Id { get; }

		public Notification Notification { get; }

		public string Title {
			get { return Notification.ContentTitle ?? Notification.TickerText; }
		}

		public string Text {
			get { return Notification.BigText ?? Notification.ContentText; }
		}

		public PendingIntent ContentIntent {
			get { return Notification.ContentIntent; }
		}

		public IList<Notification.Action> Actions {
			get { return Notification.Actions; }
		}

		public void Tap ()
		{
			if ((Notification.Flags & NotificationFlags.AutoCancel) != 0)
				Host.CancelNotification (Id);
			ContentIntent?.Send ();
		}

		public void TapAction (int index)
		{
			Actions [index].ActionIntent?.Send ();
		}

		public override string ToString ()
		{
			return "#" + Id + " " + Title + (Text != null ? ": " + Text : "");
		}
	}

	// An activity intent the app sent that no app activity answers; Reply gives the caller its result.
	public sealed class ExternalStart
	{
		internal ExternalStart (Intent intent, int requestCode, Activity caller)
		{
			Intent = intent;
			RequestCode = requestCode;
			Caller = caller;
		}

		public Intent Intent { get; }

		public int RequestCode { get; }

		public Activity Caller { get; }

		public void Reply (Result resultCode, Intent data)
		{
			if (Caller == null || RequestCode < 0)
				return;
			Host.RunOnUi (() => {
				if (Caller.State != ActivityState.Destroyed)
					Caller.PerformActivityResult (RequestCode, resultCode, data);
			});
		}

		public override string ToString ()
		{
			return Intent.ToString ();
		}
	}
}
