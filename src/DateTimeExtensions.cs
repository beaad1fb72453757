/*
 * Builds readable relative-time text from localised unit words and parses date strings.
 * FriendlyRelativeDate splits the gap between two instants into days, hours, minutes and seconds
 * and shows the largest nonzero units, at most three of them. ToUTCDateTime tries one fixed UTC
 * pattern, then a general parse, then falls back to a default value.
 */
using System;
using System.Globalization;

namespace Core
{
	public static class DateTimeExtensions
	{
		/// <summary>
		/// Returns a friendly relative time as per the app provided localisations
		/// </summary>
		/// <param name="date"></param>
		/// <param name="fromDate"></param>
		/// <param name="app"></param>
		/// <returns></returns>
		public static string FriendlyRelativeDate(this DateTime date, DateTime fromDate, CoreApplication app)
		{
			// With no app there are no localised words, so the result is empty text.
			if (app == null)
			{
				return "";
			}

			// These are components of the span, not totals: Hours runs 0 to 23 and Minutes 0 to
			// 59. If date is later than fromDate, every part is zero or negative, no branch
			// matches, and the result is empty.
			TimeSpan diff = fromDate.Subtract(date);
			int days = diff.Days;
			int hours = diff.Hours;
			int minutes = diff.Minutes;
			int seconds = diff.Seconds;

			// For 1 day, 3 hours and 1 minute, this gives "1 day, 3 hours, 1 minute". A count of
			// zero still gets the singular word, as in "0 hour".
			if (days > 0)
			{
				string readableTime = string.Format("{0} {1}, {2} {3}, {4} {5}",
					days,
					(days > 1 ? app.Localisation.GetStringWithKey("Days").ToLowerInvariant() : app.Localisation.GetStringWithKey("Day").ToLowerInvariant()),
					hours,
					(hours > 1 ? app.Localisation.GetStringWithKey("Hours").ToLowerInvariant() : app.Localisation.GetStringWithKey("Hour").ToLowerInvariant()),
					minutes,
					(minutes > 1 ? app.Localisation.GetStringWithKey("Minutes").ToLowerInvariant() : app.Localisation.GetStringWithKey("Minute").ToLowerInvariant()));

				return readableTime;
			}
			// A whole number of hours drops the minutes part, so 2h 0m gives "2 hours".
			if (hours > 0 && minutes == 0)
			{
				string readableTime = string.Format("{0} {1}", hours, (hours > 1 ? app.Localisation.GetStringWithKey("Hours").ToLowerInvariant() : app.Localisation.GetStringWithKey("Hour").ToLowerInvariant()));

				return readableTime;
			}
			if (hours > 0)
			{
				string readableTime = string.Format("{0} {1}, {2} {3}",
					hours, 
					(hours > 1 ? app.Localisation.GetStringWithKey("Hours").ToLowerInvariant() : app.Localisation.GetStringWithKey("Hour").ToLowerInvariant()),
					minutes, 
					(minutes > 1 ? app.Localisation.GetStringWithKey("Minutes").ToLowerInvariant() : app.Localisation.GetStringWithKey("Minute").ToLowerInvariant()));

				return readableTime;
			}
			// Under an hour, seconds are shown beside the minutes.
			if (minutes > 0)
			{
				string readableTime = string.Format("{0} {1}, {2} {3}", 
					minutes, (minutes > 1 ? app.Localisation.GetStringWithKey("Minutes").ToLowerInvariant() : app.Localisation.GetStringWithKey("Minute").ToLowerInvariant()), 
					seconds, (seconds > 1 ? app.Localisation.GetStringWithKey("Seconds").ToLowerInvariant() : app.Localisation.GetStringWithKey("Second").ToLowerInvariant()));

				return readableTime;
			}
			if (seconds > 0)
			{
				string readableTime = string.Format("{0} {1}", seconds, (seconds > 1 ? app.Localisation.GetStringWithKey("Seconds").ToLowerInvariant() : app.Localisation.GetStringWithKey("Second").ToLowerInvariant()));

				return readableTime;
			}
			// Reached when the span is under one second or is negative.
			return "";
		}

		public static DateTime ToUTCDateTime(this string input)
		{
			// A failed TryParseExact leaves this as DateTime.MinValue, which the catch below
			// returns.
			DateTime result;

			// try to parse using the manual definition of the expected format
			if (DateTime.TryParseExact(input, "yyyy'-'MM'-'dd HH':'mm':'ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out result))
			{
				return result;
			}
			// otherwise, try the default parse method
			try
			{
				// This uses the current culture's rules and throws on null or unreadable text,
				// which the catch absorbs.
				return DateTime.Parse(input);
			}
			catch
			{
				// otherwise return the default date
				return result;
			}
		}
	}
}
