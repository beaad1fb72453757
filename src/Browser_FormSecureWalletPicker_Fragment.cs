/*
 * Shows a secure-wallet picker as a spinner. Its first two entries are the localised PleaseSelect
 * and AddNew, followed by the saved wallet items of the node's ItemType. SetUpView styles the
 * title and resolves the foreground and hint colours. PopulatePicker reloads the items from
 * SecureWalletItemRepository and rebinds the adapter on every OnResume and after UpdateContent.
 * Picking AddNew while connected asks for a GetWalletAdditionForm node ID and opens it in a new
 * browser activity. Picking a wallet item stores its JSON in app.FormValues under the picker's
 * node ID.
 */
using System.Collections.Generic;
using Android.App;
using Core.Json;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;

namespace Core
{
	public class Browser_FormSecureWalletPicker_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		private float parentWidthPx;
		public Node.FormControls.SecureWalletPicker nodeSecureWalletPicker;
		public TextView textTitle;
		public Spinner spinnerFormSecureWalletPicker;
		/// <summary>
		/// Spinner position minus 2 indexes this list, because the two fixed entries come first.
		/// </summary>
		public IList<SecureWalletItem> secureWalletItems;
		/// <summary>
		/// Maps display names to wallet JSON, with the two fixed entries mapped to empty strings.
		/// </summary>
		public Dictionary<string,string> dictAdapterWalletItems;
		public string foregroundColour;
		/// <summary>
		/// Falls back to the foreground colour when the node has no hint colour tag.
		/// </summary>
		public string hintColour;



		public Browser_FormSecureWalletPicker_Fragment ()
		{
		}

