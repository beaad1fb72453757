// Stands in for Mono.Android: Android.App.Notification and NotificationManager; posted notifications are kept in StandIn.Host.Notifications.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.App
{
	[Flags]
	public enum NotificationFlags
	{
		AutoCancel = 16,
	}

	[Flags]
	public enum NotificationDefaults
	{
		All = -1,
		Sound = 1,
		Vibrate = 2,
		Lights = 4,
	}

	public enum NotificationPriority
	{
		Min = -2,
		Low = -1,
		Default = 0,
		High = 1,
		Max = 2,
	}

	public enum NotificationVisibility
	{
		Secret = -1,
		Private = 0,
		Public = 1,
	}

	public partial class Notification : Java.Lang.Object
	{
		public Notification ()
		{
		}

		public Notification (int icon, string tickerText)
		{
			Icon = icon;
			TickerText = tickerText;
		}

		public int Icon { get; set; }
		public string TickerText { get; set; }
		public NotificationFlags Flags { get; set; }
		public NotificationDefaults Defaults { get; set; }
		public int Priority { get; set; }
		public NotificationVisibility Visibility { get; set; }
		public PendingIntent ContentIntent { get; set; }
		public Android.Graphics.Bitmap LargeIcon { get; set; }

		// What the notification shows (Android keeps these in its extras).
		public string ContentTitle { get; set; }
		public string ContentText { get; set; }
		public string BigText { get; set; }
		public IList<Action> Actions { get; } = new List<Action> ();

		public void SetLatestEventInfo (Context context, string contentTitle, string contentText, PendingIntent contentIntent)
		{
			ContentTitle = contentTitle;
			ContentText = contentText;
			ContentIntent = contentIntent;
		}

		public partial class Action : Java.Lang.Object
		{
			public Action (int icon, string title, PendingIntent intent)
			{
				Icon = icon;
				Title = title;
				ActionIntent = intent;
			}

			public int Icon { get; }
			public string Title { get; }
			public PendingIntent ActionIntent { get; }
		}
	}

	public partial class NotificationManager : Java.Lang.Object
	{
		public void Notify (int id, Notification notification)
		{
			StandIn.Host.PostNotification (id, notification);
		}

		public void Cancel (int id)
		{
			StandIn.Host.CancelNotification (id);
		}
	}

	public partial class ActivityManager : Java.Lang.Object
	{
		/// <summary>
		/// Lists only services the host is running; before Android 8.0 this call returned running
		/// services of every app on the device.
		/// </summary>
		public IList<RunningServiceInfo> GetRunningServices (int maxNum)
		{
			var list = new List<RunningServiceInfo> ();
			foreach (var s in StandIn.Host.RunningServices)
				if (list.Count < maxNum)
					list.Add (new RunningServiceInfo { Service = new ComponentName (s, s.GetType ()) });
			return list;
		}

		public partial class RunningServiceInfo : Java.Lang.Object
		{
			public ComponentName Service { get; set; }
		}
	}
}
