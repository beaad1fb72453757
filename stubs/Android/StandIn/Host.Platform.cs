// Stands in for the device's radios, sensors and storage as the launcher and the tests set and read them:
// network on/off, the location fix, incoming SMS, sounds played, the device id, database files, assets of a build variant.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Android.Locations;

namespace StandIn
{
	public static partial class Host
	{
		// Network connectivity as ConnectivityManager reports it (launcher: offline / online).
		public static bool Online { get; set; } = true;

		static readonly object locationGate = new object ();
		static readonly List<KeyValuePair<string, ILocationListener>> locationListeners = new List<KeyValuePair<string, ILocationListener>> ();
		static Location location;

		// The current fix, null until the host sets one.
		public static Location Location {
			get { lock (locationGate) return location; }
		}

		// Raised (on the thread that calls SetLocation) after each new fix.
		public static event Action<Location> LocationChanged;

		// Moves the device: GetLastKnownLocation answers the new fix and every listener
		// registered with LocationManager.RequestLocationUpdates hears it on the UI thread.
		public static void SetLocation (double latitude, double longitude)
		{
			var fix = new Location (LocationManager.GpsProvider) {
				Latitude = latitude,
				Longitude = longitude,
				Accuracy = 5,
				Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds (),
			};
			KeyValuePair<string, ILocationListener>[] listeners;
			lock (locationGate) {
				location = fix;
				listeners = locationListeners.ToArray ();
			}
			var handler = new Android.OS.Handler (Android.OS.Looper.MainLooper);
			foreach (var l in listeners) {
				var listener = l.Value;
				var copy = new Location (fix) { Provider = l.Key };
				handler.Post (() => {
					lock (locationGate)
						if (!locationListeners.Any (p => p.Value == listener))
							return;
					listener.OnLocationChanged (copy);
				});
			}
			LocationChanged?.Invoke (fix);
		}

		internal static Location GetLocation (string provider)
		{
			lock (locationGate)
				return location == null ? null : new Location (location) { Provider = provider ?? location.Provider };
		}

		internal static void AddLocationListener (string provider, ILocationListener listener)
		{
			lock (locationGate) {
				locationListeners.RemoveAll (p => p.Value == listener);
				locationListeners.Add (new KeyValuePair<string, ILocationListener> (provider, listener));
			}
		}

		internal static void RemoveLocationListener (ILocationListener listener)
		{
			lock (locationGate)
				locationListeners.RemoveAll (p => p.Value == listener);
		}

		// Delivers a text message as the radio would: an SMS_RECEIVED broadcast.
		public static void ReceiveSms (string from, string body)
		{
			var intent = new Android.Content.Intent (Android.Provider.Telephony.Sms.Intents.SmsReceivedAction);
			intent.PutExtra ("pdus", new Android.Provider.Telephony.Sms.Intents.Pdus {
				Messages = new [] { new Android.Telephony.SmsMessage (from, body, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds ()) },
			});
			intent.PutExtra ("format", "3gpp");
			Application.SendBroadcast (intent);
		}

		static readonly List<string> playedSounds = new List<string> ();

		// Sounds started by MediaPlayer, oldest first, as "raw/<name>".
		public static IList<string> PlayedSounds {
			get { lock (playedSounds) return playedSounds.ToList (); }
		}

		public static event Action<string> SoundPlayed;

		internal static void RecordSound (string source)
		{
			lock (playedSounds)
				playedSounds.Add (source);
			SoundPlayed?.Invoke (source);
		}

		static readonly Dictionary<string, byte []> replacedAssets = new Dictionary<string, byte []> ();

		// An asset as another build variant of the app ships it: Assets.Open answers these bytes instead of the file.
		public static void ReplaceAsset (string name, byte [] data)
		{
			lock (replacedAssets)
				replacedAssets [name] = data;
		}

		internal static byte [] ReplacedAsset (string name)
		{
			lock (replacedAssets)
				return replacedAssets.TryGetValue (name, out var data) ? data : null;
		}

		// Settings.Secure.ANDROID_ID: 16 hex digits, fixed for the package.
		public static string AndroidId {
			get {
				using (var sha = SHA256.Create ()) {
					byte[] hash = sha.ComputeHash (Encoding.UTF8.GetBytes (PackageName ?? ""));
					return string.Concat (hash.Take (8).Select (b => b.ToString ("x2")));
				}
			}
		}

		// Where SQLiteOpenHelper keeps a named database: <data dir>/databases/<name>.
		public static string DatabasePath (string name)
		{
			return Path.Combine (DataDir, "databases", name);
		}

		static readonly Dictionary<string, Java.Lang.Object> platformServices = new Dictionary<string, Java.Lang.Object> ();

		// The system services of this area, one instance each.
		[ModuleInitializer]
		internal static void RegisterPlatformServices ()
		{
			RegisterService ("connectivity", c => PlatformService ("connectivity", () => new Android.Net.ConnectivityManager ()));
			RegisterService ("location", c => PlatformService ("location", () => new LocationManager ()));
			RegisterService ("audio", c => PlatformService ("audio", () => new Android.Media.AudioManager ()));
		}

		static Java.Lang.Object PlatformService (string name, Func<Java.Lang.Object> create)
		{
			lock (platformServices) {
				if (!platformServices.TryGetValue (name, out var service))
					platformServices [name] = service = create ();
				return service;
			}
		}
	}
}
