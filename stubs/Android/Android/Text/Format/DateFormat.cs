// Stands in for Mono.Android: Android.Text.Format.DateFormat (24-hour clock when the culture's time pattern uses one).
using System.Globalization;
using Android.Content;

namespace Android.Text.Format
{
	public partial class DateFormat : Java.Lang.Object
	{
		public static bool Is24HourFormat (Context context)
		{
			return CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains ("H");
		}
	}
}
