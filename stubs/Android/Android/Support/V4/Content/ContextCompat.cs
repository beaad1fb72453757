// Stands in for the Android support library: Android.Support.V4.Content.ContextCompat (every permission is granted on this host).
using Android.Content;
using Android.Content.PM;

namespace Android.Support.V4.Content
{
	public partial class ContextCompat : Java.Lang.Object
	{
		public static Permission CheckSelfPermission (Context context, string permission)
		{
			return Permission.Granted;
		}
	}
}
