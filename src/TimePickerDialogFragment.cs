/*
 * Shows a time picker dialog and writes the chosen time as HH:mm into an EditText. The field and
 * start time can be passed in, but the start time ticks and the field's view ID are saved. After
 * recreation through the parameterless constructor, OnTimeSet can then find the field in the
 * activity.
 */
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
		private int editTextTimeDialogId = Android.Views.View.NoId;

		public TimePickerDialogFragment()
		{
		}

		public TimePickerDialogFragment(EditText _editTextTimeDialog, DateTime _startTime)
		{
			editTextTimeDialog = _editTextTimeDialog;
			startTime = _startTime;
		}

		public override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			if (savedInstanceState != null) {
				startTime = new DateTime (savedInstanceState.GetLong ("startTime", startTime.Ticks));
				editTextTimeDialogId = savedInstanceState.GetInt ("editTextTimeDialogId", Android.Views.View.NoId);
			}
		}

		public override void OnSaveInstanceState (Bundle outState)
		{
			base.OnSaveInstanceState (outState);
			outState.PutLong ("startTime", startTime.Ticks);
			// Stores the live field's ID, or the previously restored ID if the field reference was
			// lost.
			outState.PutInt ("editTextTimeDialogId", editTextTimeDialog != null ? editTextTimeDialog.Id : editTextTimeDialogId);
		}

		public override Dialog OnCreateDialog (Bundle savedInstanceState)
		{
			// The 12/24-hour display follows the device setting, but the result written to the
			// field is always 24-hour.
			return new TimePickerDialog (Activity, this, startTime.Hour, startTime.Minute, DateFormat.Is24HourFormat (Activity));
		}

		public void OnTimeSet (Android.Widget.TimePicker view, int hourOfDay, int minute)
		{
			// The date part is a placeholder used only to format the hour and minute.
			DateTime dateTime = new DateTime (1, 1, 1, hourOfDay, minute, 0);
			if (editTextTimeDialog == null && Activity != null)
				editTextTimeDialog = Activity.FindViewById<EditText> (editTextTimeDialogId);
			// If the field cannot be found again, the picked time is discarded.
			if (editTextTimeDialog == null)
				return;
			editTextTimeDialog.Text = dateTime.ToString ("HH:mm");
		}
	}
}
