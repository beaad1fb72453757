/*
 * Shows a labelled time field for a DateTimePicker node and keeps the chosen time in the
 * application's FormValues under the node's ID. Tapping the field opens a
 * TimePickerDialogFragment, and each text change runs OnTimeSet, which parses "HH:mm", checks it
 * against the node's time bounds and stores or removes the value. SetUpTime loads the node's own
 * value into the field and runs on every resume and after UpdateContent. The clear icon empties
 * the field and removes the stored value.
 */
namespace Core
{
	using System;
	using System.Collections.Generic;
	using System.Timers;

	using Android.App;
	using Android.Content;
	using Android.OS;
	using Android.Runtime;
	using Android.Views;
	using Android.Widget;
	using Android.Graphics;
	using Android.Graphics.Drawables;
	using Android.Support.V4.View;
	using Android.Util;
	using Android.Support.V4.App;

	public class Browser_TimePicker_Fragment : Browser_Base_Fragment
    {
		public CoreApplication app;
		public Node.FormControls.DateTimePicker pickerNode;
		/// <summary>
		/// Holds the time handed to the picker dialog; it is set to the current time when there is
		/// no value.
		/// </summary>
		public DateTime timeToSet;
		public TimePickerDialogFragment dialog;

		public ImageView imgClearTime;
		public TextView title;

		public EditText editTextTimeDialog;

		private float parentWidthPx;

        public Browser_TimePicker_Fragment() : base()
        {
        }

        public static Browser_TimePicker_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0)
        {
            var fragment = new Browser_TimePicker_Fragment();
			fragment.node = _node;
            fragment.tagName = _tagName;
			fragment.parentWidthPx = _parentWidthPx;

            return fragment;
        }

