// Stands in for the storage of the outside SDKs (Play services, GCM, AppsFlyer): ids they make once per install, kept
// in the app's shared preferences.
using System;

namespace StandIn
{
	static class SdkStore
	{
		static readonly object gate = new object ();

		public static string InstallId (string file, string key, Func<string> make)
		{
			lock (gate) {
				var value = Get (file, key);
				if (string.IsNullOrEmpty (value)) {
					value = make ();
					Put (file, key, value);
				}
				return value;
			}
		}

		public static string Get (string file, string key)
		{
			lock (gate)
				return SharedPreferences.Open (file).GetString (key, null);
		}

		public static void Put (string file, string key, string value)
		{
			lock (gate) {
				var editor = SharedPreferences.Open (file).Edit ();
				if (value == null)
					editor.Remove (key);
				else
					editor.PutString (key, value);
				editor.Commit ();
			}
		}
	}
}
