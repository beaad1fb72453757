// Stands in for Mono.Android: Android.Content.ActivityNotFoundException, thrown by StartActivity when no activity
// on the phone answers the intent.
namespace Android.Content
{
	public class ActivityNotFoundException : Java.Lang.RuntimeException
	{
		public ActivityNotFoundException ()
		{
		}

		public ActivityNotFoundException (string message)
			: base (message)
		{
		}
	}
}
