// Stands in for Mono.Android: Android.App.DatePickerDialog and TimePickerDialog (their picker is the dialog's view).
using System;
using Android.Content;
using Android.Runtime;
using Android.Widget;

namespace Android.App
{
	public partial class DatePickerDialog
	{
		readonly IOnDateSetListener listener;

		public DatePickerDialog (Context context, IOnDateSetListener listener, int year, int month, int dayOfMonth) : base (context)
		{
			this.listener = listener;
			DatePicker = new DatePicker (context);
			DatePicker.UpdateDate (year, month, dayOfMonth);
			alert.View = DatePicker;
			// Button labels are fixed English text here; Android takes them from its own localized
			// framework strings.
			alert.SetButton ((int) DialogButtonType.Positive, "OK", (s, e) => {
				if (this.listener != null)
					this.listener.OnDateSet (DatePicker, DatePicker.Year, DatePicker.Month, DatePicker.DayOfMonth);
			});
			alert.SetButton ((int) DialogButtonType.Negative, "Cancel", (s, e) => Cancel ());
		}

		public DatePicker DatePicker { get; private set; }

		public interface IOnDateSetListener : IJavaObject
		{
			void OnDateSet (DatePicker view, int year, int month, int dayOfMonth);
		}
	}

	public partial class TimePickerDialog
	{
		readonly IOnTimeSetListener listener;
		readonly TimePicker picker;

		public TimePickerDialog (Context context, IOnTimeSetListener listener, int hourOfDay, int minute, bool is24HourView) : base (context)
		{
			this.listener = listener;
			picker = new TimePicker (context);
			picker.SetIs24HourView (is24HourView);
			picker.Hour = hourOfDay;
			picker.Minute = minute;
			alert.View = picker;
			alert.SetButton ((int) DialogButtonType.Positive, "OK", (s, e) => {
				if (this.listener != null)
					this.listener.OnTimeSet (picker, picker.Hour, picker.Minute);
			});
			alert.SetButton ((int) DialogButtonType.Negative, "Cancel", (s, e) => Cancel ());
		}

		public interface IOnTimeSetListener : IJavaObject
		{
			void OnTimeSet (TimePicker view, int hourOfDay, int minute);
		}
	}
}