		public static Browser_FormSecureWalletPicker_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0)
		{ 
			Browser_FormSecureWalletPicker_Fragment fragment = new Browser_FormSecureWalletPicker_Fragment();
			fragment.node = _node;
			fragment.tagName = _tagName;
			fragment.parentWidthPx = _parentWidthPx;
			return fragment;
		}

		public override void OnAttach (Android.App.Activity _activity)
		{
			base.OnAttach (_activity);
			this.activity = (ABS_Browser_Activity)_activity;
		}

		public override Android.Views.View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			this.app = (CoreApplication)this.Activity.Application;

			// Reuses the list-box layout, so the title and spinner are found by that layout's IDs.
			fragmentView = inflater.Inflate(Resource.Layout.Browser_FormListBox_Fragment, container, false);

			// Restore State From Bundle
			this.RestoreStateFromBundle(bundle, app);

			if (node != null)
			{

				this.nodeSecureWalletPicker = node as Node.FormControls.SecureWalletPicker;
				// Captured by the handler below. It stays false through the first ItemSelected
				// event, which the spinner raises for its initial selection, so that event neither
				// opens AddNew nor stores a value.
				bool hasSpinnerHasLoaded = false;

				// SetUpView assigns the spinner field, which the Prompt and the handler below rely
				// on.
				this.SetUpView();

				// Set the text for the title and hidden fields
				this.spinnerFormSecureWalletPicker.Prompt = node.Name;

				// Create the adapter
				this.dictAdapterWalletItems = new Dictionary<string, string>();

				// Add default options
				this.dictAdapterWalletItems.Add (this.app.Localisation.GetStringWithKey ("PleaseSelect"), string.Empty);
				// The dictionary is created here because PopulatePicker clears it. It must exist
				// before OnResume runs PopulatePicker.
				this.dictAdapterWalletItems.Add (this.app.Localisation.GetStringWithKey ("AddNew"), string.Empty);

				// Add a event handler to the picker
				this.spinnerFormSecureWalletPicker.ItemSelected += (object sender, AdapterView.ItemSelectedEventArgs e) => {

					// Position 0 is PleaseSelect and is ignored.
					if (hasSpinnerHasLoaded && e.Position != 0)
					{
						// Position 1 is AddNew. Whatever the connection state, the spinner is set
						// back to position 0, which raises a position-0 selection that this
						// handler ignores.
						if (e.Position == 1)
						{
							if (Utilities.DeviceIsConnected(this.activity) == Utilities.DeviceConnectionStatus.Connected)
							{
								var requestParams = new Dictionary<string, string>();
								requestParams.Add("InitType", "GetWalletAdditionForm");
								requestParams.Add("SecureWalletPickerItemType", this.nodeSecureWalletPicker.ItemType);

								NavigationProcessor.GetNodeIDForNavAction(requestParams, this.activity, (strNodeID) => {
									this.activity.RunOnUiThread(()=> {
										// The activity opens the addition form with NewTask added.
										// The spinner is reset on the UI thread once the activity
										// starts.
										Intent intentNewActivity = new Intent();
										intentNewActivity.SetClass(this.activity, typeof(ABS_Browser_Activity));
										intentNewActivity.AddFlags(ActivityFlags.NewTask);
										intentNewActivity.PutExtra("NodeID", strNodeID);
										this.activity.StartActivity(intentNewActivity);

										// Set the spinner back to selecting none
										this.spinnerFormSecureWalletPicker.SetSelection(0);
									});
								});
							}
							else if (Utilities.DeviceIsConnected(this.activity) == Utilities.DeviceConnectionStatus.Connecting)
							{
								Toast.MakeText(this.activity, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
								this.spinnerFormSecureWalletPicker.SetSelection(0);
							}
							else
							{
								Toast.MakeText(this.activity, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
								this.spinnerFormSecureWalletPicker.SetSelection(0);
							}
						} 
						else if (this.secureWalletItems != null)
						{
							try
							{
								// Skips the two fixed entries; for example, position 3 stores
								// secureWalletItems[1].JSON. A failed lookup is ignored and stores
								// nothing.
								app.FormValues[this.nodeSecureWalletPicker.ID] = this.secureWalletItems[e.Position - 2].JSON;
							}
							catch {}
						}
					}

					// Set after the checks, so only the very first event is skipped.
					hasSpinnerHasLoaded = true;
				};

				// Pinning
				this.CheckPinning();

				// Set the tag so we know which node we are displaying
				FragmentViewTag tag = new FragmentViewTag (this.node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);

			}

			return fragmentView;
		}

		public void SetUpView ()
		{
			// Resources
			BrowserViewHelper.CellStyle cellStyles = new BrowserViewHelper.CellStyle (this.node);

			// Set up the container and cell borders
			BrowserViewHelper.SetContainerStyles (this.activity, cellStyles, this.fragmentView, this.node.ID, this.parentWidthPx);

			// Resources
			TextView textTitle = fragmentView.FindViewById<TextView> (Resource.Id.fragment_formfield_title);
			// Assigned to a field for the handler and PopulatePicker; the title stays a local
			// here.
			this.spinnerFormSecureWalletPicker = fragmentView.FindViewById<Spinner> (Resource.Id.fragment_formlistbox_select);

			// Set the title of the form
			textTitle.Text = this.node.Name;

			this.foregroundColour = string.Empty;
			if (!string.IsNullOrEmpty (this.activity.styleBodyForegroundColor))
			{
				this.foregroundColour = this.activity.styleBodyForegroundColor;
			}

			// Now if there is a custom forground set that
			if (!string.IsNullOrEmpty (cellStyles.strStyleCellForegroundColor))
			{
				this.foregroundColour = cellStyles.strStyleCellForegroundColor;
			}

			this.hintColour = string.Empty;
			if (this.node != null)
			{
				if (this.node.HasTags ())
				{
					if (this.node.Tags.ContainsKey ("Style.Cell.HintTextColor"))
					{
						this.hintColour = this.node.Tags ["Style.Cell.HintTextColor"];
					}
				}
			}

			// Use the foreground colour if we couldn't find a hint colour
			if (string.IsNullOrEmpty (this.hintColour))
			{
				// With no hint tag, the hint reuses the foreground colour, which may itself be
				// empty.
				this.hintColour = this.foregroundColour;
			}

			// Hidden label?
			if (!string.IsNullOrEmpty (cellStyles.strStyleCellHideLabel)) {
				// Only "1" hides the label.
				if (cellStyles.strStyleCellHideLabel == "1") {
					textTitle.Visibility = ViewStates.Gone;
				}
			}

			if (!string.IsNullOrEmpty (this.foregroundColour))
			{
				Color color = Utilities.GetColorFromHexString (this.foregroundColour);
				textTitle.SetTextColor (color);
			}

			// Font size
			if (!string.IsNullOrEmpty (cellStyles.strStyleCellFontSize)) {
				textTitle.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (cellStyles.strStyleCellFontSize));
			}

			try
			{
				// Font name plus ".ttf"; errors or a null typeface keep the default font.
				if (this.node.Tags.ContainsKey("Style.Cell.FontName"))
				{
					Typeface tf = app.GetTypeFace(activity, node.Tags["Style.Cell.FontName"] + ".ttf");
					if (tf != null)
						textTitle.SetTypeface(tf, TypefaceStyle.Normal);
				}
			}
			catch { }

		}

		public void PopulatePicker()
		{

			// Get all secure wallet items
			this.secureWalletItems = this.app.SecureWalletItemRepository.GetAllWalletItems(this.nodeSecureWalletPicker.ItemType);

			// Add wallet items
			this.dictAdapterWalletItems.Clear();
			// The fixed entries are re-added after Clear so they keep the first two positions.
			this.dictAdapterWalletItems.Add (this.app.Localisation.GetStringWithKey ("PleaseSelect"), string.Empty);
			this.dictAdapterWalletItems.Add (this.app.Localisation.GetStringWithKey ("AddNew"), string.Empty);
			// Items whose JSON is already present are skipped; a repeated name with new JSON
			// replaces the earlier mapping.
			this.secureWalletItems.ForEach(item => {
				if (!this.dictAdapterWalletItems.ContainsValue(item.JSON))
				{
					this.dictAdapterWalletItems[item.Name] = item.JSON;
				}
			});

			// Populate the picker
			var itemNames = new List<string>();
			// The name list mirrors the spinner: the two fixed entries first, then items in
			// repository order. The offset of 2 in ItemSelected depends on this order.
			itemNames.Add (this.app.Localisation.GetStringWithKey ("PleaseSelect"));
			itemNames.Add (this.app.Localisation.GetStringWithKey ("AddNew"));
			this.secureWalletItems.ForEach(item => itemNames.Add(item.Name));

			// Bind items to the list
			SpinnerAdapter<string> adaptor = new SpinnerAdapter<string>(itemNames, activity, Resource.Layout.FormSpinner_View);
			// Item text always uses the colour resource; only the hint colour follows the node's
			// styles.
			adaptor.TextColor = Resources.GetColor(Resource.Color.color_major_text_light_on_default_background);

			if (!string.IsNullOrEmpty(this.hintColour))
			{
				Color hdColor = Utilities.GetColorFromHexString(this.hintColour);
				adaptor.HintColor = hdColor;
			}
			else
			{
				adaptor.HintColor = Resources.GetColor(Resource.Color.color_major_text_light_on_default_background);
			}

			adaptor.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);

			this.spinnerFormSecureWalletPicker.Adapter = adaptor;

		}

		public override void UpdateContent(INode _node)
		{

			try {
				this.node = _node;
				this.nodeSecureWalletPicker = this.node as Node.FormControls.SecureWalletPicker;
				FragmentViewTag tag = new FragmentViewTag (this.node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);

				// Handle UI work on the Main UI thread
				this.Activity.RunOnUiThread (() => {

					// Update the view
					this.SetUpView();

					// Runs after SetUpView so it uses the freshly resolved hint colour and the
					// newly found spinner.
					this.PopulatePicker();
				});

			} catch { }

		}

		public override void OnActivityCreated (Bundle bundle)
		{
			base.OnActivityCreated (bundle);
		}

		public override void OnResume()
		{
			base.OnResume();
			// Reloads the wallet items on each resume, including when the fragment comes back
			// after the AddNew activity.
			this.PopulatePicker();
		}
	}

}