        public override void OnAttach(Android.App.Activity _activity)
        {
            base.OnAttach(_activity);
            activity = (ABS_Browser_Activity)_activity;
        }

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle bundle)
        {
			app = (CoreApplication)activity.Application;
			fragmentView = inflater.Inflate(Resource.Layout.Browser_DateTime_TimePicker_Fragment, container, false);
			// Restore State here
			RestoreStateFromBundle(bundle, app);

            if (node != null)
            {
				SetUpView ();

				// A new dialog is built on each tap, seeded with the field and the current
				// timeToSet.
				editTextTimeDialog.Click += delegate(object sender, EventArgs args)
				{
					dialog = new TimePickerDialogFragment(editTextTimeDialog, timeToSet);
					dialog.Show(base.FragmentManager, "");
				};

				// Emptying the text triggers OnTimeSet, which returns at once on empty text, so
				// the removal here is not undone.
				imgClearTime.Click += delegate(object sender, EventArgs args)
				{
					editTextTimeDialog.Text = string.Empty;
					editTextTimeDialog.Hint = app.Localisation.GetStringWithKey("ClickHere").ToLowerInvariant();
					app.FormValues.Remove(pickerNode.ID);
					timeToSet = DateTime.Now;
				};

				CheckPinning ();

				FragmentViewTag frgTag = new FragmentViewTag(node, tagName);
				this.fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(frgTag);
				// Any change to the field's text, whether typed, set by code or cleared, runs
				// validation and storage through OnTimeSet.
				editTextTimeDialog.AfterTextChanged+= delegate(object sender, Android.Text.AfterTextChangedEventArgs e) 
					{
						OnTimeSet(editTextTimeDialog.Text);
					};
            }

            return fragmentView;
        }

		public void SetUpView()
		{
			pickerNode = node as Node.FormControls.DateTimePicker;

			Utilities.ConsoleLog (pickerNode.MinValue);
			Utilities.ConsoleLog (pickerNode.MaxValue);
			Utilities.ConsoleLog (pickerNode.Value);

			title = fragmentView.FindViewById<TextView>(Resource.Id.textViewDIalog);
			editTextTimeDialog = fragmentView.FindViewById<EditText>(Resource.Id.editTextDialog);
			imgClearTime = fragmentView.FindViewById<ImageView>(Resource.Id.imgClearTime);
			title.Text = node.Name;

			BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle (node);
			BrowserViewHelper.SetContainerStyles (activity, cellStyle, fragmentView, node.ID, parentWidthPx);

			// The key's presence hides the label, whatever its value.
			if (node.Tags != null && node.Tags.ContainsKey ("Style.Cell.HideLabel"))
			{
				title.Visibility = ViewStates.Gone;
			}

			string strFontColour = string.Empty;

			if (!string.IsNullOrEmpty(activity.styleBodyForegroundColor))
			{
				strFontColour = activity.styleBodyForegroundColor;
			}

			if (!string.IsNullOrEmpty(cellStyle.strStyleCellForegroundColor))
			{
				strFontColour = cellStyle.strStyleCellForegroundColor;
			}

			// The cell's colour wins over the activity body colour and is applied to both the
			// label and the field.
			if (!string.IsNullOrEmpty(strFontColour))
			{
				Color colorStyleBodyForeground = Utilities.GetColorFromHexString (strFontColour);
				title.SetTextColor(colorStyleBodyForeground);
				editTextTimeDialog.SetTextColor(colorStyleBodyForeground);
			}

			if (!string.IsNullOrEmpty(cellStyle.strStyleCellFontSize))
			{
				title.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (cellStyle.strStyleCellFontSize));
				editTextTimeDialog.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (cellStyle.strStyleCellFontSize));
			}

			try
			{
				if (node.Tags != null && node.Tags.ContainsKey ("Style.Cell.FontName"))
				{
					Typeface typeFaceCell = app.GetTypeFace (activity, node.Tags ["Style.Cell.FontName"] + ".ttf");
					if (typeFaceCell != null) {
						title.SetTypeface(typeFaceCell, Android.Graphics.TypefaceStyle.Normal);
						editTextTimeDialog.SetTypeface(typeFaceCell, Android.Graphics.TypefaceStyle.Normal);
					}
				}
			}
			catch (Exception e) { }
		}

		/// <summary>
		/// The new node's properties are read on the UI thread by SetUpView and SetUpTime, and any
		/// exception is swallowed.
		/// </summary>
		public override void UpdateContent(INode node)
		{
			try
			{
				this.node = node;
				pickerNode = node as Node.FormControls.DateTimePicker;

				FragmentViewTag frgTag = new FragmentViewTag(this.node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(frgTag);

				activity.RunOnUiThread(() =>
					{
						this.SetUpView();
						this.SetUpTime ();
					}	
				);
			}
			catch
			{

			}
		}

		/// <summary>
		/// DateTime.MinValue in the node's Value means no time is set, so the field shows a hint
		/// and the dialog starts at the current time.
		/// </summary>
		public void SetUpTime()
		{
			timeToSet = pickerNode.Value;
			bool hasValue = false;

			if (timeToSet != DateTime.MinValue)
			{
				hasValue = true;
				this.imgClearTime.Visibility = ViewStates.Gone;
			}

			if (!hasValue)
			{
				timeToSet = DateTime.Now;
				this.editTextTimeDialog.Hint = app.Localisation.GetStringWithKey("ClickHere").ToLowerInvariant();
			}
			else
			{
				// A set value such as 14:05 shows as "14:05", and its full date and time is stored
				// in "u" form, which triggers OnTimeSet through the text-change handler.
				this.editTextTimeDialog.Text = this.timeToSet.ToString ("HH:mm");
				app.FormValues [pickerNode.ID] = this.timeToSet.ToString ("u");
			}
		}

		/// <summary>
		/// Each resume reloads the field from the node's Value through SetUpTime.
		/// </summary>
		public override void OnResume()
		{
			base.OnResume ();
			SetUpTime ();
		}

		public void OnTimeSet(string timeSet)
		{
			if (string.IsNullOrEmpty(timeSet))
			{
				return;
			}

			// The text must have the "HH:mm" shape; text without a colon or with non-numeric parts
			// makes the index or int.Parse throw.
			string[] splitTime = timeSet.Split(':');
			int hourOfDay = int.Parse(splitTime[0]);
			int minOfDay = int.Parse(splitTime[1]);

			// The date is fixed at 0001-01-01 because only TimeOfDay is compared with the bounds.
			this.timeToSet = new DateTime (1, 1, 1, hourOfDay, minOfDay, 0);

			// A bound equal to DateTime.MinValue counts as no bound; with a minimum of 09:00, an
			// entry of 08:30 shows a toast, drops the stored value and clears the field.
			if ((this.pickerNode.MinValue != DateTime.MinValue) && (this.timeToSet.TimeOfDay < this.pickerNode.MinValue.TimeOfDay))
			{
				Toast.MakeText(activity,  app.Localisation.GetStringWithKey("DateInvalidFallsBeforeText") + " " + this.pickerNode.MinValue.ToShortTimeString(), ToastLength.Short).Show();
				app.FormValues.Remove(this.pickerNode.ID);
				editTextTimeDialog.Text = string.Empty;
				return;
			}

			if ((this.pickerNode.MaxValue != DateTime.MinValue) && (this.timeToSet.TimeOfDay > this.pickerNode.MaxValue.TimeOfDay))
			{
				Toast.MakeText(activity, app.Localisation.GetStringWithKey("DateInvalidFallsAfterText") + " " + this.pickerNode.MaxValue.ToShortTimeString(), ToastLength.Short).Show();
				app.FormValues.Remove(this.pickerNode.ID);
				editTextTimeDialog.Text = string.Empty;
				return;
			}

			// For 14:05 this stores "0001-01-01 14:05:00Z", replacing any earlier value for the
			// node.
			app.FormValues [this.pickerNode.ID] = this.timeToSet.ToString ("u");
		}

		public override void OnActivityCreated(Android.OS.Bundle p0)
		{
			base.OnActivityCreated(p0);
		}

		public override void OnDestroyView()
		{
			base.OnDestroyView();
		}

		public override void OnCreateContextMenu(Android.Views.IContextMenu menu, Android.Views.View view, Android.Views.IContextMenuContextMenuInfo menuInfo)
		{
			base.OnCreateContextMenu(menu, view, menuInfo);
		}
		public override void OnPause()
		{
			base.OnPause();
		}
    }
}
