/*
 * Shows a form field whose value is a contact detail, with a title, the current value and a pick
 * button. The button starts ContactActivity with the node's ID. That activity opens the system
 * contact picker and, on success, shows ContactDetailFragment for the chosen contact. When this
 * fragment resumes with app.closingContactPicker set, it clears the flag and checks the stored
 * value against the node's validation regex. UpdateContent swaps in a new node and restyles the
 * view on the UI thread.
 */
using System.Text.RegularExpressions;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Support.V7.App;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Core
{
	public class Browser_FormContactPicker_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		public Node.FormControls.ContactPicker nodeContactPicker;
		public TextView textTitle;
		public TextView textValue;
		public Button buttonPick;
		/// <summary>
		/// Width passed on to SetContainerStyles; it stays 0 when the caller gives none.
		/// </summary>
		private float parentWidthPx = 0;

		public static Browser_FormContactPicker_Fragment newInstance (INode _node, string _tagName, float _parentWidthPx = 0)
		{
			return new Browser_FormContactPicker_Fragment () { node = _node, tagName = _tagName, parentWidthPx = _parentWidthPx };
		}

		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			// OnCreateView and SetUpView read activity, so it must be set here; a host of another
			// type makes this cast throw.
			activity = (ABS_Browser_Activity)_activity;
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)activity.Application;

			var layout = new LinearLayout (activity) { Orientation = Orientation.Vertical };
			textTitle = new TextView (activity);
			textValue = new TextView (activity);
			buttonPick = new Button (activity);
			layout.AddView (textTitle);
			layout.AddView (textValue);
			layout.AddView (buttonPick);
			fragmentView = layout;

			// Runs before the node check, so any state it restores is in place for the setup
			// below.
			RestoreStateFromBundle (bundle, app);

			if (node != null) {
				// as gives null for a node of another type; OnResume then returns early and shows
				// no value.
				nodeContactPicker = node as Node.FormControls.ContactPicker;
				SetUpView ();
				buttonPick.Click += (sender, e) => {
					var intent = new Intent (activity, typeof(ContactActivity));
					// The node ID travels as the NodeID extra, and ContactActivity hands it on to
					// ContactDetailFragment.
					intent.PutExtra ("NodeID", node.ID);
					activity.StartActivity (intent);
				};
				CheckPinning ();
				// The wrapper lets the managed FragmentViewTag sit in Android's View.Tag, which
				// holds Java objects.
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (new FragmentViewTag (node, tagName));
			}

			return fragmentView;
		}

		public void SetUpView ()
		{
			BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle (node);
			BrowserViewHelper.SetContainerStyles (activity, cellStyle, fragmentView, node.ID, parentWidthPx);

			textTitle.Text = node.Name;
			buttonPick.Text = string.IsNullOrEmpty (node.Subtitle) ? node.Name : node.Subtitle;
			// Only the exact string "1" hides the label.
			if (cellStyle.strStyleCellHideLabel == "1")
				textTitle.Visibility = ViewStates.Gone;
			// The cell colour wins and the activity's body colour is the fallback; if both are
			// empty, the default text colours stay.
			string foregroundColour = string.IsNullOrEmpty (cellStyle.strStyleCellForegroundColor) ? activity.styleBodyForegroundColor : cellStyle.strStyleCellForegroundColor;
			if (!string.IsNullOrEmpty (foregroundColour)) {
				textTitle.SetTextColor (Utilities.GetColorFromHexString (foregroundColour));
				textValue.SetTextColor (Utilities.GetColorFromHexString (foregroundColour));
			}
			if (!string.IsNullOrEmpty (cellStyle.strStyleCellFontSize))
				textTitle.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (cellStyle.strStyleCellFontSize));
		}

		// ContactDetailFragment leaves the chosen detail in the form values and raises
		// closingContactPicker; a detail that fails the node's validation is dropped.
		public override void OnResume ()
		{
			base.OnResume ();
			if (nodeContactPicker == null)
				return;

			string value;
			// TryGetValue leaves value null when nothing is stored, which shows as empty text
			// below.
			app.FormValues.TryGetValue (nodeContactPicker.ID, out value);
			// The flag is cleared at once, so only the first resume after a pick validates; later
			// resumes just show the stored value.
			if (app.closingContactPicker) {
				app.closingContactPicker = false;
				// Example: value "abc" against regex ^\d+$ fails even ignoring case, so the entry
				// is removed and the failure message is toasted. An empty value or an empty regex
				// skips the check.
				if (!string.IsNullOrEmpty (value) && !string.IsNullOrEmpty (nodeContactPicker.ValidationRegex) && !Regex.IsMatch (value, nodeContactPicker.ValidationRegex, RegexOptions.IgnoreCase)) {
					app.FormValues.Remove (nodeContactPicker.ID);
					value = null;
					Toast.MakeText (activity, nodeContactPicker.ValidationRegexFailureMessage, ToastLength.Long).Show ();
				}
			}
			textValue.Text = value ?? string.Empty;
		}

		public override void UpdateContent (INode _node)
		{
			// Exceptions are swallowed. A call before the view exists still updates node and
			// nodeContactPicker but leaves the view as it was.
			try {
				node = _node;
				nodeContactPicker = node as Node.FormControls.ContactPicker;
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (new FragmentViewTag (node, tagName));
				// SetUpView touches views, so it runs on the UI thread whichever thread calls
				// UpdateContent.
				activity.RunOnUiThread (() => SetUpView ());
			} catch {
			}
		}

		/// <summary>
		/// Asks the system for a contact, then shows its details in ContactDetailFragment, which
		/// closes this screen once a detail is chosen.
		/// </summary>
		[Activity]
		public class ContactActivity : AppCompatActivity
		{
			const int RequestPickContact = 1;
			/// <summary>
			/// Generated ID of the frame that ContactDetailFragment is placed into.
			/// </summary>
			int containerID;

			protected override void OnCreate (Bundle savedInstanceState)
			{
				base.OnCreate (savedInstanceState);
				var container = new FrameLayout (this) { Id = View.GenerateViewId () };
				containerID = container.Id;
				SetContentView (container);
				// Only on first creation, so a recreated activity does not open the contact picker
				// a second time.
				if (savedInstanceState == null)
					StartActivityForResult (new Intent (Intent.ActionPick, ContactsContract.Contacts.ContentUri), RequestPickContact);
			}

			protected override void OnActivityResult (int requestCode, Result resultCode, Intent data)
			{
				base.OnActivityResult (requestCode, resultCode, data);
				// A cancel, or a result without a contact URI, closes the activity having stored
				// nothing.
				if (resultCode != Result.Ok || data == null || data.Data == null) {
					Finish ();
					return;
				}
				// Intent here is this activity's own launch intent, which carries the NodeID
				// extra. CommitAllowingStateLoss lets the commit go through even if the activity's
				// state was already saved.
				SupportFragmentManager.BeginTransaction ()
					.Replace (containerID, ContactDetailFragment.newInstance (data.Data, Intent.GetStringExtra ("NodeID")))
					.CommitAllowingStateLoss ();
			}
		}
	}
}
