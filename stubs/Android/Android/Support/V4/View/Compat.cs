// Stands in for the Android support library: Android.Support.V4.View.ViewCompat, MenuCompat and MenuItemCompat.
using Android.Views;

namespace Android.Support.V4.View
{
	public partial class ViewCompat : Java.Lang.Object
	{
		public static void PostInvalidateOnAnimation (Android.Views.View view)
		{
			view.PostInvalidateOnAnimation ();
		}
	}

	public partial class MenuCompat : Java.Lang.Object
	{
		public static void SetShowAsAction (IMenuItem item, int actionEnum)
		{
			item.SetShowAsAction ((ShowAsAction) actionEnum);
		}
	}

	public partial class MenuItemCompat : Java.Lang.Object
	{
		public const int ShowAsActionIfRoom = 1;
	}
}
