/*
 * Renders one text-box form control as an EditText with a small progress spinner, and keeps
 * app.FormValues in step with what the user types. newInstance records the node and sizing.
 * OnCreateView builds the views, styles them from the node and its tags in SetUpView, and then
 * attaches the text-change handler. When the node carries autocomplete tags, a text change starts
 * a one-shot timer. The timer's callback fetches nodes from the postback URI, stores them and, in
 * a CycleHireActivity, refreshes that activity's list. OnResume refills the box from FormValues.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Text;
using Android.Views;
using Android.Widget;
using System.Text.RegularExpressions;
using Android.Graphics;
using Android.Util;
using Android.Text.Method;
using System.Timers;
using System.Linq;
using Java.Math;
namespace Core
{
	public class TextBoxFragment_v2 : BaseFragment_v2
	{
		public Node.FormControls.TextBox nodeTextBox;
		EditText editText;
		public ProgressBar progressBar;
		public LinearLayout layoutProgressBar;
		public LinearLayout layoutEditText;

		bool isAutoComplete = false;
		/// <summary>
		/// Prevents overlapping fetches: a timer tick while a request is in flight does nothing. It
		/// is reset on success, on an exception and in the failure callback.
		/// </summary>
		bool isGettingResults = false;
		int autoCompleteDelay = 1;
		Timer timerAutoComplete;
		/// <summary>
		/// The last text seen by the change handler, so the timer starts only when the text really
		/// differs.
		/// </summary>
		string inputtedValue = string.Empty;
		bool isInToolbar;

		public TextBoxFragment_v2 ()
		{
		}

		public static TextBoxFragment_v2 newInstance (INode node, float parentRowWidth, int nodePercentageWidth, bool isInToolbar = false)
		{
			var textBoxFragment_v2 = new TextBoxFragment_v2 {
				node = node,
				rowWidth = parentRowWidth,
				nodePercentageWidth = nodePercentageWidth,
				isInToolbar = isInToolbar
			};

			return textBoxFragment_v2;
		}

		public override void OnSaveInstanceState (Bundle savedInstanceState)
		{
			base.OnSaveInstanceState (savedInstanceState);
		}

		public override void OnAttach (Context context)
		{
			base.OnAttach (context);
		}

		public override void OnActivityCreated (Bundle savedInstanceState)
		{
			base.OnActivityCreated (savedInstanceState);
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = base.InitialiseBaseLayout (inflater, container, savedInstanceState);

			// Any exception while building is swallowed, and the partly built view is still
			// returned.
			try {
				nodeTextBox = node as Node.FormControls.TextBox;

				layoutEditText = new LinearLayout (this.Context);
				editText = new EditText (this.Context);

				layoutEditText.AddView (editText);
				layoutInner.AddView (layoutEditText);

				layoutProgressBar = new LinearLayout (this.Context);
				progressBar = new ProgressBar (this.Context);
				layoutProgressBar.AddView (progressBar);
				layoutInner.AddView (layoutProgressBar);

				// SetUpView fills the box before the AfterTextChanged handler below is attached,
				// so that first fill does not run the handler.
				SetUpView ();

				// AUTOCOMPLETE - If we have an AutoCompleteParentID and a PostbackUri set up the necessary objects ready for the TextChanged Event
				if (node.Tags != null && node.Tags.ContainsKey ("Style.Cell.AutoCompleteParentID") && node.Tags.ContainsKey ("Style.Cell.PostbackUri")) {
					isAutoComplete = true;


					if (node.Tags.ContainsKey ("Style.Cell.AutoCompleteDelay")) {
						// The delay is in seconds: "3" gives a 3000 ms interval, and a non-numeric
						// value falls back to 1 second.
						var isParsed = int.TryParse (node.Tags ["Style.Cell.AutoCompleteDelay"], out autoCompleteDelay);

						if (!isParsed)
							autoCompleteDelay = 1;
					}

					var strQuery = node.Tags ["Style.Cell.PostbackUri"];
					timerAutoComplete = new Timer ();
					timerAutoComplete.Interval = autoCompleteDelay * 1000; // 1 second default unless otherwise specified
					timerAutoComplete.Elapsed += delegate {
						// Disabling the timer on entry makes each Start produce a single tick.
						// System.Timers raises Elapsed on a pool thread, which is why view changes
						// go through RunOnUiThread.
						timerAutoComplete.Enabled = false;

						if (!isGettingResults) {
							isGettingResults = true;

							(this.Activity).RunOnUiThread (() => {
								progressBar.Visibility = ViewStates.Visible;
							});

							NodeFactory.FetchNodesWithPartUri (this.Activity, strQuery, async results => {
								try {


									if (results != null && results.Count () > 0) {
										// Fetched nodes replace any stored nodes that have the
										// same IDs.
										app.NodeStore.Add (results, allowOverwrite: true);

										var earlyNodeIDs = new List<string> ();
										earlyNodeIDs.Add (node.ID);

										(this.Activity).RunOnUiThread (() => {
											progressBar.Visibility = ViewStates.Invisible;
										});



										if (baseActivity.GetType () == typeof(CycleHireActivity)) {
											var activity = (CycleHireActivity)baseActivity;

											// Passes every result after the first, together with a
											// list holding only this node's ID.
											activity.RefreshSingleList (results.Skip (1), earlyNodeIDs);
										}


									}


									(this.Activity).RunOnUiThread (() => {
										progressBar.Visibility = ViewStates.Invisible;
									});
									isGettingResults = false;
									timerAutoComplete.Stop ();
								} catch {
									(this.Activity)?.RunOnUiThread (() => {
										progressBar.Visibility = ViewStates.Invisible;
									});
									isGettingResults = false;
									timerAutoComplete.Stop ();
								}
							}, ex => {
								(this.Activity)?.RunOnUiThread (() => {
									progressBar.Visibility = ViewStates.Invisible;
								});
								isGettingResults = false;
								timerAutoComplete.Stop ();
							});
						}
					};
				}

				editText.AfterTextChanged += (sender, e) => {
					if (editText.HasFocus) { // We only want to update the app.FormValues if the Textbox has changed due to user input.
					// if we changed it programatically then we dont.

						if (editText.SelectionEnd < 0)
							editText.SetSelection (editText.Text.Length);

						// The validation regex is case-insensitive, and IsMatch succeeds on a
						// match anywhere in the text unless the pattern is anchored, so "\d"
						// accepts "a1". Failing text is tinted red and stored as an empty string,
						// so invalid input never reaches FormValues from here.
						if (!String.IsNullOrEmpty (nodeTextBox.ValidationRegex)) {

							Regex regex = new Regex (nodeTextBox.ValidationRegex, RegexOptions.IgnoreCase);

							if (regex.IsMatch (editText.Text)) {
								app.FormValues [nodeTextBox.ID] = editText.Text;
								editText.Background.SetColorFilter(null);
							} else {
								editText.Background.SetColorFilter(Android.Graphics.Color.Red, PorterDuff.Mode.SrcAtop);
								app.FormValues [nodeTextBox.ID] = String.Empty;
							}

							// Empty text drops the red tint, even though an empty value was
							// stored.
							if (editText.Text.Length == 0)
								editText.Background.SetColorFilter(null);

						} else {
							app.FormValues [nodeTextBox.ID] = editText.Text;
						}
					}

					// This check sits outside the focus test, so programmatic changes, such as the
					// text set in PopulateEditTextOnResume, can also start the timer when the text
					// differs.
					if (isAutoComplete) {
						editText.SetSingleLine (true);

						if (this.inputtedValue != editText.Text)
							timerAutoComplete.Start ();
					}
					this.inputtedValue = editText.Text;
				};
			} catch { }

			return view;
		}

		public override void OnResume ()
		{
			base.OnResume ();

			PopulateEditTextOnResume ();
		}

		public
		void SetUpView ()
		{
			// Each dp size is converted to pixels as dp × density + 0.5, truncated. OneDP holds 56
			// dp, so at density 2.0 it is 56 × 2 + 0.5 = 112.5, giving 112 px.
			int OneDP = (int)(56 * this.Activity.Resources.DisplayMetrics.Density + 0.5f);
			int FourtyDP = (int)(40 * this.Activity.Resources.DisplayMetrics.Density + 0.5f);

			int TwoHundretAndTwentyDp = (int)(220 * this.Activity.Resources.DisplayMetrics.Density + 0.5f);

			// progressBar
			var progressBarLayoutParams = new RelativeLayout.LayoutParams (OneDP, OneDP);
			// The spinner's container sits at the right, vertically centred and 56 dp square. The
			// spinner itself is 40 dp with 10 dp of right padding, and stays hidden until a fetch
			// begins.
			progressBarLayoutParams.AddRule (LayoutRules.CenterVertical);
			progressBarLayoutParams.AddRule (LayoutRules.AlignParentRight);
			layoutProgressBar.SetGravity (GravityFlags.CenterVertical);
			layoutProgressBar.LayoutParameters = progressBarLayoutParams;
			layoutProgressBar.SetPadding (0, 0, 0, 0);

			var editProgressBarLayoutParams = new LinearLayout.LayoutParams (FourtyDP, FourtyDP);
			progressBar.LayoutParameters = editProgressBarLayoutParams;
			progressBar.SetPadding (0, 0, (int)(10 * this.Activity.Resources.DisplayMetrics.Density + 0.5f), 0);
			progressBar.Visibility = ViewStates.Invisible;

			// editText
			var editTextlayoutParams = new RelativeLayout.LayoutParams (TwoHundretAndTwentyDp, OneDP);
			// The edit area is 220 dp wide and 56 dp tall.
			editTextlayoutParams.AddRule (LayoutRules.CenterVertical);
			layoutEditText.SetGravity (GravityFlags.CenterVertical);
			layoutEditText.LayoutParameters = editTextlayoutParams;

			// 15 sp is the default text size, and a Style.Cell.FontSize tag replaces it below.
			editText.SetTextSize (ComplexUnitType.Sp, 15);
			editText.Hint = node.Name;

			if (node.HasTags ()) {

				if (node.Tags.ContainsKey ("Style.Cell.CenterVertically")) {
					layoutInner.SetVerticalGravity (GravityFlags.CenterVertical);
				}

				// Style.Cell.ForegroundColour
				if (node.Tags.ContainsKey ("Style.Cell.ForegroundColour")) {
					var foreGroundColor = Utilities.GetColorFromHexString (node.Tags ["Style.Cell.ForegroundColour"]);
					editText.SetTextColor (foreGroundColor);
				}

				// Style.Cell.FontSize
				if (node.Tags.ContainsKey ("Style.Cell.FontSize")) {
					editText.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (node.Tags ["Style.Cell.FontSize"]));
				}

				// Style.Cell.FontName
				if (node.Tags.ContainsKey ("Style.Cell.FontName")) {
					// We have a Custom Font defined in the Tags.

					try {
						var app = (CoreApplication)this.Activity.Application;

						// ".ttf" is appended to the tag value, so a value X loads X.ttf. If
						// loading fails, the error is swallowed and the default typeface stays.
						var typeFace = app.GetTypeFace (this.Activity, (node.Tags ["Style.Cell.FontName"] + ".ttf"));

						if (typeFace != null) {
							editText.SetTypeface (typeFace, TypefaceStyle.Normal);
						}
					} catch {
					}
				}
			}

			//ReadOnly - Default value is false
			if (nodeTextBox.ReadOnly) {
				editText.Enabled = false;

			} else {
				editText.Enabled = true;
			}

			//Lines - Default value is 1 (single line)
			if (nodeTextBox.Lines > 1) {
				editText.SetLines (nodeTextBox.Lines);
				editText.SetSingleLine (false);
			}

			//StringType - Default value is Text
			if (nodeTextBox.StringType != null) {
				// An unrecognised StringType leaves the InputType unchanged, and a null StringType
				// means plain text.
				switch (nodeTextBox.StringType) {

				case "Text":
					editText.InputType = InputTypes.ClassText;
					break;

				case "Numeric":
					editText.InputType = InputTypes.ClassNumber;
					break;

				case "Email":
					editText.InputType = InputTypes.ClassText | InputTypes.TextVariationEmailAddress | InputTypes.TextFlagNoSuggestions;
					break;

				case "Uppercase":
					editText.Text = editText.Text.ToUpper ();
					editText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapCharacters;
					break;

				default:
					break;
				}

			} else {
				editText.InputType = InputTypes.ClassText;
			}

			//Password - Default value is false
			if (nodeTextBox.Password) {
				// This runs after the StringType switch, so a password box always ends up with the
				// password input type, whatever StringType said.
				editText.TransformationMethod = PasswordTransformationMethod.Instance;
				editText.InputType = InputTypes.ClassText | InputTypes.TextVariationPassword | InputTypes.TextFlagNoSuggestions;
			} else {
				editText.TransformationMethod = null;
			}

			var cnt = editText.Text.Length;
			editText.SetSelection (cnt, cnt);
			PopulateEditText ();

			if (isInToolbar) {
				// -1 is MATCH_PARENT, so in a toolbar the inner layout spans the full width at 56
				// dp tall, with no margins or padding.
				var layoutParams = new RelativeLayout.LayoutParams (-1, OneDP);

				layoutParams.SetMargins (0, 0, 0, 0);
				layoutInner.LayoutParameters = layoutParams;
				layoutInner.SetPadding (0, 0, 0, 0);
				layoutInner.SetVerticalGravity (GravityFlags.CenterVertical);

				if (baseActivity != null && baseActivity.GetType () == typeof(CycleHireActivity)) {
					var activity = (CycleHireActivity)baseActivity;

					if (activity.toolbarBackgroundColour != null) {
						// In a CycleHireActivity with a toolbar colour, the box takes that
						// background with white text and underline and a light-grey hint.
						layoutInner.SetBackgroundColor (Color.ParseColor (activity.toolbarBackgroundColour));
						editText.SetHintTextColor (Color.LightGray);
						editText.SetTextColor (Color.White);
						editText.Background.SetColorFilter(Color.White, PorterDuff.Mode.SrcIn);
					}
				}
			}

		}

		/// <summary>
		/// Fills the box from FormValues, falling back to the node's Value when the stored value is
		/// missing, empty or whitespace only. Any non-blank result is then written back to
		/// FormValues. For example, a stored "  " with Value "abc" shows "abc" and stores it.
		/// </summary>
		public
		void PopulateEditText ()
		{
			// Try Populate textbox from FormValues, but if we don't have a Value then default back to the Node Value
			var textBoxValue = this.app.FormValues.ContainsKey (nodeTextBox.ID) ? this.app.FormValues [nodeTextBox.ID] : String.Empty;

			if (!String.IsNullOrWhiteSpace (textBoxValue)) {
				editText.Text = textBoxValue;
			} else {
				if (!String.IsNullOrEmpty (nodeTextBox.Value)) {
					editText.Text = nodeTextBox.Value;
				}
			}

			// If we have text at this stage then make sure the FormValues are up to date.
			if (!String.IsNullOrWhiteSpace (editText.Text)) {
				app.FormValues [nodeTextBox.ID] = editText.Text;
			}
		}

		/// <summary>
		/// Unlike PopulateEditText, this never falls back to the node's Value. It writes back only
		/// when FormValues already holds a key for this box.
		/// </summary>
		public
		void PopulateEditTextOnResume ()
		{
			// Try Populate textbox from FormValues
			var textBoxValue = this.app.FormValues.ContainsKey (nodeTextBox.ID) ? this.app.FormValues [nodeTextBox.ID] : String.Empty;

			if (!String.IsNullOrWhiteSpace (textBoxValue)) {
				editText.Text = textBoxValue;
			}

			// If we have text at this stage then make sure the FormValues are up to date.
			if (this.app.FormValues.ContainsKey (nodeTextBox.ID) && !String.IsNullOrWhiteSpace (editText.Text)) {
				app.FormValues [nodeTextBox.ID] = editText.Text;
			}
		}

	}
}
