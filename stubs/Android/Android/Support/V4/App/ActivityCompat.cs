// Stands in for the Android support library: Android.Support.V4.App.ActivityCompat (permission requests are granted at once).
using System.Linq;
using Android.App;
using Android.Content.PM;

namespace Android.Support.V4.App
{
	public partial class ActivityCompat : Android.Support.V4.Content.ContextCompat
	{
		public static void RequestPermissions (Activity activity, string [] permissions, int requestCode)
		{
			// Every permission is granted without asking, unlike Android, which asks the user.
			var granted = permissions.Select (p => Permission.Granted).ToArray ();
			lock (StandIn.Host.PermissionRequests)
				StandIn.Host.PermissionRequests.AddRange (permissions);
			Android.OS.Looper.MainLooper.Post (() => activity.OnRequestPermissionsResult (requestCode, permissions, granted));
		}

		public static bool ShouldShowRequestPermissionRationale (Activity activity, string permission)
		{
			return false;
		}
	}
}
