using System;

using Android.App;
using Android.OS;
using Android.Widget;
using Android.Text.Format;
using Android.Content;
using Android.Runtime;

namespace Core
{

	public class TimePickerDialogFragment : Android.Support.V4.App.DialogFragment, TimePickerDialog.IOnTimeSetListener
	{
		private EditText editTextTimeDialog;
		public DateTime startTime;

		public TimePickerDialogFragment(EditText _editTextTimeDialog, DateTime _startTime)
		{
			editTextTimeDialog = _editTextTimeDialog;
			startTime = _startTime;
		}

		public override Dialog OnCreateDialog (Bundle savedInstanceState)
		{
			return new TimePickerDialog (Activity, this, startTime.Hour, startTime.Minute, DateFormat.Is24HourFormat (Activity));
		}

		public void OnTimeSet (Android.Widget.TimePicker view, int hourOfDay, int minute)
		{
			DateTime dateTime = new DateTime (1, 1, 1, hourOfDay, minute, 0);
			editTextTimeDialog.Text = dateTime.ToString ("HH:mm");
		}
	}
}
