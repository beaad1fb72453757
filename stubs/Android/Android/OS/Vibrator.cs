// Stands in for Mono.Android: Android.OS.Vibrator; vibrations are recorded in StandIn.Host.Vibrations.
namespace Android.OS
{
	public partial class Vibrator : Java.Lang.Object
	{
		public bool HasVibrator ()
		{
			return true;
		}

		public void Vibrate (long milliseconds)
		{
			lock (StandIn.Host.Vibrations)
				StandIn.Host.Vibrations.Add (milliseconds);
		}

		public void Cancel ()
		{
		}
	}
}
