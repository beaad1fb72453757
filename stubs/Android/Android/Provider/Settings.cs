// Stands in for Mono.Android: Android.Provider.Settings (Secure and Global name/value tables of the device).
using System.Collections.Generic;
using Android.Content;

namespace Android.Provider
{
	public sealed partial class Settings : Java.Lang.Object
	{
		public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";

		public partial class SettingNotFoundException : Android.Util.AndroidException
		{
			public SettingNotFoundException (string msg)
				: base (msg)
			{
			}
		}

		public sealed partial class Secure : Java.Lang.Object
		{
			public const string AndroidId = "android_id";

			public static string GetString (ContentResolver resolver, string name)
			{
				return name == AndroidId ? StandIn.Host.AndroidId : null;
			}
		}

		public sealed partial class Global : Java.Lang.Object
		{
			public const string AirplaneModeOn = "airplane_mode_on";

			static readonly Dictionary<string, int> values = new Dictionary<string, int> {
				{ AirplaneModeOn, 0 },
			};

			/// <summary>
			/// Reads a fixed table: airplane mode is always 0 and other names throw, unlike
			/// Android's device settings.
			/// </summary>
			public static int GetInt (ContentResolver cr, string name)
			{
				if (!values.TryGetValue (name, out int v))
					throw new SettingNotFoundException (name);
				return v;
			}
		}
	}
}
