// Stands in for Mono.Android: Android.Widget.DatePicker and TimePicker (the chosen date and time are kept).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Widget
{
	public partial class DatePicker : FrameLayout
	{
		DateTime date = DateTime.Today;
		IOnDateChangedListener listener;

		public DatePicker (Context context) : base (context)
		{
		}

		public DatePicker (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		protected DatePicker (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public int Year { get { return date.Year; } }
		public int Month { get { return date.Month - 1; } }
		public int DayOfMonth { get { return date.Day; } }
		/// <summary>
		/// MinDate and MaxDate are only stored; UpdateDate does not keep the date inside them as
		/// Android's DatePicker does.
		/// </summary>
		public long MinDate { get; set; }
		public long MaxDate { get; set; }
		public bool CalendarViewShown { get; set; }
		public bool SpinnersShown { get; set; } = true;

		public DateTime DateTime {
			get { return date; }
			set { UpdateDate (value.Year, value.Month - 1, value.Day); }
		}

		public void Init (int year, int monthOfYear, int dayOfMonth, IOnDateChangedListener onDateChangedListener)
		{
			listener = onDateChangedListener;
			date = new DateTime (year, monthOfYear + 1, dayOfMonth);
		}

		public void UpdateDate (int year, int month, int dayOfMonth)
		{
			var d = new DateTime (year, month + 1, dayOfMonth);
			if (d == date)
				return;
			date = d;
			listener?.OnDateChanged (this, year, month, dayOfMonth);
			DateChanged?.Invoke (this, new DateChangedEventArgs (year, month, dayOfMonth));
		}

		public event EventHandler<DateChangedEventArgs> DateChanged;

		public interface IOnDateChangedListener : IJavaObject
		{
			void OnDateChanged (DatePicker view, int year, int monthOfYear, int dayOfMonth);
		}

		public class DateChangedEventArgs : EventArgs
		{
			public DateChangedEventArgs (int year, int monthOfYear, int dayOfMonth)
			{
				Year = year;
				MonthOfYear = monthOfYear;
				DayOfMonth = dayOfMonth;
			}

			public int Year { get; private set; }
			public int MonthOfYear { get; private set; }
			public int DayOfMonth { get; private set; }
		}
	}

	public partial class TimePicker : FrameLayout
	{
		int hour = DateTime.Now.Hour;
		int minute = DateTime.Now.Minute;

		public TimePicker (Context context) : base (context)
		{
		}

		public TimePicker (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		protected TimePicker (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public bool Is24HourView { get; private set; }

		public void SetIs24HourView (bool is24HourView)
		{
			Is24HourView = is24HourView;
		}

		public int Hour {
			get { return hour; }
			// No range check: Android's TimePicker clamps hours to 0–23 and minutes to 0–59, while
			// here 25 is kept as 25.
			set { SetTime (value, minute); }
		}

		public int Minute {
			get { return minute; }
			set { SetTime (hour, value); }
		}

		void SetTime (int h, int m)
		{
			if (h == hour && m == minute)
				return;
			hour = h;
			minute = m;
			TimeChanged?.Invoke (this, new TimeChangedEventArgs (h, m));
		}

		public event EventHandler<TimeChangedEventArgs> TimeChanged;

		public class TimeChangedEventArgs : EventArgs
		{
			public TimeChangedEventArgs (int hourOfDay, int minute)
			{
				HourOfDay = hourOfDay;
				Minute = minute;
			}

			public int HourOfDay { get; private set; }
			public int Minute { get; private set; }
		}
	}
}
