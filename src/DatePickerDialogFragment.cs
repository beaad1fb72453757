/*
 * Wraps a platform date picker in a support-library dialog fragment, seeded with the date and the
 * date-set listener given to the constructor. OnAttach stores the host activity, which
 * OnCreateDialog needs to reach the application's localisation. On Jelly Bean and above, the
 * dialog gets localised Cancel and Set buttons. Set reports the picker's current date to the
 * listener again, while Cancel only clears saveUserSelection, so callers can read that flag to
 * tell the two outcomes apart.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Interop;
using Android.Support.V4.App;

namespace Core
{
    public class DatePickerDialogFragment : Android.Support.V4.App.DialogFragment
    {
        public CoreApplication app;
        public Activity activity;

        readonly Context _context;
        DateTime _date;
        readonly DatePickerDialog.IOnDateSetListener _listener;
        public DatePickerDialog datePickerDialog;

		public bool saveUserSelection = true;
		public DateTime dateSelected;

        EditText _editTextDateDialog;

        public DatePickerDialogFragment(Context context, DateTime date, DatePickerDialog.IOnDateSetListener listener)
        {
            _context = context;
            _date = date;
            _listener = listener;
        }

        public override void OnAttach(Activity _activity)
        {
            base.OnAttach(_activity);
            activity = _activity;
        }

        public override Dialog OnCreateDialog(Bundle savedState)
        {
            // Relies on OnAttach having already stored the activity; the cast assumes the
            // application is a CoreApplication.
            app = (CoreApplication)activity.Application;

            // DateTime months run 1–12 but the dialog expects 0–11, so a March date (3) is passed
            // as 2.
            datePickerDialog = new DatePickerDialog(_context, _listener, _date.Year, _date.Month - 1, _date.Day);

            // On older platforms the dialog keeps its default buttons and none of the click
            // handlers below are wired.
            if (Utilities.hasJellyBeanAndAbove())
            {
                datePickerDialog.SetCancelable(true);
                datePickerDialog.SetCanceledOnTouchOutside(true);
                datePickerDialog.SetButton((int)DialogButtonType.Negative, app.Localisation.GetStringWithKey("Cancel"), CancelClicked);
                datePickerDialog.SetButton((int)DialogButtonType.Positive, app.Localisation.GetStringWithKey("Set"), OKClicked);
            }

            return datePickerDialog;
        }

       public virtual void OKClicked(object sender, DialogClickEventArgs e)
        {
            saveUserSelection = true;
            DateTime dateToSetToTextView = datePickerDialog.DatePicker.DateTime;
            // Same month shift as at creation: a picked date in December (12) reaches the listener
            // as 11.
            _listener.OnDateSet(datePickerDialog.DatePicker, dateToSetToTextView.Year, dateToSetToTextView.Month - 1, dateToSetToTextView.Day);
        }

        public virtual void CancelClicked(object sender, DialogClickEventArgs e)
        {
            saveUserSelection = false;
        }
    }
}
