/*
 * Shows a date form control: a title, an edit box that opens a DatePickerDialogFragment, and an
 * icon that clears the value. The chosen date is kept in dateToSet and, once valid, written to
 * app.FormValues under the picker node's ID in the "u" format. That entry takes precedence over
 * the node's own value when SetUpDate runs on resume or after UpdateContent. OnDateSet, the
 * IOnDateSetListener callback for the dialog this fragment passes itself to, checks the date
 * against the node's MinValue and MaxValue, then stores it or removes the entry and shows a toast.
 * SetUpView must run before SetUpDate, since it finds the controls and sets pickerNode.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;

using Newtonsoft.Json.Linq;

namespace Core
{
	public class Browser_DatePicker_Fragment : Browser_Base_Fragment, DatePickerDialog.IOnDateSetListener
	{
		/// <summary>
		/// Typed view of node, set at the end of SetUpView and in UpdateContent; it is null when
		/// node is not a DateTimePicker, and SetUpDate then does nothing.
		/// </summary>
		public Node.FormControls.DateTimePicker pickerNode;
		/// <summary>
		/// The date the dialog opens on and the last date picked; it is set to now when there is no
		/// value, so the dialog still opens on today.
		/// </summary>
		public DateTime dateToSet;
		public CoreApplication app;
		/// <summary>
		/// Kept so OnDateSet can read saveUserSelection from this dialog.
		/// </summary>
		public DatePickerDialogFragment dialog;

		public Android.Widget.ImageView imgClearDate;
		public Android.Widget.TextView title;
		public Android.Widget.EditText editTextDateDialog;

		private float parentWidthPx;

		public Browser_DatePicker_Fragment ()
		{
			
		}

		public static Browser_DatePicker_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0.0f)
		{
			Browser_DatePicker_Fragment myFragment = new Browser_DatePicker_Fragment() { node = _node, tagName = _tagName, parentWidthPx = _parentWidthPx};
			return myFragment;
		}


		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			this.activity = (ABS_Browser_Activity)_activity;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			// Set Activity App
			this.app =  (CoreApplication)this.activity.Application;
			this.fragmentView = inflater.Inflate(Resource.Layout.BrowserDatePickerFragment, container, false);

			// Try Restore From Bundle
			this.RestoreStateFromBundle (bundle, app);

			// Set Fragment Data 
			if (this.node != null) 
			{
				// Set Up UI
				this.SetUpView ();

				// Set Click Events
				editTextDateDialog.Click += delegate(object sender, System.EventArgs args) {

					// Store Reference To Dialog Fragment
					dialog = new DatePickerDialogFragment(this.Activity, dateToSet, this);
					// Shown on the activity-level FragmentManager with no tag; this fragment was
					// passed to it as the date-set listener.
					dialog.Show(FragmentManager, null);
				};

				imgClearDate.Click += delegate(object sender, System.EventArgs args) {

					// Clear Labels & Set Value To UTC Now
					editTextDateDialog.Text = String.Empty;
					editTextDateDialog.Hint = "click here";
						
					// Make Sure UserValues Are Cleared
					app.FormValues.Remove (pickerNode.ID);

					dateToSet = DateTime.Now;
				};

				// Check Pinning Status
				this.CheckPinning ();

				// Fragment Tag Allows Stored Views To Be Restored Without Re-Evaluating JS
				FragmentViewTag viewTag = new FragmentViewTag (this.node, this.tagName);
				this.fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (viewTag);
			}

			// Continue Rendering View
			return fragmentView;
		}

		public void SetUpView()
		{
			// Find Controls
			this.title = this.fragmentView.FindViewById<TextView> (Resource.Id.title);
			this.editTextDateDialog = this.fragmentView.FindViewById<EditText> (Resource.Id.editTextDateDialog);
			this.imgClearDate = this.fragmentView.FindViewById<ImageView> (Resource.Id.imgViewClearDate);

			// Set Labels
			title.Text = this.node.Name;

			// Set Up Cell Styles
			BrowserViewHelper.CellStyle cellStyles = new BrowserViewHelper.CellStyle (this.node);
			BrowserViewHelper.SetContainerStyles (this.activity, cellStyles, this.fragmentView, this.node.ID, this.parentWidthPx);

			// Check Hide Label Flag
			if (this.node.Tags != null &&  this.node.Tags.ContainsKey ("Style.Cell.HideLabel")) {
				this.title.Visibility = ViewStates.Gone;
			} 

			// Setup Colors

			string strBodyTextColor = string.Empty;
			if (!string.IsNullOrEmpty (this.activity.styleBodyForegroundColor)) {
				strBodyTextColor = this.activity.styleBodyForegroundColor;
			}

			if (!string.IsNullOrEmpty(cellStyles.strStyleCellForegroundColor))
			{
				strBodyTextColor = cellStyles.strStyleCellForegroundColor;
			}

			if (!string.IsNullOrEmpty (strBodyTextColor)) {
				Android.Graphics.Color bodyTextColor = Utilities.GetColorFromHexString (strBodyTextColor);
				this.title.SetTextColor (bodyTextColor);
				this.editTextDateDialog.SetTextColor (bodyTextColor);
			}

			// Setup Font Size
			if (!string.IsNullOrEmpty (cellStyles.strStyleCellFontSize)) {
				this.title.SetTextSize (Android.Util.ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (cellStyles.strStyleCellFontSize));
				this.editTextDateDialog.SetTextSize (Android.Util.ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (cellStyles.strStyleCellFontSize));
			}

			// Set Custom Font (If Passed In)
			try {
				if (this.node.Tags != null && this.node.Tags.ContainsKey ("Style.Cell.FontName")) {
					Typeface typeFaceCell = this.app.GetTypeFace (this.activity, this.node.Tags ["Style.Cell.FontName"] + ".ttf");
					if (typeFaceCell != null) {
						this.editTextDateDialog.SetTypeface (typeFaceCell, TypefaceStyle.Normal);
					}
				}
			} catch (Exception) { }

			// Assigned last, so the code above in this method uses node, not pickerNode.
			pickerNode = this.node as Node.FormControls.DateTimePicker;
		}

		public override void UpdateContent (INode _node)
		{
			// Update Data Object
			try { 
				this.node = _node;
				pickerNode = this.node as Node.FormControls.DateTimePicker;

				// Fragment Tag Allows Stored Views To Be Restored Without Re-Evaluating JS
				FragmentViewTag viewTag = new FragmentViewTag (this.node, this.tagName);
				this.fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (viewTag);


				// Refresh UI
				this.activity.RunOnUiThread (delegate {

					this.SetUpView ();
					this.SetUpDate ();

				});
			} catch { }
		}

		public void SetUpDate()
		{
			if (this.pickerNode != null) {
				// A node value of DateTime.MinValue means no preset date; any other value hides
				// the clear icon.
				this.dateToSet = this.pickerNode.Value;

				bool hasValue = false;
				if (dateToSet != DateTime.MinValue) {
					hasValue = true;
					this.imgClearDate.Visibility = ViewStates.Gone;
				}

				// A stored form value wins over the node's value, so a date the user picked
				// survives a redraw or resume.
				if (app.FormValues.ContainsKey (this.pickerNode.ID)) {
					string dateValue = app.FormValues [this.pickerNode.ID];
					this.dateToSet = DateTimeExtensions.ToUTCDateTime (dateValue);
					// In a custom format the "/" is replaced by the current culture's date
					// separator, so the text may not show slashes in every culture.
					this.editTextDateDialog.Text = this.dateToSet.ToString ("dd/MM/yyyy");
				} else {
					if (!hasValue) {
						dateToSet = DateTime.Now;
						this.editTextDateDialog.Hint = "click here";
					}
					else{
						this.editTextDateDialog.Text = this.dateToSet.ToString ("dd/MM/yyyy");
						// A preset date with no form entry is copied into FormValues, so an
						// untouched control still carries its preset.
						app.FormValues [this.pickerNode.ID] = this.dateToSet.ToString ("u");
					}
				}
			}
		}

		public override void OnResume ()
		{
			base.OnResume ();
			// Runs on every resume, after OnCreateView has found the controls, so a form value
			// changed while the fragment was paused is shown again.
			SetUpDate ();
		}

		public void OnDateSet(DatePicker view, int year, int monthOfYear, int dayOfMonth)
		{
			// Set Text Object

			EditText editTextDateDialog = this.fragmentView.FindViewById<EditText> (Resource.Id.editTextDateDialog);

			// When the dialog's saveUserSelection is false the pick is ignored, and the previous
			// date and text stay.
			if (dialog.saveUserSelection) {
				// monthOfYear from the Android picker starts at 0, so 0 becomes month 1 (January)
				// here.
				dateToSet = new DateTime (year, monthOfYear + 1, dayOfMonth);

				// Validate Date
				if (this.dateToSet < this.pickerNode.MinValue) {
					Android.Widget.Toast.MakeText (this.activity, this.app.Localisation.GetStringWithKey ("DateInvalidFallsBeforeText") + " " + this.pickerNode.MinValue.ToShortDateString (), ToastLength.Short).Show ();
					app.FormValues.Remove (this.pickerNode.ID);
				} else if (this.dateToSet > this.pickerNode.MaxValue) {
					Android.Widget.Toast.MakeText (this.activity, this.app.Localisation.GetStringWithKey ("DateInvalidFallsAfterText") + " " + this.pickerNode.MaxValue.ToShortDateString (), ToastLength.Short).Show ();
					app.FormValues.Remove (this.pickerNode.ID);
				} else if ((this.dateToSet >= this.pickerNode.MinValue) && (this.dateToSet <= this.pickerNode.MaxValue)) {
					app.FormValues [this.pickerNode.ID] = this.dateToSet.ToString ("u");
				}

				// Set Text
				this.Activity.RunOnUiThread (delegate { 
					// Text is shown only when the entry exists, so after a rejected date the box
					// is cleared and the hint appears.
					editTextDateDialog.Text = app.FormValues.ContainsKey (this.pickerNode.ID) ? this.dateToSet.ToString ("dd/MM/yyyy") : String.Empty;
					editTextDateDialog.Hint = "click here";
					editTextDateDialog.Invalidate ();
					view.Invalidate();
				});
			}
		}

		#region Fragment Lifecycle Overrides
		public override void OnActivityCreated (Bundle p0)
		{
			base.OnActivityCreated (p0);
		}
		#endregion
	}
}
