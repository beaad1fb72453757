// Stands in for the Android support library: Android.Support.V4.App.NotificationCompat (Builder and BigTextStyle build a plain Notification).
using Android.App;
using Android.Content;

namespace Android.Support.V4.App
{
	public partial class NotificationCompat : Java.Lang.Object
	{
		public partial class Builder : Java.Lang.Object
		{
			readonly Notification notification = new Notification ();

			public Builder (Context context)
			{
			}

			public Builder SetAutoCancel (bool autoCancel)
			{
				if (autoCancel)
					notification.Flags |= NotificationFlags.AutoCancel;
				else
					notification.Flags &= ~NotificationFlags.AutoCancel;
				return this;
			}

			public Builder SetContentIntent (PendingIntent intent)
			{
				notification.ContentIntent = intent;
				return this;
			}

			public Builder SetContentTitle (string title)
			{
				notification.ContentTitle = title;
				return this;
			}

			public Builder SetContentText (string text)
			{
				notification.ContentText = text;
				return this;
			}

			public Builder SetLargeIcon (Android.Graphics.Bitmap icon)
			{
				notification.LargeIcon = icon;
				return this;
			}

			public Builder SetSmallIcon (int icon)
			{
				notification.Icon = icon;
				return this;
			}

			public Builder SetStyle (Style style)
			{
				// The text is copied when SetStyle is called, so a later BigText call on the same
				// style is not seen, whereas the support library applies the style in Build.
				if (style is BigTextStyle big)
					notification.BigText = big.Text;
				return this;
			}

			public Builder SetPriority (int priority)
			{
				notification.Priority = priority;
				return this;
			}

			public Builder SetVisibility (int visibility)
			{
				notification.Visibility = (NotificationVisibility) visibility;
				return this;
			}

			public Builder AddAction (int icon, string title, PendingIntent intent)
			{
				notification.Actions.Add (new Notification.Action (icon, title, intent));
				return this;
			}

			public Notification Build ()
			{
				var n = new Notification {
					Icon = notification.Icon,
					Flags = notification.Flags,
					Priority = notification.Priority,
					Visibility = notification.Visibility,
					ContentIntent = notification.ContentIntent,
					LargeIcon = notification.LargeIcon,
					ContentTitle = notification.ContentTitle,
					ContentText = notification.ContentText,
					BigText = notification.BigText,
				};
				foreach (var a in notification.Actions)
					n.Actions.Add (a);
				return n;
			}
		}

		public abstract partial class Style : Java.Lang.Object
		{
		}

		public partial class BigTextStyle : Style
		{
			internal string Text;

			public BigTextStyle BigText (string text)
			{
				Text = text;
				return this;
			}
		}
	}
}
