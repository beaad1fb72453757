/*
 * Posts a scheduled alert as a notification when its broadcast arrives. The broadcast's request
 * code finds the alert in the application's list, and a notification that opens the splash screen
 * is posted under that code. The alert is then removed from the list and the list is saved again.
 * AlarmTimeInMills turns a time into milliseconds since the Unix epoch in UTC.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Support.V4.App;

namespace Core
{
	[BroadcastReceiver]
	[IntentFilter (new [] { "android.media.action.DISPLAY_NOTIFICATION" }, Categories = new [] { "android.intent.category.DEFAULT" })]
	public class AlertNotificationService : BroadcastReceiver
	{
		public static long AlarmTimeInMills (DateTime dateTime)
		{
			return (long)(dateTime.ToUniversalTime () - new DateTime (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
		}

		public override void OnReceive (Context context, Intent intent)
		{
			var app = (CoreApplication)context.ApplicationContext;
			int requestCode = intent.GetIntExtra ("broadcastRequestCode", 0);
			var alert = app.listNotificationAlerts.FirstOrDefault (a => a.intId == requestCode);
			// An unknown code, or a missing extra read as 0 with no alert of that id, shows
			// nothing.
			if (alert == null)
				return;

			var launch = new Intent (context, typeof(SplashActivity));
			launch.AddFlags (ActivityFlags.NewTask);
			var builder = new NotificationCompat.Builder (context)
				.SetAutoCancel (true)
				.SetContentIntent (PendingIntent.GetActivity (context, requestCode, launch, PendingIntentFlags.OneShot))
				.SetContentTitle (alert.title)
				.SetContentText (alert.text)
				.SetSmallIcon (Resource.Drawable.nui_placeholder_white);
			var notificationManager = (NotificationManager)context.GetSystemService (Context.NotificationService);
			notificationManager.Notify (requestCode, builder.Build ());

			app.listNotificationAlerts.Remove (alert);
			Settings.SerializeAlertNotifications (app, app.listNotificationAlerts);
		}
	}
}
