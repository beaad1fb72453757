/*
 * Shows one node as a tappable cell in a list screen and decides what a tap on that cell does.
 * OnCreateView may first run the node's script, then builds the cell styles and calls SetUpView,
 * which reads the node's tags to set icons, text, colours, fonts, price and alignment.
 * OnCreateView then picks one click handler: delete from a bucket, collapse a group, submit a form
 * button, or navigate. UpdateContent rebuilds the cell on the UI thread; it is called by the
 * optional refresh timer and by OnResume. OnDestroy stops the timers and removes whichever click
 * handler OnCreateView attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Core {
	public class Browser_Node_Fragment : Browser_Base_Fragment
	{
		/// <summary>
		/// Set by SetUpView when the node has a "Style.Icon" tag; otherwise SetUpView hides the
		/// left icon.
		/// </summary>
		bool renderIcon = false;
		public CoreApplication app;
		/// <summary>
		/// Set by SetUpView from the "Bucket.RemovableItem" tag. OnCreateView reads it after
		/// SetUpView returns, so that call must come first.
		/// </summary>
		bool isBucketRemovableItem = false;
		bool isCollapseTrigger = false;
		string bucketRemovableItemBucketID = string.Empty;
		string foregroundColour = string.Empty;
		LinearLayout layoutTextHolder;
		/// <summary>
		/// Inner cell width in pixels returned by SetContainerStyles. A right icon whose width is
		/// given as a percentage is sized from this value.
		/// </summary>
		int innerWidthPx = 0;
		ImageView icon;
		ImageView rightIcon;
		/// <summary>
		/// Set by SetUpView when all four "Style.Icon.Right" tags are present. This keeps
		/// OnCreateView from hiding a styled right icon on leaf cells.
		/// </summary>
		bool hasRightIconStyle = false;
		TextView txtTitle;
		TextView txtSubtitleOne;
		BrowserViewHelper.CellStyle cellStyles;
		public float parentWidthPx;
		AlertDialog.Builder dialog;
		/// <summary>
		/// Comes from the "DisableOnClick" tag. When true, the first Submit sets buttonIsDisabled,
		/// and later Submits do nothing until OnResume clears it.
		/// </summary>
		bool disableOnClick = false;
		bool buttonIsDisabled = false;
		string strConfirmationTitle = string.Empty;
		string strConfirmationMessage = string.Empty;
		string strSlowRequestMessage = string.Empty;
		/// <summary>
		/// Shows the slow-request message if a submit takes more than 3 seconds. It is stopped when
		/// the response arrives or the fragment is destroyed.
		/// </summary>
		public System.Timers.Timer timerSlowRequestMessage;
		/// <summary>
		/// Created only when the node has a "RefreshInterval" tag. On each tick it calls
		/// UpdateContent.
		/// </summary>
		public System.Timers.Timer timerInternalUpdate;

		/// <summary>
		/// Factory that sets the node, tag name and parent width the view code reads later. A
		/// parent width of 0 is passed through to SetContainerStyles unchanged.
		/// </summary>
		public static Browser_Node_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0, bool actAsButton = false) {
			Browser_Node_Fragment browser_node_fragment = new Browser_Node_Fragment ();
			browser_node_fragment.node = _node;
			browser_node_fragment.tagName = _tagName;
			browser_node_fragment.parentWidthPx = _parentWidthPx;
			return browser_node_fragment;
		}
		/// <summary>
		/// Android fragments are recreated through a parameterless constructor, so state is set by
		/// newInstance instead.
		/// </summary>
		public Browser_Node_Fragment ()
		{
		}
		public override void OnAttach (Android.App.Activity _activity)
		{
			base.OnAttach (_activity);
			// The fragment relies on the browser activity's fields (pd, orderableToAddCount,
			// nodeRoot and others). Attaching it to any other activity type makes this cast throw.
			this.activity = (ABS_Browser_Activity) _activity;
		}
		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			// OnCreateView runs before anything else reads app, so it is assigned here first.
			app = (CoreApplication) (activity).Application;
			this.fragmentView = inflater.Inflate (Resource.Layout.fragment__node, container, false);
			this.RestoreStateFromBundle (bundle, app);
			if (this.node != null) {
				try {
					// The script is evaluated only when the tag is exactly "1". It gets the parent
					// node and the activity's pending quantity. If evaluation throws, the original
					// node is kept and hasEvaluatedJavascript stays false, so UpdateContent and
					// OnResume will not re-evaluate it.
					if (this.node.Tags != null && node.Tags.ContainsKey("Node.HasJavascript") && node.Tags["Node.HasJavascript"] == "1") {
						INode parentNode = app.NodeStore.NodeWithID(node.ParentID);
						this.node = Utilities.EvaluateNodeJavascript(app, node, parentNode, activity.orderableToAddCount);
						hasEvaluatedJavascript = true;
					}
				} catch {
				}
				// Styles are computed from the node after the script has run, so values the script
				// produced are the ones used for layout.
				cellStyles = new BrowserViewHelper.CellStyle(node);
				innerWidthPx = BrowserViewHelper.SetContainerStyles(activity, cellStyles, fragmentView, node.ID, parentWidthPx);
				SetUpView();
				if(node.Tags != null && node.Tags.ContainsKey("ConfirmationTitle")){
					strConfirmationTitle = node.Tags["ConfirmationTitle"];
				}
				if(node.Tags != null && node.Tags.ContainsKey("ConfirmationMessage")){
					strConfirmationMessage = node.Tags["ConfirmationMessage"];
				}
				if(node.Tags != null && node.Tags.ContainsKey("SlowRequestMessage")){
					strSlowRequestMessage = node.Tags["SlowRequestMessage"];
				}
				// A cell toggles a collapse group only when it names a set ID and its type is
				// "parent" or "hybrid". A "child" cell, for example, only belongs to a group and
				// does not toggle it.
				if(node.HasTags() && node.HasTag("Style.Cell.Collapse.SetID") && node.HasTag("Style.Cell.Collapse.Type") && (node.GetTag("Style.Cell.Collapse.Type") == "parent" || node.GetTag("Style.Cell.Collapse.Type") == "hybrid")){
					isCollapseTrigger = true;
				}
                // Exactly one click behaviour is chosen. Removable bucket items get a close icon,
                // plain leaf nodes get a collapse toggle or nothing, form buttons submit, and
                // everything else navigates.
                if (isBucketRemovableItem) {
					rightIcon.Visibility = ViewStates.Visible;
					rightIcon.SetImageResource(Resource.Drawable.icon__close__gray);
                    rightIcon.Click += (sender, args) => {
                        AlertDialog.Builder alert = new AlertDialog.Builder(activity);
                        alert.SetTitle(app.Localisation.GetStringWithKey("Confirm"));
                        alert.SetMessage(app.Localisation.GetStringWithKey("ConfirmBucketItemDelete"));
                        alert.SetPositiveButton(app.Localisation.GetStringWithKey("OK"), (btn, e) => {
                            // The bucket is found by the ID taken from
                            // "Bucket.RemovableItem.BucketID". If no bucket matches, confirming
                            // the dialog does nothing.
                            IBucket bkt = app.Buckets.FirstOrDefault(b => b.ID == bucketRemovableItemBucketID);
                            if(bkt != null){
								bkt.removeItem(node.ID);
								((CoreApplication)(activity).Application).NodeStore.Remove(node.ID);
                                // Removing the last item closes the screen. The checks below still
                                // run, but the count is then 0, so no checkout refresh is
                                // requested.
                                if(bkt.Items.Count == 0){
                                   activity.Finish();
                                }
                                // With this tag, the checkout is rebuilt on the server. The new
                                // node ID comes back asynchronously, and a fresh browser activity
                                // is opened on the UI thread before the current one finishes.
                                if(node.Tags.ContainsKey("Bucket.RemovableItem.RefreshCheckout")){
									if(Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connected){
                                        if(bkt.Items.Count > 0){
                                            var dict = new Dictionary<string,string>(){
                                                {"InitType","SubmitBucket"},
                                                {"BucketID",node.Tags["Bucket.RemovableItem.BucketID"]}
                                            };
										    NavigationProcessor.GetNodeIDForNavAction(dict, activity, strNodeID => {
											    activity.RunOnUiThread(() => {
												    Intent prevScreenIntent = new Intent();
												    prevScreenIntent.SetClass(activity, typeof(ABS_Browser_Activity));
												    prevScreenIntent.PutExtra ("NodeID", strNodeID);
												    prevScreenIntent.AddFlags (ActivityFlags.NewTask);
												    StartActivity (prevScreenIntent);
                                                    activity.Finish();
											    });
										    });
                                        }
                                    }else if(Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connecting){
										Toast.MakeText(activity, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
									}else {
										Toast.MakeText(activity, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
									}
                                }else{
									// Without the refresh tag, the list is rebuilt locally so the
									// removed item disappears.
									activity.ReplaceCoreListFragment();
                                }
                            }
						});
                        alert.SetNegativeButton("Cancel", (btn, e) => {
                            ((AlertDialog)btn).Dismiss();
                        });
                        alert.Show();
                    };
                }else if(node.Type == "Node" && node.TreeMode.ToLower() == "leaf"){
					if(isCollapseTrigger){
						fragmentView.Click += btnCollapse_Click;
					}
					if(!hasRightIconStyle){
						rightIcon.Visibility = ViewStates.Gone;
					}
                }else {
                    if (this.node.Type == "Node.FormControls.Button") {
                        fragmentView.Click += btnFormControlButton_Click;
                    } else {
                        fragmentView.Click += btnNavigate_Click;
                    }
                }
				// On node updates (most likely allow subscription nodes) we can set a timer to request for node update
				if(node.HasTags() && node.HasTag("RefreshInterval")){
					int interval = 1000;
					if(int.TryParse(node.Tags["RefreshInterval"], out interval)){
					}
					AddUpdateTimer(interval);
				}
				// Runs after the click handler and timer are set up, once the node's final,
				// possibly script-evaluated form is known.
				CheckPinning();

				// Set tag to identify which cell gets tapped on
				FragmentViewTag tag = new FragmentViewTag(node, tagName);
				// A View's Tag must be a Java object, so the tag is wrapped. Tap handling
				// elsewhere can then tell which node and tag name the cell holds.
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);
			}
			return fragmentView;
		}
		/// <summary>
		/// Elapsed fires on a thread-pool thread. UpdateContent therefore does its view work inside
		/// RunOnUiThread. Any exception while creating the timer is swallowed, and then no timer
		/// runs.
		/// </summary>
		public void AddUpdateTimer(int interval){
			try{
				timerInternalUpdate = new System.Timers.Timer();
				timerInternalUpdate.Interval = interval;
				timerInternalUpdate.Enabled = true;
				timerInternalUpdate.Start();
				timerInternalUpdate.Elapsed += (tsender, te) => {
					UpdateContent(node);
				};
			}catch {}
		}
		void btnCollapse_Click (object sender, EventArgs e)
		{
			// Uses the same set ID that qualified this cell as a collapse trigger in OnCreateView.
			AddCollapseTrigger (node.GetTag ("Style.Cell.Collapse.SetID"));
		}
		void btnNavigate_Click (object sender, EventArgs e)
		{
			if (node as Node.Link != null) {
				Node.Link link = node as Node.Link;
				if (string.IsNullOrEmpty (link.Uri)) {
					return;
				}
				if (link.Uri.StartsWith ("internal://")) {
					switch (link.Uri) {
					case "internal://bucketaction/add":
						// A non-empty DisableBucketSubmission blocks adding to the bucket and ends
						// the click without navigating.
						if (string.IsNullOrEmpty (app.DisableBucketSubmission)) {
							INode parentNode = app.NodeStore.NodeWithID (node.ParentID);
                            if (parentNode is Node.Orderable) {
								CoreListFragment parentFragment;
								try {
									// If the direct parent is not a CoreListFragment, this cast
									// throws and the grandparent fragment is used instead.
									parentFragment = (CoreListFragment) base.ParentFragment;
								} catch {
									parentFragment = (CoreListFragment) base.ParentFragment.ParentFragment;
								}
								if (parentFragment != null) {
                                    if (app.MaximumBucketItems != 0) {
                                        IBucket targetBucket = app.Buckets.FirstOrDefault(b => b.ID == activity.nodeRoot.Tags["Bucket.ID"]);
                                        int targetBucketCount = targetBucket.Count();
                                        // Adding is allowed when the items already in the bucket
                                        // plus the pending quantity do not exceed the maximum. For
                                        // example, with a maximum of 10, 7 items and 3 pending: 7
                                        // + 3 = 10 ≤ 10, so the add goes ahead. With 4 pending, a
                                        // snackbar shows the limit instead.
                                        if (targetBucketCount + activity.orderableToAddCount <= app.MaximumBucketItems) {
                                            Bucket.AddOrderableToBasket((Node.Orderable)parentNode, parentFragment, app, activity, activity.orderableToAddCount);
                                        } else {
                                            Snackbar.Make(fragmentView, string.Format(app.Localisation.GetStringWithKey("MaxBucketItems"), app.MaximumBucketItems), Snackbar.LengthIndefinite) // snackbar with ok button
                                            .SetAction(app.Localisation.GetStringWithKey("OK"), delegate(View view) {
                                            }).Show();
                                        }
                                    }else{
                                        Bucket.AddOrderableToBasket((Node.Orderable)parentNode, parentFragment, app, activity, activity.orderableToAddCount);
                                    }
								}
								// Returns whether or not a list fragment was found, so an add
								// action never falls through to navigation when the parent is
								// orderable.
								return;
							}
						}else{
							return;
						}
						break;
					case "internal://bucketaction/count/increment":
						INode parentNodeCountIncrement = app.NodeStore.NodeWithID (node.ParentID);
                        if (parentNodeCountIncrement is Node.Orderable) {
							CoreListFragment fragmentCollection;
							try {
								fragmentCollection = (CoreListFragment) base.ParentFragment;
							} catch {
								fragmentCollection = (CoreListFragment) base.ParentFragment.ParentFragment;
							}
							if (fragmentCollection != null) {
                                if (app.MaximumBucketItems != 0) {
                                    IBucket targetBucket = app.Buckets.FirstOrDefault(b => b.ID == activity.nodeRoot.Tags["Bucket.ID"]);
                                    int targetBucketCount = targetBucket.Count();
                                    // The comparison is strict, so the pending quantity can only
                                    // grow while count plus pending stays below the maximum. With
                                    // a maximum of 10, 7 items and 3 pending, 10 < 10 is false and
                                    // the increment is ignored. This keeps a later add within the
                                    // limit checked above.
                                    if (targetBucketCount + activity.orderableToAddCount < app.MaximumBucketItems) {
										Bucket.IncrementOrderableToAdd((Node.Orderable)parentNodeCountIncrement, fragmentCollection, app, activity);
									}
                                }else{
									Bucket.IncrementOrderableToAdd((Node.Orderable)parentNodeCountIncrement, fragmentCollection, app, activity);
								}

							}
							return;
						}
						break;
					case "internal://bucketaction/count/decrement":
						INode parentNodeCountDecrement = app.NodeStore.NodeWithID (node.ParentID);
                        if (parentNodeCountDecrement is Node.Orderable) {
							CoreListFragment fragmentCollection;
							try {
								fragmentCollection = (CoreListFragment) base.ParentFragment;
							} catch {
								fragmentCollection = (CoreListFragment) base.ParentFragment.ParentFragment;
							}
							if (fragmentCollection != null) {
								// There is no lower-bound check here. Any limit on decrementing is
								// left to Bucket.DecrementOrderableToAdd.
								Bucket.DecrementOrderableToAdd((Node.Orderable)parentNodeCountDecrement, fragmentCollection, app, activity);
							}
							return;
						}
						break;
					case "internal://back":
						activity.Finish ();
						return;
                    case "internal://refresh":
                        activity.RefreshView();
                        return;
					}
				}
			}else if (node as Node.Voucher.Activator != null) {
				// A voucher activator acts on its parent voucher. The parent is looked up in the
				// node store, and the cast gives null if the parent is not a voucher.
				Node.Voucher nodeSourceVoucher = app.NodeStore.NodeWithID (node.ParentID) as Node.Voucher;
				activity.ActivateVoucher (nodeSourceVoucher, app, activity);
				return;
			}
			// A non-empty "ConfirmationMessage" tag puts a Yes/No dialog in front of navigation.
			// Its title falls back to the localised "AreYouSure" when no title tag is set.
			if(!string.IsNullOrEmpty(strConfirmationMessage)){
				dialog = new AlertDialog.Builder(this.Activity);
				string confirmationTitle = string.IsNullOrEmpty(strConfirmationTitle)? app.Localisation.GetStringWithKey("AreYouSure"):strConfirmationTitle;
				dialog.SetTitle(confirmationTitle);
				dialog.SetMessage(strConfirmationMessage);
				dialog.SetPositiveButton(app.Localisation.GetStringWithKey("Yes"), delegate(object btnConfirm, DialogClickEventArgs de){
					NavigationProcessor.StartNavigationIntent (node, activity);
				});
				dialog.SetNegativeButton(app.Localisation.GetStringWithKey("No"), delegate(object btn, DialogClickEventArgs de){
					((AlertDialog) btn).Dismiss();
				});
				dialog.Show();
			}else{
				NavigationProcessor.StartNavigationIntent (node, activity);
			}
		}
		void btnFormControlButton_Click (object sender, EventArgs e)
		{
			// Check for confirmation to show before continuing
			if(!string.IsNullOrEmpty(strConfirmationMessage)){
				dialog = new AlertDialog.Builder(this.Activity);
				string confirmationTitle = string.IsNullOrEmpty(strConfirmationTitle)? app.Localisation.GetStringWithKey("AreYouSure"):strConfirmationTitle;
				dialog.SetTitle(confirmationTitle);
				dialog.SetMessage(strConfirmationMessage);
				dialog.SetPositiveButton(app.Localisation.GetStringWithKey("Yes"), delegate(object btnConfirm, DialogClickEventArgs de){
					Submit();
				});
				dialog.SetNegativeButton(app.Localisation.GetStringWithKey("No"), delegate(object btn, DialogClickEventArgs de){
					((AlertDialog) btn).Dismiss();
				});
				dialog.Show();
			}else{
				Submit();
			}
		}
        public void Submit(){
			// The connection state is checked up to twice. Only a Connected device submits.
			// Connecting and disconnected devices each get their own toast, and nothing is sent.
			if(Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connected){
				// The timer is started before the request, so the progress dialog appears only if
				// no response arrives within 3000 ms. The handler stops the timer after its first
				// tick so the message is shown once.
				if(!string.IsNullOrEmpty(strSlowRequestMessage)){
					timerSlowRequestMessage = new System.Timers.Timer();
					timerSlowRequestMessage.Interval = 3000;
					timerSlowRequestMessage.Enabled = true;
					timerSlowRequestMessage.Start();
					timerSlowRequestMessage.Elapsed += (tsender, te) => {
						if(activity != null){
							activity.RunOnUiThread(() => {
								activity.pd.SetMessage(strSlowRequestMessage);
								if(!activity.pd.IsShowing){
									activity.pd.Show();
								}
							});
						}
						timerSlowRequestMessage.Stop();
					};
				}
                // This guard blocks repeat submits only when DisableOnClick is set. Otherwise
                // buttonIsDisabled never becomes true and every tap sends a request.
                if (!buttonIsDisabled) {
                    if (disableOnClick) {
                        buttonIsDisabled = true;
                    }

					// The server is told which control was pressed. It answers with the node to
					// show next.
					var dict = new Dictionary<string,string>(){
						{"InitType","HandleControlClickEvent"},
						{"ControlNodeID",this.node.ID}
					};
					// The callback's node parameter hides the field, so inside the callback it is
					// the node returned for the control. The slow-message timer is stopped first
					// so the message does not appear after a quick reply. A null result changes
					// nothing on screen.
					NavigationProcessor.GetNodeForNavAction(dict, activity, node => {
						if(timerSlowRequestMessage != null){
							timerSlowRequestMessage.Stop();
						}
						if (node != null) {
							activity.RunOnUiThread(() => {
                                // A returned link is followed like a tapped link. Any other node
                                // is opened in a new browser activity by its ID.
                                if (node as Node.Link != null) {
                                    NavigationProcessor.StartNavigationIntent(node, activity);
                                } else {
                                    Intent prevScreenIntent = new Intent();
                                    prevScreenIntent.SetClass(activity, typeof(ABS_Browser_Activity));
                                    prevScreenIntent.PutExtra ("NodeID", node.ID);
                                    activity.StartActivity (prevScreenIntent);
                                }
							});
						}
					});
                }
			}else if(Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connecting){
				activity.RunOnUiThread(() => {
					Toast.MakeText(activity, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
				});
			}else {
				activity.RunOnUiThread(() => {
					Toast.MakeText(activity, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
				});
			}
        }
		public void SetUpView ()
		{
			try {
				// Every view lookup happens here, so SetUpView must run before anything touches
				// icon, rightIcon or the text views.
				layoutTextHolder = fragmentView.FindViewById (Resource.Id.fragment_node__text_holder) as LinearLayout;
				icon = fragmentView.FindViewById (Resource.Id.node__icon) as ImageView;
				rightIcon = fragmentView.FindViewById (Resource.Id.node__icon_right) as ImageView;
				txtTitle = fragmentView.FindViewById (Resource.Id.node__title) as TextView;
				txtSubtitleOne = fragmentView.FindViewById (Resource.Id.node__subtitle_1) as TextView;


				// Default size for icon to take up
				int imgViewWidthPx = (int) (50 * this.Resources.DisplayMetrics.Density);
				int imgViewHeightPx = (int) (50 * this.Resources.DisplayMetrics.Density);

				// Check and set icon sizes
				if (node.Tags != null && node.Tags.ContainsKey ("Style.Icon")) {
					String strStyleIcon = node.Tags ["Style.Icon"];
					if (!string.IsNullOrEmpty (strStyleIcon)) {
						if (node.Tags.ContainsKey ("Style.Icon.W") && node.Tags.ContainsKey ("Style.Icon.H")) {
							int width = Convert.ToInt32 (node.Tags ["Style.Icon.W"]);
							// The tag sizes are in dp. Adding 0.5 before truncating rounds to the
							// nearest pixel. For example, 33 dp at density 1.5 gives 49.5 + 0.5 =
							// 50 px.
							imgViewWidthPx = (int) (width * this.Resources.DisplayMetrics.Density + 0.5f);
							icon.LayoutParameters.Width = imgViewWidthPx;
							int height = Convert.ToInt32 (node.Tags ["Style.Icon.H"]);
							imgViewHeightPx = (int) (height * this.Resources.DisplayMetrics.Density + 0.5f);
							icon.LayoutParameters.Height = imgViewHeightPx;
						}
						// The image loads on a background task that is not awaited, so the cell is
						// laid out before the image arrives.
						Task task = new Task (async() => await BrowserViewHelper.GetImageViewImage(activity, icon, strStyleIcon, imgViewWidthPx, imgViewHeightPx, true));
						task.Start();

						icon.Visibility = ViewStates.Visible;
						float dscale = this.Resources.DisplayMetrics.Density;
						int dpVertical = (int) (5 * dscale + 0.5f);
						layoutTextHolder.SetPadding(0, dpVertical, 0, dpVertical);
					}
					// Set even when the "Style.Icon" value is empty. In that case the icon stays
					// in its layout state but gets no image or padding.
					renderIcon = true;
				}
				// The cell colour overrides the activity's body colour when both are set.
				if (!string.IsNullOrEmpty (activity.styleBodyForegroundColor)) {
					foregroundColour = activity.styleBodyForegroundColor;
				}
				if (!string.IsNullOrEmpty (cellStyles.strStyleCellForegroundColor)) {
					foregroundColour = cellStyles.strStyleCellForegroundColor;
				}

				if (!string.IsNullOrEmpty (cellStyles.strStyleCellHideAccessory) && cellStyles.strStyleCellHideAccessory == "1") {
					rightIcon.Visibility = ViewStates.Gone;
				}
				if (!string.IsNullOrEmpty (cellStyles.strStyleCellShowAccessory)) {
					int strDefaultChevron = Resource.Drawable.icon__chevron__gray;
					// Large text gets the larger chevron so the accessory matches the font size.
					if (!string.IsNullOrEmpty (cellStyles.strStyleCellFontSize) && cellStyles.strStyleCellFontSize == "large") {
						strDefaultChevron = Resource.Drawable.icon__chevron__gray__large;
					}
					rightIcon.SetImageResource (strDefaultChevron);
					rightIcon.Visibility = ViewStates.Visible;
					if (!string.IsNullOrEmpty (cellStyles.strStyleCellForegroundColor)) {
						Color colour = Color.ParseColor (cellStyles.strStyleCellForegroundColor);
						rightIcon.SetColorFilter (colour);
					}
				}
				if (!string.IsNullOrEmpty (cellStyles.strStyleCellHideLabel) && cellStyles.strStyleCellHideLabel == "1") {
					txtTitle.Visibility = ViewStates.Gone;
					txtSubtitleOne.Visibility = ViewStates.Gone;
				}
				if (!string.IsNullOrEmpty (cellStyles.strStyleCellFontSize)) {
					txtTitle.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (cellStyles.strStyleCellFontSize));
				}
				if (!string.IsNullOrEmpty (cellStyles.strStyleCellSubtitleFontSize)) {
					txtSubtitleOne.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (cellStyles.strStyleCellSubtitleFontSize));
				}else if (!string.IsNullOrEmpty (cellStyles.strStyleCellFontSize)) {
					// With no subtitle size of its own, the subtitle is set 3 sp smaller than the
					// title's size.
					txtSubtitleOne.SetTextSize(ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp(cellStyles.strStyleCellFontSize) - 3);
				}
                if (node.Tags != null && node.Tags.ContainsKey("Bucket.RemovableItem") && !string.IsNullOrEmpty(node.Tags["Bucket.RemovableItem"])) {
                    isBucketRemovableItem = true;
                }
				if (node.Tags != null && node.Tags.ContainsKey("Bucket.RemovableItem.BucketID") && !string.IsNullOrEmpty(node.Tags["Bucket.RemovableItem.BucketID"])) {
					bucketRemovableItemBucketID = node.Tags["Bucket.RemovableItem.BucketID"];
				}
				// Only removable items keep the right margin that leaves room for the close icon.
				// Other cells let the text reach the right edge.
				if (!isBucketRemovableItem) {
					RelativeLayout.LayoutParams rparams = (RelativeLayout.LayoutParams) layoutTextHolder.LayoutParameters;
					rparams.SetMargins(rparams.LeftMargin, rparams.TopMargin, 0, rparams.BottomMargin); // (left, top, right, bottom)
					layoutTextHolder.LayoutParameters = rparams;
				}
				if (!renderIcon) {
					icon.Visibility = ViewStates.Gone;
				}

				if (node.Tags != null && node.Tags.ContainsKey("Style.Cell.TextFormatting") && node.Tags["Style.Cell.TextFormatting"] == "Markdown") {
					// Markdown is converted to HTML for Html.FromHtml. A leading 3-character "<p>"
					// and a trailing 6-character "</p>\n\n" are removed when present, so a single
					// paragraph shows without extra paragraph spacing.
					string markedDown = CommonMark.CommonMarkConverter.Convert (node.Name);
					if (markedDown.StartsWith ("<p>")) {
						markedDown = markedDown.Remove (0, 3);
					}
					if (markedDown.EndsWith ("</p>\n\n")) {
						markedDown = markedDown.Remove (markedDown.Length-6, 6);
					}
					txtTitle.TextFormatted = Android.Text.Html.FromHtml (markedDown);
					if (!string.IsNullOrEmpty (node.Subtitle)) {
						string markedDownSubtitle = CommonMark.CommonMarkConverter.Convert (node.Subtitle);
						if (markedDownSubtitle.StartsWith ("<p>")) {
							markedDownSubtitle = markedDownSubtitle.Remove (0, 3);
						}
						if (markedDownSubtitle.EndsWith ("</p>\n\n")) {
							markedDownSubtitle = markedDownSubtitle.Remove (markedDownSubtitle.Length-6, 6);
						}
						txtSubtitleOne.TextFormatted = Android.Text.Html.FromHtml (markedDownSubtitle);
					} else {
						txtSubtitleOne.Visibility = ViewStates.Gone;
					}
				} else {

					// Plain text is cleaned and any tags are stripped, so markup in the name shows
					// as text rather than formatting.
					txtTitle.Text = Utilities.StripTagsCharArray (Utilities.CleanText (node.Name));


					if (!string.IsNullOrEmpty (node.Subtitle)) {
						txtSubtitleOne.Text = Utilities.StripTagsCharArray (Utilities.CleanText (node.Subtitle));
					} else {
						txtSubtitleOne.Visibility = ViewStates.Gone;
					}
					if (node.Tags != null && node.Tags.ContainsKey ("Style.Cell.Subtitle.MarginTop")) {
						int marginTopForSubtitle = 0;
						if (int.TryParse (node.Tags ["Style.Cell.Subtitle.MarginTop"], out marginTopForSubtitle)) {
						}
						if (marginTopForSubtitle != 0) {
							float scale = this.Resources.DisplayMetrics.Density;
							// The margin tag is in dp and is truncated to pixels, so 5 dp at
							// density 1.5 gives 7 px. A value of 0, or one that does not parse,
							// leaves the margin unchanged.
							int dpVertical = (int)(marginTopForSubtitle * scale);
							LinearLayout.LayoutParams subtitleParams = (LinearLayout.LayoutParams)txtSubtitleOne.LayoutParameters;
							subtitleParams.SetMargins(0, dpVertical, 0, 0);
							txtSubtitleOne.LayoutParameters = subtitleParams;
						}

					}
				}

				if (!string.IsNullOrEmpty (foregroundColour)) {
					Color mainTextColour;
					mainTextColour = Utilities.GetColorFromHexString (foregroundColour);
					txtSubtitleOne.SetTextColor (mainTextColour);
					txtTitle.SetTextColor (mainTextColour);

					// A subtitle colour tag takes effect only when a main foreground colour is
					// also set, because it is applied inside this block.
					if (node.Tags != null && node.Tags.ContainsKey ("Style.Cell.Subtitle.ForegroundColor")) {
						Color subtitleColour = Utilities.GetColorFromHexString (node.Tags ["Style.Cell.Subtitle.ForegroundColor"]);
						txtSubtitleOne.SetTextColor (subtitleColour);
					}
				}
				// Set fonts for node if any tags exist
				try{
					if(node.Tags != null){
						if(node.Tags.ContainsKey("Style.Cell.FontName")){
							try{
								// The font name tag is given without an extension, and ".ttf" is
								// appended. A missing font or a load error leaves the default
								// typeface.
								Typeface cellTypeFace = app.GetTypeFace(this.Activity, node.Tags["Style.Cell.FontName"]+".ttf");
								if(cellTypeFace != null){
									txtTitle.SetTypeface(cellTypeFace, TypefaceStyle.Normal);
									txtSubtitleOne.SetTypeface(cellTypeFace, TypefaceStyle.Normal);
								}
							}catch {}
						}
						// Runs after the cell font, so a subtitle-specific font replaces the one
						// just set on the subtitle.
						if(node.Tags.ContainsKey("Style.Cell.Subtitle.FontName")){
							try{
								Typeface cellTypeFace = app.GetTypeFace(this.Activity, node.Tags["Style.Cell.Subtitle.FontName"]+".ttf");
								if(cellTypeFace != null){
									txtSubtitleOne.SetTypeface(cellTypeFace, TypefaceStyle.Normal);
								}
							}catch {}
						}
					}
				}catch{
				}
				// Text Vertical Position

				try{
					if(node.HasTags() && node.Tags.ContainsKey("Style.Cell.VerticalAlign.Text") && layoutTextHolder != null){
						// This replaces the text holder's layout parameters with new ones. Any
						// margins and rules set above on this holder are dropped, and the holder
						// is pinned to the top.
						RelativeLayout.LayoutParams linearParams = new RelativeLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
						linearParams.AddRule(LayoutRules.AlignParentTop);
						layoutTextHolder.LayoutParameters = linearParams;
					}
				}catch {}
				// Price
				if (node as Node.Orderable.Purchaseable != null) {
					Boolean displayPriceSubtitle = true;
					if(node.Tags != null && node.Tags.ContainsKey("Style.Cell.SuppressPriceDisplay")){
						displayPriceSubtitle = false;
					}
					if (displayPriceSubtitle) {
						IEnumerable<INode> descendantPurchasables = app.NodeStore.Descendants (node.ID, "Node.Orderable.Purchaseable");
						// Any descendant purchasable with a non-zero price counts as another price
						// option. This decides between "TapForPrices" and a "From" prefix.
						bool hasMulitplePriceOptions = descendantPurchasables.Any (n => ((n as Node.Orderable.Purchaseable)).Price != 0);
						if (hasMulitplePriceOptions && app.SuppressRelativePriceDisplay) {
							txtSubtitleOne.Text = app.Localisation.GetStringWithKey ("TapForPrices");
							txtSubtitleOne.Visibility = ViewStates.Visible;
						} else {
							try {
								if (((Node.Orderable.Purchaseable)node).Price > 0) {
									if (!app.SuppressRelativePriceDisplay && hasMulitplePriceOptions) {
										// Prices use two decimals with invariant grouping. For
										// example, 4.5 shows as "4.50" and 1234.5 as "1,234.50",
										// after the localised currency symbol.
										txtSubtitleOne.Text = app.Localisation.GetStringWithKey ("From") + " " + app.Localisation.GetStringWithKey ("CurrencyPrefixSymbol") + ((Node.Orderable.Purchaseable)node).Price.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
									} else {
										txtSubtitleOne.Text = app.Localisation.GetStringWithKey ("CurrencyPrefixSymbol") + ((Node.Orderable.Purchaseable)node).Price.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
									}
									txtSubtitleOne.Visibility = ViewStates.Visible;
								} else {
									// A price of zero or less hides the subtitle, even when the
									// node has one.
									txtSubtitleOne.Visibility = ViewStates.Gone;
								}
							} catch (Exception) {
								// If building the localised price text throws, the raw price is
								// shown with a fixed " GBP" suffix.
								txtSubtitleOne.Text = ((Node.Orderable.Purchaseable)node).Price.ToString () + " GBP";
								txtSubtitleOne.Visibility = ViewStates.Visible;
							}
						}
					}
				}

				if (activity.activityHideDividers) {
					LinearLayout layoutSeparator = fragmentView.FindViewById (Resource.Id.node__separator) as LinearLayout;
					layoutSeparator.Visibility = ViewStates.Gone;
				}
				switch (cellStyles.strStyleCellTextAlign) {
				case "left":
					txtTitle.Gravity = GravityFlags.Left;
					txtSubtitleOne.Gravity = GravityFlags.Left;
					txtTitle.Gravity = GravityFlags.CenterVertical;
					txtSubtitleOne.Gravity = GravityFlags.CenterVertical;
					RelativeLayout.LayoutParams lparams = (RelativeLayout.LayoutParams) layoutTextHolder.LayoutParameters;
					lparams.AddRule (LayoutRules.AlignParentLeft);
					layoutTextHolder.LayoutParameters = lparams;
					if (renderIcon) {
						// The 50 dp left margin equals the default icon width, so text starts
						// after the icon.
						int leftTextMarginDip = 50;
						// Get DPs first
						var scale = activity.activityDensity;
						int dpLeft = (int) (leftTextMarginDip * scale);
						RelativeLayout.LayoutParams rparams = (RelativeLayout.LayoutParams) layoutTextHolder.LayoutParameters;
						rparams.SetMargins(dpLeft, rparams.TopMargin, rparams.RightMargin, rparams.BottomMargin); // (left, top, right, bottom)
						layoutTextHolder.LayoutParameters = rparams;
					}
					break;
				case "center":
					txtTitle.Gravity = GravityFlags.Center;
					txtSubtitleOne.Gravity = GravityFlags.Center;
					RelativeLayout.LayoutParams cparams = (RelativeLayout.LayoutParams) layoutTextHolder.LayoutParameters;
					cparams.AddRule (LayoutRules.CenterInParent);
					layoutTextHolder.LayoutParameters = cparams;
					break;
				case "right":
					txtTitle.Gravity = GravityFlags.Right;
					txtSubtitleOne.Gravity = GravityFlags.Right;
					// The final gravity for right alignment is Right combined with CenterVertical.
					txtTitle.Gravity = GravityFlags.Right | GravityFlags.CenterVertical;
					txtSubtitleOne.Gravity = GravityFlags.Right | GravityFlags.CenterVertical;
					RelativeLayout.LayoutParams alignRightParams = (RelativeLayout.LayoutParams) layoutTextHolder.LayoutParameters;
					alignRightParams.AddRule (LayoutRules.AlignParentRight);
					layoutTextHolder.LayoutParameters = alignRightParams;
					break;
				}

				// Right icon
				if (node.Tags != null && node.Tags.ContainsKey ("Style.Icon.Right") && node.Tags.ContainsKey ("Style.Icon.Right.Width") && node.Tags.ContainsKey ("Style.Icon.Right.SizeX") && node.Tags.ContainsKey ("Style.Icon.Right.SizeY")) {
					hasRightIconStyle = true;
					String strStyleRightIcon = node.Tags ["Style.Icon.Right"];
					String strWidth = node.Tags ["Style.Icon.Right.Width"];
					float floatPercent = 100;
					int rightIconImageViewWidth = 0;
					if (strWidth.Contains ("%")) {
						strWidth = strWidth.Remove (strWidth.Length - 1);
						if (float.TryParse (strWidth, out floatPercent)) {
						}
						// A percentage is taken of the inner cell width. For example, "20%" of 600
						// px gives (600 / 100) × 20 = 120 px.
						rightIconImageViewWidth = (int) ((innerWidthPx / 100f) * floatPercent);
					} else {
						var scale = activity.activityDensity;
						int intWidth = int.Parse (strWidth);
						// A plain number is read as dp, so 24 at density 2.0 gives 48 px. A value
						// that is not a whole number throws here, and the outer catch then skips
						// the rest of the styling.
						rightIconImageViewWidth = (int) (intWidth * scale);
					}
					rightIcon.Visibility = ViewStates.Visible;
					rightIcon.LayoutParameters.Width = rightIconImageViewWidth;
					RelativeLayout.LayoutParams rparams = (RelativeLayout.LayoutParams) layoutTextHolder.LayoutParameters;
					// The text's right margin is set to the icon width so the text does not run
					// under the icon.
					rparams.SetMargins (rparams.LeftMargin, rparams.TopMargin, rightIconImageViewWidth, rparams.BottomMargin);
					layoutTextHolder.LayoutParameters = rparams;
					Task task = new Task (async() => await BrowserViewHelper.GetImageViewImage (activity, rightIcon, strStyleRightIcon, rightIconImageViewWidth, 0, true));
					task.Start();
				}

				if (node.Tags != null && node.Tags.ContainsKey("DisableOnClick")) {
					if(node.Tags["DisableOnClick"] == "1"){
						disableOnClick = true;
					}else{
						disableOnClick = false;
					}
				}
				// This is checked last, after Markdown or plain text has been set, so a cell with
				// an empty title leaves no blank line.
				if (string.IsNullOrEmpty (txtTitle.Text)) {
					txtTitle.Visibility = ViewStates.Gone;
				}
			} catch {
			}
        }

		public override void UpdateContent (INode _node)
		{
			try {
				// The passed node replaces the field before any check. Only a node whose script
				// was evaluated at creation is re-evaluated here, and only once the fragment has
				// been resumed.
				this.node = _node;
				if (hasEvaluatedJavascript && fragmentIsActive) {
					// Re-evaluation starts from the node store's copy of the node, not the already
					// evaluated field. Pending quantity is supplied only when the parent is
					// orderable; otherwise null and 0 are passed.
					INode i = app.NodeStore.NodeWithID (node.ID);
					INode parentNode = app.NodeStore.NodeWithID (node.ParentID);
                    if (parentNode is Node.Orderable) {
						Node.Orderable o = (Node.Orderable)parentNode;
						node = Utilities.EvaluateNodeJavascript (app, i, o, activity.orderableToAddCount);
						hasEvaluatedJavascript = true;
					} else {
						node = Utilities.EvaluateNodeJavascript (app, i, null, 0);
						hasEvaluatedJavascript = true;
					}
				}
				FragmentViewTag tag = new FragmentViewTag(node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);
				// The styles and views are rebuilt on the UI thread because this method is also
				// called from the refresh timer's worker thread.
				activity.RunOnUiThread (() => {
					cellStyles = new BrowserViewHelper.CellStyle(node);
               		innerWidthPx = BrowserViewHelper.SetContainerStyles(activity, cellStyles, fragmentView, node.ID, parentWidthPx);
					SetUpView();
				});
			} catch {
			}
		}
		public override void OnActivityCreated (Android.OS.Bundle bundle)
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
			try {
				// A button disabled by DisableOnClick comes back to life only when its ID is in
				// the application's re-enable list. The ID is then removed, so each entry
				// re-enables the button once.
				if (node.Type == "Node.FormControls.Button" && disableOnClick && fragmentIsActive) {
					CoreApplication app = (CoreApplication)this.Activity.Application;
					if (app.ControlsToReEnableByClientAction.Contains (node.ID)) {
						fragmentView.Enabled = true;
						fragmentView.Click += btnFormControlButton_Click;
						app.ControlsToReEnableByClientAction.Remove (node.ID);
						buttonIsDisabled = false;
					}
				}
				// On the first resume fragmentIsActive is still false, so the script is not re-run
				// straight after OnCreateView has just evaluated it. Later resumes refresh the
				// cell.
				if (hasEvaluatedJavascript && fragmentIsActive) {
					UpdateContent (node);
				}
			} catch {
			}
			// Set after the checks above, so only resumes after the first one count as returning
			// to the fragment.
			fragmentIsActive = true;
		}
		public override void OnDestroy ()
		{
			base.OnDestroy ();
			try {
				// The refresh timer is stopped first so no tick calls UpdateContent on a destroyed
				// fragment.
				if(timerInternalUpdate != null){
					timerInternalUpdate.Stop ();
					timerInternalUpdate.Dispose ();
				}
				if (node != null) {
					// The handler removed here mirrors the one OnCreateView attached. Leaf cells
					// that are not collapse triggers, and removable items, reach the last branch,
					// where removing a handler that was never added has no effect.
					if (node.Type == "Node.FormControls.Button") {
						if(fragmentView != null){
							fragmentView.Click -= btnFormControlButton_Click;
						}
						if(timerSlowRequestMessage != null){
							timerSlowRequestMessage.Stop ();
							timerSlowRequestMessage.Dispose ();
						}
					} else if (isCollapseTrigger) {
						fragmentView.Click -= btnCollapse_Click;
					} else {
						if(fragmentView != null){
							fragmentView.Click -= btnNavigate_Click;
						}
					}
				}
			} catch {
			}
		}
	}
}
