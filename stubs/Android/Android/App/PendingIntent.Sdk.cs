// Stands in for Mono.Android: PendingIntent.Send with a fill-in intent, as Play services sends geofence events.
using Android.Content;

namespace Android.App
{
	public partial class PendingIntent
	{
		public void Send (Context context, Result code, Intent intent)
		{
			var template = this.intent;
			this.intent = new Intent (template).PutExtras (intent?.Extras);
			try {
				Send ();
			} finally {
				this.intent = template;
			}
		}
	}
}
