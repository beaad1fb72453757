/*
 * Shows a form text field whose entered text is written to app.FormValues under the node ID.
 * SetUpView styles the title and box and sets editability, line count and keyboard type from the
 * node. PopulateEditText fills the box from the form value or the node's default, on creation and
 * on each resume. While the box has focus, each edit is checked against the node's validation
 * regex. A match is stored, a mismatch stores an empty string and tints the box red, and with the
 * UpdateContentOnChange tag the content is re-evaluated after every edit.
 */
using System;
using System.Text.RegularExpressions;

using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Core
{
	public class Browser_FormTextBox_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		public Node.FormControls.TextBox nodeTextBox;
		public TextView textTitle;
		public EditText editText;
		private float parentWidthPx = 0;
		public bool updateContentOnChange = false;

		public static Browser_FormTextBox_Fragment newInstance (INode _node, string _tagName, float _parentWidthPx = 0)
		{
			return new Browser_FormTextBox_Fragment () { node = _node, tagName = _tagName, parentWidthPx = _parentWidthPx };
		}

		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			activity = (ABS_Browser_Activity)_activity;
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)activity.Application;

			var layout = new LinearLayout (activity) { Orientation = Orientation.Vertical };
			textTitle = new TextView (activity);
			editText = new EditText (activity);
			layout.AddView (textTitle);
			layout.AddView (editText);
			fragmentView = layout;

			RestoreStateFromBundle (bundle, app);

			if (node != null) {
				nodeTextBox = node as Node.FormControls.TextBox;
				SetUpView ();
				PopulateEditText ();

				updateContentOnChange = node.HasTag ("Style.FormControl.UpdateContentOnChange");

				editText.FocusChange += (sender, e) => {
					// Records this control as the focused one in the app; losing focus does not
					// clear it.
					if (e.HasFocus)
						app.FormControlWithFocusID = nodeTextBox.ID;
				};

				editText.AfterTextChanged += (sender, e) => {
					// Text set by code while the box lacks focus does not go through validation or
					// storage here.
					if (!editText.HasFocus)
						return;
					// Example: with regex ^\d{4}$, typing "12a4" stores an empty string and tints
					// the box red, while emptying the box stores an empty value without adding a
					// tint.
					if (string.IsNullOrEmpty (nodeTextBox.ValidationRegex) || Regex.IsMatch (editText.Text, nodeTextBox.ValidationRegex, RegexOptions.IgnoreCase)) {
						app.FormValues [nodeTextBox.ID] = editText.Text;
						// Background may be null, hence ?.; a null filter removes the red tint.
						editText.Background?.SetColorFilter (null);
					} else {
						app.FormValues [nodeTextBox.ID] = string.Empty;
						if (editText.Text.Length > 0)
							editText.Background?.SetColorFilter (Color.Red, PorterDuff.Mode.SrcAtop);
					}
					if (updateContentOnChange)
						ReevaluateJavascriptContentOnChange ();
				};

				CheckPinning ();
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (new FragmentViewTag (node, tagName));
			}

			return fragmentView;
		}

		public void SetUpView ()
		{
			BrowserViewHelper.CellStyle cellStyles = new BrowserViewHelper.CellStyle (node);
			BrowserViewHelper.SetContainerStyles (activity, cellStyles, fragmentView, node.ID, parentWidthPx);

			textTitle.Text = node.Name;
			// The node name doubles as the hint, so it still shows when the label is hidden.
			editText.Hint = node.Name;
			if (cellStyles.strStyleCellHideLabel == "1")
				textTitle.Visibility = ViewStates.Gone;

			string foregroundColour = string.IsNullOrEmpty (cellStyles.strStyleCellForegroundColor) ? activity.styleBodyForegroundColor : cellStyles.strStyleCellForegroundColor;
			if (!string.IsNullOrEmpty (foregroundColour)) {
				textTitle.SetTextColor (Utilities.GetColorFromHexString (foregroundColour));
				editText.SetTextColor (Utilities.GetColorFromHexString (foregroundColour));
			}
			if (node.HasTag ("Style.Cell.HintTextColor"))
				editText.SetHintTextColor (Utilities.GetColorFromHexString (node.GetTag ("Style.Cell.HintTextColor")));
			if (!string.IsNullOrEmpty (cellStyles.strStyleCellFontSize)) {
				textTitle.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (cellStyles.strStyleCellFontSize));
				editText.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (cellStyles.strStyleCellFontSize));
			}
			if (node.HasTag ("Style.Cell.FontName")) {
				// ".ttf" is appended to the font name; if GetTypeFace returns null, the default
				// face stays.
				Typeface typeface = app.GetTypeFace (activity, node.GetTag ("Style.Cell.FontName") + ".ttf");
				if (typeface != null)
					editText.SetTypeface (typeface, TypefaceStyle.Normal);
			}

			editText.Enabled = !nodeTextBox.ReadOnly;
			// Lines of 1 or less leaves the box's default line setting.
			if (nodeTextBox.Lines > 1) {
				editText.SetSingleLine (false);
				editText.SetLines (nodeTextBox.Lines);
			}

			// A null or unknown StringType falls to the default case, plain text.
			switch (nodeTextBox.StringType) {
			case "Numeric":
				editText.InputType = InputTypes.ClassNumber;
				break;
			case "Email":
				editText.InputType = InputTypes.ClassText | InputTypes.TextVariationEmailAddress | InputTypes.TextFlagNoSuggestions;
				break;
			case "Uppercase":
				editText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapCharacters;
				break;
			default:
				editText.InputType = InputTypes.ClassText;
				break;
			}

			// Checked after the switch, so Password replaces any StringType input type, Numeric
			// included.
			if (nodeTextBox.Password) {
				editText.InputType = InputTypes.ClassText | InputTypes.TextVariationPassword | InputTypes.TextFlagNoSuggestions;
				editText.TransformationMethod = PasswordTransformationMethod.Instance;
			}
		}

		// The form value wins over the node's own Value, and a shown value is always in the form;
		// a form value that is gone (Forms.ClearCache) clears the box.
		public void PopulateEditText ()
		{
			string value;
			// Example: a stored "" with node Value "x" shows and stores "x"; a stored "" with an
			// empty node Value leaves the box's text untouched.
			bool stored = app.FormValues.TryGetValue (nodeTextBox.ID, out value);
			if (!stored || string.IsNullOrWhiteSpace (value))
				value = nodeTextBox.Value;
			if (!string.IsNullOrWhiteSpace (value)) {
				editText.Text = value;
				app.FormValues [nodeTextBox.ID] = value;
			} else if (!stored)
				editText.Text = string.Empty;
		}

		public override void OnResume ()
		{
			base.OnResume ();
			// nodeTextBox is null when the node was missing or of another type; then there is
			// nothing to fill.
			if (nodeTextBox != null)
				PopulateEditText ();
		}

		public override void UpdateContent (INode _node)
		{
			// Only restyles; the text is not refilled here but on the next resume.
			try {
				node = _node;
				nodeTextBox = node as Node.FormControls.TextBox;
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (new FragmentViewTag (node, tagName));
				activity.RunOnUiThread (() => SetUpView ());
			} catch {
			}
		}
	}
}
