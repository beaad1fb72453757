// Stands in for Mono.Android: Android.OS.SystemClock.
namespace Android.OS
{
	public static class SystemClock
	{
		public static long UptimeMillis ()
		{
			return Looper.Now;
		}

		public static long ElapsedRealtime ()
		{
			return Looper.Now;
		}
	}
}
