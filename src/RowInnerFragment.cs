/*
 * Renders one row of a node-driven list as a support-library fragment. newInstance or a restored
 * bundle supplies the node, and OnCreateView inflates the row layout and calls SetUpView.
 * SetUpView applies icon, text, colour, font, price and alignment from the node's tags and cell
 * styles. OnCreateView then wires a click behaviour chosen by node type: removable bucket items
 * get a delete icon that runs the static RemoveBucketItem, form-control buttons go through
 * btnFormControlButton_Click and Submit to fetch a next node, and other nodes navigate directly.
 * Flags and messages read from tags during view creation are consulted later by the click handlers
 * and OnResume, and UpdateContent swaps in a new node and reruns SetUpView on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;
using Android.Graphics;
using Newtonsoft.Json.Linq;

namespace Core
{
	public class RowInnerFragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		/// <summary>
		/// True once the node carries a Style.Icon tag, even with an empty value; when false,
		/// SetUpView hides the left icon and the left alignment skips the icon margin.
		/// </summary>
		bool renderIcon = false;
		LinearLayout layoutTextHolder;
		ImageView icon;
		ImageView rightIcon;
		TextView txtTitle, txtSubtitleOne;
		BrowserViewHelper.CellStyle cellStyles;
		/// <summary>
		/// Width of the containing parent in pixels, passed through to SetContainerStyles; zero
		/// when the caller gives none.
		/// </summary>
		public float parentWidthPx = 0;
		/// <summary>
		/// Set by SetUpView from the Bucket.RemovableItem tag, so OnCreateView must call SetUpView
		/// before it checks this flag to show the delete icon.
		/// </summary>
		bool isBucketRemovableItem = false;
		string bucketRemovableItemBucketID = string.Empty;
		string foregroundColour = string.Empty;
		AlertDialog.Builder dialog;
		/// <summary>
		/// Read from the DisableOnClick tag; when true, Submit disables the row after a click and
		/// OnResume can re-enable it.
		/// </summary>
		bool disableOnClick = false;
		string strConfirmationMessage = string.Empty;
		/// <summary>
		/// Non-empty only when the node has a SlowRequestMessage tag; an empty value means Submit
		/// starts no timer.
		/// </summary>
		string strSlowRequestMessage = string.Empty;
		/// <summary>
		/// Created on each Submit when a slow-request message exists; it fires once after its
		/// interval and is stopped when the navigation result arrives or the fragment is destroyed.
		/// </summary>
		public System.Timers.Timer timerSlowRequestMessage;
		/// <summary>
		/// Host activity cast in OnAttach; the cast throws if the fragment is attached to any other
		/// activity type.
		/// </summary>
		private ActivityRowFragments activity;

		public RowInnerFragment ()
		{
		}
		
		/// <summary>
		/// Builds a fragment around a node and tag name; the parameterless constructor lets Android
		/// recreate it, in which case OnCreateView restores node and tag from the saved bundle.
		/// </summary>
		public static RowInnerFragment newInstance(INode _node, 
		                                           string _tagName,
		                                           float _parentWidthPx = 0,
		                                           bool actAsButton = false)
		{
			RowInnerFragment fragment = new RowInnerFragment();
			fragment.node = _node;
			fragment.tagName = _tagName;
			fragment.parentWidthPx = _parentWidthPx;
			return fragment;
		}

		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			this.activity = (ActivityRowFragments)_activity;
		}
		
		public override void OnSaveInstanceState(Bundle savedInstanceState)
		{
			// Saves the node ID, the tag name and, when present, the raw node JSON, so
			// OnCreateView can rebuild the node even if the node store no longer holds it.
			savedInstanceState.PutString("nodeID", this.node.ID);
			savedInstanceState.PutString("tagName", this.tagName);
			if (this.node.HasTags() && this.node.Tags.ContainsKey("nodeJSON"))
			{
				savedInstanceState.PutString("nodeJSON", this.node.Tags["nodeJSON"]);
			}
			base.OnSaveInstanceState(savedInstanceState);
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			this.app = (CoreApplication)((Activity)activity).Application;

			// A null node means the fragment was recreated by the system; the node is looked up by
			// saved ID first and parsed from the saved JSON second.
			if (this.node == null)
			{
				this.node = app.NodeStore.NodeWithID(bundle.GetString("nodeID"));
				if (this.node == null)
				{
					string nodeJSON = bundle.GetString("nodeJSON");
					// A parse failure is swallowed and leaves the node null, which makes the
					// method return the bare inflated layout below.
					try
					{
						var i = new JObject();
						i = JObject.Parse(nodeJSON);
						this.node = NodeFactory.GetNode(i);
					}
					catch {}
				}

			}

			if (this.tagName == null)
			{
				this.tagName = bundle.GetString("tagName"); 
			}

			this.fragmentView 				= inflater.Inflate (Resource.Layout.fragment_row_inner, container, false);
			// Without a node there is nothing to style or wire, so the empty row is returned.
			if (this.node == null)
			{
				return this.fragmentView;
			}
			this.cellStyles					= new BrowserViewHelper.CellStyle(this.node);

			BrowserViewHelper.SetContainerStyles(this.activity, cellStyles, fragmentView, node.ID, this.parentWidthPx);
			// SetUpView also sets the bucket flags read just below, so this call has to come
			// first.
			SetUpView();

			if (this.node.Tags != null && this.node.Tags.ContainsKey("DisableOnClick")) {
				this.disableOnClick = true;
			}
			if (this.node.Tags != null && this.node.Tags.ContainsKey("ConfirmationMessage")) {
				this.strConfirmationMessage = this.node.Tags["ConfirmationMessage"];
			}
			if (this.node.Tags != null && this.node.Tags.ContainsKey("SlowRequestMessage")) {
				this.strSlowRequestMessage = this.node.Tags["SlowRequestMessage"];
			}

			// Exactly one click behaviour is wired: the delete icon for bucket items, no click and
			// a hidden right icon for leaf nodes of type Node, the confirmation-and-submit path
			// for form buttons, or plain navigation for everything else.
			if (isBucketRemovableItem)
			{
				this.rightIcon.Visibility = ViewStates.Visible;
				this.rightIcon.SetImageResource (Resource.Drawable.nav_delete);
				this.rightIcon.Click += (object sender, EventArgs args) => {
					var RemoveItemAlertDialog = new Android.App.AlertDialog.Builder (this.activity);
					RemoveItemAlertDialog.SetTitle(app.Localisation.GetStringWithKey("Confirm"));
					RemoveItemAlertDialog.SetMessage (app.Localisation.GetStringWithKey ("ConfirmBucketItemDelete"));
					// Confirming runs the shared removal with this fragment as the cell to remove.
					RemoveItemAlertDialog.SetPositiveButton (app.Localisation.GetStringWithKey ("OK"), (object btn, DialogClickEventArgs e) => RemoveBucketItem (this, this.activity, this.node, this.bucketRemovableItemBucketID));

					RemoveItemAlertDialog.SetNegativeButton ("Cancel", (object btn, DialogClickEventArgs e) => {
						((AlertDialog)btn).Dismiss ();
					}); 

					RemoveItemAlertDialog.Show();

					};
			}
			else if (node.Type == "Node" && this.node.TreeMode.ToLower() == "leaf")
			{
				this.rightIcon.Visibility = ViewStates.Gone;
			}
			else if (node.Type == "Node.FormControls.Button")
			{
				fragmentView.Click += new EventHandler (btnFormControlButton_Click);
			}
			else
			{
				this.fragmentView.Click += new EventHandler  ((object sender, EventArgs e) => {
					NavigationProcessor.StartNavigationIntent (this.node, this.activity);
				});
			}

			// View.Tag takes a Java object, so the managed FragmentViewTag is wrapped; this lets
			// the node and tag name be read back from the view.
			var fvt = new FragmentViewTag(node, tagName);
            fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(fvt);
			return this.fragmentView;
		}

		// The bucket-delete flow, shared with Node_Dynamic_Fragment (ActivityRowFragments, ActivityFragment_DynamicLayout); the cell may be added straight to the activity.
		public static void RemoveBucketItem (Android.Support.V4.App.Fragment cell, DynamicFragmentHost activity, INode node, string bucketID)
		{
			CoreApplication app = (CoreApplication)activity.Application;
			// An unknown bucket ID leaves everything untouched; otherwise the node leaves both the
			// bucket and the node store before any view work.
			var appBucket = app.Buckets.FirstOrDefault(b => b.ID == bucketID);
			if (appBucket != null)
			{
				appBucket.removeItem(node.ID);
				app.NodeStore.Remove(node.ID);
				// Emptying the bucket closes the whole host activity, but the code below still
				// runs for this call.
				if (appBucket.Items.Count == 0)
				{
					activity.Finish();
				}

				// The cast assumes the cell sits inside a CoreListFragment; the result is only
				// used in the refresh callback.
				CoreListFragment parentListFragment = (CoreListFragment)cell.ParentFragment;
				// In checkout-refresh mode the row is not removed directly: a RefreshCheckout
				// request is sent, and the parent list reloads its data when the answer comes
				// back.
				if (activity.activityRemovableItemRefreshCheckout) {
			
					if (Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connected)
					{
						// With no items left there is nothing to refresh, since the activity is
						// already finishing.
						if (appBucket.Items.Count > 0)
						{
							Dictionary<string, string> navArgs = new Dictionary<string, string>()
							{
								{"InitType", "RefreshCheckout"}, 
								{"BucketID",appBucket.ID}
							};

							NavigationProcessor.GetNodeIDForNavAction(navArgs, (ICoreActivity)activity, delegate(string strNodeID) {
							
								//Hide progress view.
								((ICoreActivity)activity).HideProgress();

								//Update view data.
								parentListFragment.UpdateViewData();
							});

						}
						
					}
					else if (Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connecting) {
						Toast.MakeText(activity, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
				
					} else {
						Toast.MakeText(activity, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
				
					}
				}

				else
				{
					// Outside refresh mode the row fragment itself is removed with a fade
					// transition.
					Android.Support.V4.App.FragmentTransaction ft = cell.FragmentManager.BeginTransaction();
					ft.SetTransition((int)global::Android.App.FragmentTransit.FragmentFade);
					ft.Remove(cell);
					ft.Commit();
				}
			}
		}

		void btnFormControlButton_Click (object sender, EventArgs e)
		{			
			// A ConfirmationMessage tag puts a dialog in front of Submit; without one the click
			// submits at once.
			if (!string.IsNullOrEmpty (this.strConfirmationMessage)) {
				this.dialog = new AlertDialog.Builder (this.Activity);			
				this.dialog.SetTitle (this.app.Localisation.GetStringWithKey("AreYouSure")); //Are you sure
				this.dialog.SetMessage (this.strConfirmationMessage);
				this.dialog.SetPositiveButton (this.app.Localisation.GetStringWithKey("OK"), (object btnConfirm, DialogClickEventArgs de) => {
					this.Submit ();
				});
				this.dialog.SetNegativeButton (this.app.Localisation.GetStringWithKey("Cancel"), (object btn, DialogClickEventArgs de) => {
					((AlertDialog)btn).Dismiss ();
				}); 
				this.dialog.Show ();
			} else {

				this.Submit ();
			}

		}

		/// <summary>
		/// Sends a HandleControlClickEvent request for this control and opens whatever node the
		/// response returns; when the device is offline or still connecting, it shows a toast and
		/// sends nothing.
		/// </summary>
		public void Submit ()
		{			
			if (Utilities.DeviceIsConnected(this.activity) == Utilities.DeviceConnectionStatus.Connected)
			{
				// Disabling the view and unhooking the click stops repeated submits; OnResume
				// restores both when the app lists this node for re-enabling.
				if (this.disableOnClick) {
					fragmentView.Enabled = false;
					fragmentView.Click -= new EventHandler (btnFormControlButton_Click);
				}
				//Activity nodes could take a while to populate - after 3 seconds start showing a loading screen to the user w/ a message.
				if (!string.IsNullOrEmpty (this.strSlowRequestMessage)) {
					this.timerSlowRequestMessage = new System.Timers.Timer ();
					this.timerSlowRequestMessage.Interval = 3000;
					this.timerSlowRequestMessage.Enabled = true;
					this.timerSlowRequestMessage.Start ();
					// Elapsed runs on a thread-pool thread, so the progress dialog is touched only
					// through RunOnUiThread; stopping the timer inside the handler makes the
					// message appear at most once.
					this.timerSlowRequestMessage.Elapsed += (object tsender, System.Timers.ElapsedEventArgs te) => {
						if (this.activity != null) {
							this.activity.RunOnUiThread (() => {
								this.activity.pd.SetMessage (this.strSlowRequestMessage);
								if (!this.activity.pd.IsShowing) {							
									this.activity.pd.Show();	
								}
							});
						}
						this.timerSlowRequestMessage.Stop ();
					};
				}
				
				Dictionary<string, string> args = new Dictionary<string, string>()
				{
					{"InitType", "HandleControlClickEvent"}, 
					{"ControlNodeID", this.node.ID}
				};
		
				// The callback may run off the UI thread, hence the switch to it. The timer is
				// stopped first so a fast reply shows no loading message, and a null node leaves
				// the screen as it is.
				NavigationProcessor.GetNodeForNavAction(args, this.activity, delegate(INode _node) {
					if (this.timerSlowRequestMessage != null) {
						this.timerSlowRequestMessage.Stop ();
					}
					if (_node != null) {
						((Activity)this.activity).RunOnUiThread (() => {
							// Link nodes use the shared navigation, while any other node opens the
							// browser activity with its ID as the NodeID extra.
							if (_node is Node.Link)
							{
								NavigationProcessor.StartNavigationIntent (_node, this.activity);
							}
							else
							{
								Intent nextIntent = new Intent ();																			
								nextIntent.SetClass (this.activity, typeof(ABS_Browser_Activity));
								nextIntent.PutExtra ("NodeID", _node.ID);																				
								this.activity.StartActivity (nextIntent);
							}

						});
					} 
				});
			}
			else if (Utilities.DeviceIsConnected(this.activity) == Utilities.DeviceConnectionStatus.Connecting) {
				Toast.MakeText(this.activity, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
				
			} else {
				Toast.MakeText(this.activity, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
				
			}
		}
		
		/// <summary>
		/// Applies all per-node presentation to the already inflated view and is rerun by
		/// UpdateContent; any exception inside ends the setup at that point without being reported.
		/// </summary>
		public void SetUpView()
		{			
			try {
				//Get user interface elements
				this.layoutTextHolder	= this.fragmentView.FindViewById(Resource.Id.layout_text_holder) as LinearLayout;
				this.icon				= this.fragmentView.FindViewById (Resource.Id.left_icon) as ImageView;
				this.rightIcon			= this.fragmentView.FindViewById (Resource.Id.right_icon) as ImageView;
				this.txtTitle			= this.fragmentView.FindViewById (Resource.Id.cell_title) as TextView;
				this.txtSubtitleOne		= this.fragmentView.FindViewById (Resource.Id.cell_subtitle_One) as TextView;

				//if no bg set and it's not lollipop onwards set a bg on the view itself (lollipop+ has a ripple)
				if ((int)Build.VERSION.SdkInt < 21 && string.IsNullOrEmpty(this.cellStyles.strStyleCellMarginBackgroundColor))
				{
					this.fragmentView.SetBackgroundResource(Resource.Drawable.touch_state_background);
				}

				//Should we show an icon?
				int imgViewWidthPx      = (int)(50 * this.Activity.Resources.DisplayMetrics.Density);
				int imgViewHeightPx     = (int)(50 * this.Activity.Resources.DisplayMetrics.Density);

				if (node.Tags != null && node.Tags.ContainsKey("Style.Icon")) {

					string strStyleIcon = node.Tags ["Style.Icon"];
					if (!string.IsNullOrEmpty (strStyleIcon)) {
						//Resize icon
						if (node.Tags.ContainsKey ("Style.Icon.W") && node.Tags.ContainsKey ("Style.Icon.H")) {
							int _imgViewWidthPx = Convert.ToInt32 (node.Tags ["Style.Icon.W"]);
							// Tag sizes are in dp and rounded to the nearest pixel, e.g. a W of 40
							// at density 1.5 gives 60.5, stored as 60.
							imgViewWidthPx = (int)((_imgViewWidthPx * this.Activity.Resources.DisplayMetrics.Density) + 0.5f);
							this.icon.LayoutParameters.Width = imgViewWidthPx;

							int _imgViewHeightPx = Convert.ToInt32 (node.Tags ["Style.Icon.H"]);
							imgViewHeightPx = (int)(_imgViewHeightPx * this.Activity.Resources.DisplayMetrics.Density + 0.5f);
							this.icon.LayoutParameters.Height = imgViewHeightPx;
						}

						// The image is fetched on a background task that is started and not
						// awaited, so the row can appear before its icon image does.
						var t = new Task(async() => { await BrowserViewHelper.GetImageViewImage(this.activity, this.icon, strStyleIcon, imgViewWidthPx, imgViewHeightPx, true); });
						t.Start();

						this.icon.Visibility = ViewStates.Visible;

						//Adjust top and bottom padding of text holder, if we have an image view.
						float density = this.Activity.Resources.DisplayMetrics.Density;
						// e.g. 5 dp at density 2.0 gives 10 px of top and bottom padding.
						int paddingPx = (int) (5 * density + 0.5f);
						this.layoutTextHolder.SetPadding (0, paddingPx, 0, paddingPx);
					}

					this.renderIcon = true;
				}

				//Decide on cell colour rules. Body then cell styles.
				//Body
				if (!string.IsNullOrEmpty (this.activity.styleBodyForegroundColor)) {
					this.foregroundColour = this.activity.styleBodyForegroundColor;
				}
				//Cell
				if (!string.IsNullOrEmpty (this.cellStyles.strStyleCellForegroundColor)) {
					// The cell colour is assigned after the body colour, so it wins when both are
					// set.
					this.foregroundColour = this.cellStyles.strStyleCellForegroundColor;
				}

				//Style cell hide accessory
				if (!string.IsNullOrEmpty (this.cellStyles.strStyleCellHideAccessory) && this.cellStyles.strStyleCellHideAccessory == "1") {
					this.rightIcon.Visibility = ViewStates.Gone;
				}

				//Adjust text padding, if right_icon is GONE - margin left is 0
				if (this.rightIcon.Visibility == ViewStates.Gone) {
					var layout = (Android.Widget.RelativeLayout.LayoutParams)this.layoutTextHolder.LayoutParameters;
					layout.SetMargins (layout.LeftMargin, layout.TopMargin, 0, layout.BottomMargin);
					this.layoutTextHolder.LayoutParameters = layout;
				}

				//Should we hide the label(s)?
				if (!string.IsNullOrEmpty (this.cellStyles.strStyleCellHideLabel) && this.cellStyles.strStyleCellHideLabel == "1") {
					this.txtTitle.Visibility = ViewStates.Gone;
					this.txtSubtitleOne.Visibility = ViewStates.Gone;
				}

				//Styling Setup Fonts
				if (!string.IsNullOrEmpty (this.cellStyles.strStyleCellFontSize)) {
					this.txtTitle.SetTextSize (global::Android.Util.ComplexUnitType.Sp, 
				                          BrowserViewHelper.SetFontSizeInSp (this.cellStyles.strStyleCellFontSize));
				}
				if (!string.IsNullOrEmpty (this.cellStyles.strStyleCellSubtitleFontSize)) {
					this.txtSubtitleOne.SetTextSize (global::Android.Util.ComplexUnitType.Sp, 
					                                BrowserViewHelper.SetFontSizeInSp (this.cellStyles.strStyleCellSubtitleFontSize));
				} else if (!string.IsNullOrEmpty (this.cellStyles.strStyleCellFontSize)) {
					this.txtSubtitleOne.SetTextSize (global::Android.Util.ComplexUnitType.Sp, 
					                                BrowserViewHelper.SetFontSizeInSp (this.cellStyles.strStyleCellFontSize) - 3f);
				}

				// These two tags are read here but used by OnCreateView to choose the delete-icon
				// behaviour.
				if (node.Tags != null && node.Tags.ContainsKey ("Bucket.RemovableItem") && !string.IsNullOrEmpty (node.Tags ["Bucket.RemovableItem"])) {
					this.isBucketRemovableItem = true;
				}
				if (node.Tags != null && node.Tags.ContainsKey ("Bucket.RemovableItem.BucketID") && !string.IsNullOrEmpty (node.Tags ["Bucket.RemovableItem.BucketID"])) {
					this.bucketRemovableItemBucketID = node.Tags ["Bucket.RemovableItem.BucketID"];
				}

				//Do we need to hide the icon?
				if (!this.renderIcon) {
					this.icon.Visibility = ViewStates.Gone;
				}

				txtTitle.Text = Utilities.StripTagsCharArray (Utilities.CleanText(this.node.Name));

				//set cell text color
				if (!string.IsNullOrEmpty (this.foregroundColour)) {
					var fontColour = Utilities.GetColorFromHexString (this.foregroundColour);
					this.txtSubtitleOne.SetTextColor(fontColour);
					this.txtTitle.SetTextColor(fontColour);
				}

				if (!string.IsNullOrEmpty (node.Subtitle)) {
					this.txtSubtitleOne.Text = Utilities.StripTagsCharArray(Utilities.CleanText(this.node.Subtitle));	
				} else {
					this.txtSubtitleOne.Visibility = ViewStates.Gone;
				}

				////Set Fonts
				try{
					if(node.Tags != null){
						//title
						if(node.Tags.ContainsKey("Style.Cell.FontName")){
							// Font names in tags are given without an extension, so .ttf is
							// appended before lookup; a null typeface keeps the current one. The
							// subtitle font set below overrides this title font on the subtitle.
							var txtTf = app.GetTypeFace(this.activity, node.Tags["Style.Cell.FontName"] + ".ttf");
							if(txtTf != null){
								this.txtTitle.SetTypeface(txtTf, TypefaceStyle.Normal);
								this.txtSubtitleOne.SetTypeface(txtTf, TypefaceStyle.Normal);
							}
						}

						if (node.Tags.ContainsKey ("Style.Cell.Subtitle.FontName")) {
							var subtitleTf = app.GetTypeFace (this.activity, node.Tags ["Style.Cell.Subtitle.FontName"] + ".ttf");
							if (subtitleTf != null) {
								this.txtSubtitleOne.SetTypeface (subtitleTf, TypefaceStyle.Normal);
							}
						}						
					}
				}catch{

				}
				
				//* Price
				if(node is Node.Orderable.Purchaseable){ 
					System.Collections.Generic.IEnumerable<INode> descendantPurchaseables = app.NodeStore.Descendants(this.node.ID, "Node.Orderable.Purchaseable");			
					// Any descendant purchaseable with a non-zero price makes this node's own
					// price only a starting point.
					bool bHasDescendantPurchaseables = descendantPurchaseables.Any(n => (n as Node.Orderable.Purchaseable).Price != 0d);
					
					//Do we want to suppress relative pricing for the node?
					if (bHasDescendantPurchaseables && this.app.SuppressRelativePriceDisplay) {
						// With relative pricing suppressed, the subtitle becomes a prompt to open
						// the node instead of a price.
						txtSubtitleOne.Text = this.app.Localisation.GetStringWithKey("TapForPrices");
						this.txtSubtitleOne.Visibility = ViewStates.Visible;
					} else {
						try {
							if (((Node.Orderable.Purchaseable)node).Price > 0) {
								if (!this.app.SuppressRelativePriceDisplay && bHasDescendantPurchaseables) {
									// Prices are formatted invariantly with grouping and two
									// decimals, e.g. 1234.5 becomes 1,234.50 after the localised
									// currency symbol, with the From prefix when priced
									// descendants exist; a zero or negative price hides the
									// subtitle.
									txtSubtitleOne.Text = this.app.Localisation.GetStringWithKey("From") + " " + this.app.Localisation.GetStringWithKey ("CurrencyPrefixSymbol") + ((Node.Orderable.Purchaseable)node).Price.ToString ("N2", System.Globalization.CultureInfo.InvariantCulture);
								} else {
									txtSubtitleOne.Text = this.app.Localisation.GetStringWithKey ("CurrencyPrefixSymbol") + ((Node.Orderable.Purchaseable)node).Price.ToString ("N2", System.Globalization.CultureInfo.InvariantCulture);
								}
								this.txtSubtitleOne.Visibility = ViewStates.Visible;
							} else {
								this.txtSubtitleOne.Visibility = ViewStates.Gone;
							}
						} catch (Exception ex) {
							// If building the localised price fails, the raw price is shown with a
							// fixed GBP suffix.
							txtSubtitleOne.Text = ((Node.Orderable.Purchaseable)node).Price.ToString () + " GBP";
							this.txtSubtitleOne.Visibility = ViewStates.Visible;
						}
					}
				}
				
				//Should we hide the divider?
				if (this.activity.activityHideDividers) {
					var LLDivider = this.fragmentView.FindViewById(Resource.Id.LLDivider) as LinearLayout;
					LLDivider.Visibility = ViewStates.Gone;
				}

				//styling - with a default text align for standard list layout
				switch(this.cellStyles.strStyleCellTextAlign)
				{
				case "left":

					this.txtTitle.Gravity = GravityFlags.Left;
					this.txtSubtitleOne.Gravity = GravityFlags.Left;
					this.txtTitle.Gravity = GravityFlags.CenterVertical;
					this.txtSubtitleOne.Gravity = GravityFlags.CenterVertical;

					var lpleft = (Android.Widget.RelativeLayout.LayoutParams)this.layoutTextHolder.LayoutParameters;
					lpleft.AddRule(LayoutRules.AlignParentLeft);
					this.layoutTextHolder.LayoutParameters = lpleft;

					if(this.renderIcon)
					{
						//push left to accommodate the icon
						int iconWidthPx = 50;
						float density = (float)this.activity.activityDensity;
						int iconWidthPaddedPx = (int)(iconWidthPx * density);
						var lp = (Android.Widget.RelativeLayout.LayoutParams)this.layoutTextHolder.LayoutParameters;
						lp.SetMargins (iconWidthPaddedPx, lp.TopMargin, lp.RightMargin, lp.BottomMargin);
						this.layoutTextHolder.LayoutParameters = lp;
					}
					
					break;

				case "center":

					this.txtTitle.Gravity = GravityFlags.Center;
					this.txtSubtitleOne.Gravity = GravityFlags.Center;

					var lpcenter = (Android.Widget.RelativeLayout.LayoutParams)this.layoutTextHolder.LayoutParameters;
					lpcenter.AddRule(LayoutRules.CenterInParent);

					this.layoutTextHolder.LayoutParameters = lpcenter;

					break;

				case "right":

					this.txtTitle.Gravity = GravityFlags.Right | GravityFlags.CenterVertical;
					this.txtSubtitleOne.Gravity = GravityFlags.Right | GravityFlags.CenterVertical;

					var lpright = (Android.Widget.RelativeLayout.LayoutParams)this.layoutTextHolder.LayoutParameters;
					lpright.AddRule(LayoutRules.AlignParentRight);
					this.layoutTextHolder.LayoutParameters = lpright;

					break;

				default:


					break;
				}
	
			} catch {}
		}
		
		/// <summary>
		/// Replaces the node and the view tag immediately, then reapplies the view setup on the UI
		/// thread; failures are swallowed.
		/// </summary>
		public override void UpdateContent(INode _node) 
		{			
			try {
				this.node = _node;

				var fvt = new FragmentViewTag(node, tagName);
            	fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(fvt);

				this.activity.RunOnUiThread (() => {
					SetUpView(); 
				});
			} catch {}
		}
		
		public override void OnActivityCreated (Bundle bundle)
		{
			base.OnActivityCreated (bundle);		
		}
		
		public override void OnDestroyView ()
		{
			base.OnDestroyView ();
		}
		
		public override void OnCreateContextMenu (IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
		{
			base.OnCreateContextMenu (menu, view, menuInfo);	
		}
		
		public override void OnPause ()
		{
			base.OnPause ();
		}

		public override void OnResume ()
		{
			base.OnResume ();
			try{
				// Re-enables a disabled button once the app lists its node ID, then removes the ID
				// so the re-enable happens only once per listing.
				if (node.Type == "Node.FormControls.Button" && this.disableOnClick) {
					var app = (CoreApplication)((Activity)this.activity).Application;
					if (app.ControlsToReEnableByClientAction.Contains (node.ID)) {

						fragmentView.Enabled = true;						
						fragmentView.Click += new EventHandler (btnFormControlButton_Click);

						app.ControlsToReEnableByClientAction.Remove(node.ID);
					}
				}
			} catch { }
		}

		public override void OnDestroy ()
		{
			base.OnDestroy ();
			//Remove bits and pieces
			try{
				// Only button rows hook this click handler and may own a timer, so only they need
				// this teardown.
				if(node != null && node.Type == "Node.FormControls.Button")
				{
					if(this.fragmentView != null)
					{
						this.fragmentView.Click -= new EventHandler (btnFormControlButton_Click);
					}
					
					if(this.timerSlowRequestMessage != null)
					{
						this.timerSlowRequestMessage.Stop();
						this.timerSlowRequestMessage.Dispose();
					
					}
				}
			} catch {}
		}
	}
}
