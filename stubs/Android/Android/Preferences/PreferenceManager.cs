// Stands in for Mono.Android: Android.Preferences.PreferenceManager (the default preferences file of the app).
using Android.Content;

namespace Android.Preferences
{
	public partial class PreferenceManager : Java.Lang.Object
	{
		public static ISharedPreferences GetDefaultSharedPreferences (Context context)
		{
			return StandIn.SharedPreferences.Open (StandIn.Host.PackageName + "_preferences");
		}
	}
}
