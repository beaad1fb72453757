// Stands in for Mono.Android: Android.Views.ViewConfiguration and KeyCharacterMap (a phone without a menu key).
using Android.Content;

namespace Android.Views
{
	public partial class ViewConfiguration : Java.Lang.Object
	{
		static readonly ViewConfiguration instance = new ViewConfiguration ();

		/// <summary>
		/// One shared instance for every context; Android caches one per density and scales these
		/// values.
		/// </summary>
		public static ViewConfiguration Get (Context context)
		{
			return instance;
		}

		public bool HasPermanentMenuKey { get { return false; } }
		public int ScaledTouchSlop { get { return 24; } }
		public int ScaledMinimumFlingVelocity { get { return 150; } }
		public int ScaledMaximumFlingVelocity { get { return 24000; } }
		public static int LongPressTimeout { get { return 500; } }
		public static int TapTimeout { get { return 100; } }
		public static int DoubleTapTimeout { get { return 300; } }
	}

	public partial class KeyCharacterMap : Java.Lang.Object
	{
		public static bool DeviceHasKey (Keycode keyCode)
		{
			return keyCode == Keycode.Back || keyCode == Keycode.Home;
		}
	}
}
