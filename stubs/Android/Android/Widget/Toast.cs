// Stands in for Mono.Android: Android.Widget.Toast (a shown toast's text is appended to StandIn.Host.Toasts).
using Android.Content;

namespace Android.Widget
{
	public enum ToastLength
	{
		Short = 0,
		Long = 1,
	}

	public partial class Toast : Java.Lang.Object
	{
		readonly string text;

		Toast (Context context, string text, ToastLength duration)
		{
			this.text = text;
		}

		public static Toast MakeText (Context context, string text, ToastLength duration)
		{
			return new Toast (context, text, duration);
		}

		public virtual void Show ()
		{
			StandIn.Host.ToastShown (text);
		}
	}
}
