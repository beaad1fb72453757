/*
 * Renders one node as a tappable cell. newInstance stores the node, a tag name and the parent
 * width, and OnAttach keeps the hosting ActivityFragmentView. OnCreateView inflates the cell,
 * applies container styles, and calls SetUpView to fill the icon, labels, fonts, prices and
 * alignment from the node's Tags and cell styles. It then wires the tap: leaf nodes lose the
 * accessory icon, form buttons go through an optional confirmation to Submit, and other nodes
 * navigate directly. OnResume can re-enable a button that Submit disabled, and OnDestroy detaches
 * its handler and timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using AU = Core.Utilities;

namespace Core
{
	public class NodeFragment : Android.App.Fragment
    {
        /// <summary>
        /// Set in OnAttach and used by OnCreateView, Submit and the alignment code for
        /// localisation, navigation and density.
        /// </summary>
        public ActivityFragmentView activity;
        public Core.INode      node;
        public  string tagName;
        View _fragmentView;
        LinearLayout layoutTextHolder;
        ImageView icon;
        ImageView rightIcon;

        TextView txtTitle;
        TextView txtSubtitleOne;
        /// <summary>
        /// Set by SetUpView when the node has a Style.Icon tag. When false, the icon view is hidden
        /// and no left margin is reserved for it.
        /// </summary>
        bool renderIcon = false;
        /// <summary>
        /// Set by SetUpView from the Bucket.RemovableItem tag. OnCreateView reads it afterwards to
        /// skip wiring any click handler.
        /// </summary>
        bool isBucketRemovableItem = false;

        string bucketRemovableItemBucketID = string.Empty;
        string foregroundColour = string.Empty;
        /// <summary>
        /// Comes from the DisableOnClick tag. It makes Submit disable the cell and lets OnResume
        /// turn it back on.
        /// </summary>
        bool disableOnClick = false;
		/// <summary>
		/// Only stores values. Views and styles are built later in OnCreateView, so the node has to
		/// be set here before the fragment is shown.
		/// </summary>
		public static NodeFragment newInstance( Core.INode _node, string _tagName, float _parentWidthPx = 0f, bool actAsButton = false)
        {
            NodeFragment fragment = new NodeFragment() 
            {
				node                = _node,
                tagName             = _tagName,
                parentWidthPx = _parentWidthPx
            };
            return fragment;
        }

        BrowserViewHelper.CellStyle cellStyles;
        /// <summary>
        /// Passed on to SetContainerStyles; it stays 0 when the caller leaves it out.
        /// </summary>
        public float parentWidthPx;

        public Android.Views.View fragmentView
        {
            get { return _fragmentView; }
            // Every assignment also tags the view with a FragmentViewTag built from node and
            // tagName, wrapped as a Java object. node and tagName therefore need to be set before
            // the view is assigned.
            set 
			{ 
				_fragmentView = value;
				var fragViewTag = new FragmentViewTag(node, tagName);
				_fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(fragViewTag);
			}
        }
        public override void
         OnAttach (Activity _activity)
        {
            base.OnAttach (_activity);
            // The host has to be an ActivityFragmentView; any other activity makes this cast throw
            // InvalidCastException.
            activity = (ActivityFragmentView)_activity;
        }
        AlertDialog.Builder dialog;
        string strConfirmationMessage = string.Empty;
        string strSlowRequestMessage = string.Empty;
        public CoreApplication app;
        /// <summary>
        /// Created by Submit only when a slow request message is set, then stopped and disposed in
        /// OnDestroy.
        /// </summary>
        public System.Timers.Timer timerSlowRequestMessage;

        public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Android.OS.Bundle bundle)
        {
			// The view is inflated outside the try, so it is returned even when the node is null
			// or a later step fails.
			fragmentView = inflater.Inflate( Resource.Layout.browser_node_fragment, container, false);
            try {
                if (this.node != null)
                {
                    
                    app = (CoreApplication)this.activity.Application;
                    // Cell styles are derived once from the node and reused by SetUpView, so they
                    // have to exist before it runs.
                    cellStyles = new BrowserViewHelper.CellStyle(this.node);
                    BrowserViewHelper.SetContainerStyles(this.activity, cellStyles, fragmentView, this.node.ID, parentWidthPx);
                    
                    // Has to run before the checks below. It finds rightIcon and sets
                    // isBucketRemovableItem, which both of those checks read.
                    SetUpView();

                    if (node.Tags != null && node.Tags.ContainsKey("DisableOnClick"))
                    {
                        disableOnClick = true;
                    }

                    // Tag values are copied into fields here because the click handler and Submit
                    // read them later.
                    if (node.Tags != null && node.Tags.ContainsKey("ConfirmationMessage"))
                    {
                        strConfirmationMessage = node.Tags["ConfirmationMessage"];
                    }

                    if (node.Tags != null && node.Tags.ContainsKey("SlowRequestMessage"))
                    {
                        strSlowRequestMessage = node.Tags["SlowRequestMessage"];
                    }

                    // Removable bucket items get no click handler at all.
                    if (isBucketRemovableItem)
                    {

                    }
                    else
                    {
                        // TreeMode is matched in any letter case. Leaf nodes only hide the
                        // accessory icon and get no click handler.
                        if (node.Type == "Node" && node.TreeMode.ToLower() == "leaf")
                        {
                            rightIcon.Visibility = ViewStates.Gone;
                        }
                        else if (node.Type == "Node.FormControls.Button")
                        {
                            // Buttons use a named handler so that Submit, OnResume and OnDestroy
                            // can detach and re-attach it.
                            fragmentView.Click += btnFormControlButton_Click;
                        }
                        else
                        {
                            // Other nodes navigate straight away on tap, without the connectivity
                            // check that Submit makes.
                            fragmentView.Click += delegate
                            {
                                NavigationProcessor.StartNavigationIntent(this.node, activity);
                            };
                        }
                    }

					var fragViewTag = new FragmentViewTag(node, tagName);
					fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(fragViewTag);
                    
                }
            }
            catch { }
            return fragmentView;
        }


        private void btnFormControlButton_Click (object sender, EventArgs e)
        {
            // With a confirmation message, a localised "AreYouSure" dialog appears. OK calls
            // Submit and Cancel only dismisses the dialog. Without a message, Submit runs at once.
            if (!string.IsNullOrEmpty(strConfirmationMessage))
            {
                dialog = new AlertDialog.Builder(this.Activity);
                dialog.SetTitle(app.Localisation.GetStringWithKey("AreYouSure"));
                dialog.SetMessage(strConfirmationMessage);
                dialog.SetPositiveButton(app.Localisation.GetStringWithKey("OK"), 
                    delegate(object btnConfirm, DialogClickEventArgs de)
                {
                    Submit();
                    

                });

                dialog.SetNegativeButton(app.Localisation.GetStringWithKey("Cancel"), 
                    delegate(object btn, DialogClickEventArgs de)
                {
                    ((AlertDialog)btn).Dismiss();

                });

                dialog.Show();
            }
            else
            {
                Submit();
            }
        }

        public void Submit()
        {
            // Only the Connected case sends a request. Connecting and Disconnected each show a
            // short localised toast and do nothing else.
            switch (Utilities.DeviceIsConnected(activity))
            {
                case Utilities.DeviceConnectionStatus.Connected:
                    #region disable button if needed 

                    // The handler is detached as well as the view disabled, so repeated taps
                    // cannot submit again until OnResume finds this node's ID in the application's
                    // re-enable list.
                    if (disableOnClick)
                    {
                        fragmentView.Enabled = false;
                        fragmentView.Click -= btnFormControlButton_Click;
                    }

                    #endregion

                    #region slow connection message

                    if (!string.IsNullOrEmpty(strSlowRequestMessage))
                    {
                        // Starts a 3000 ms timer whose Elapsed handler stops it after the first
                        // elapse.
                        timerSlowRequestMessage = new System.Timers.Timer();
                        timerSlowRequestMessage.Interval = 3000;
                        timerSlowRequestMessage.Enabled = true;
                        timerSlowRequestMessage.Start();
                        timerSlowRequestMessage.Elapsed += delegate
                        {
                            timerSlowRequestMessage.Stop();
                        };
                    }

                    #endregion

					// The request names the click-event init type and this control's node ID.
					var request = new Dictionary<string,string> () {
						{ "InitType", "HandleControlClickEvent" },
						{ "ControlNodeID", this.node.ID }
					};
					// The callback posts its work with RunOnUiThread, so it works whichever thread
					// NavigationProcessor calls it on. A null result node is ignored.
					NavigationProcessor.GetNodeForNavAction(request, (ICoreActivity) this.activity, (resultNode) =>
						{

							if (resultNode != null) 
							{
								this.activity.RunOnUiThread(() =>{

									// Link results navigate through NavigationProcessor. Any other
									// node opens ABS_Browser_Activity with the result's ID as the
									// NodeID extra.
									if (resultNode is Node.Link)
									{
										NavigationProcessor.StartNavigationIntent(resultNode, activity);
										return;
									}

									Android.Content.Intent _intent = new Android.Content.Intent ();
									_intent.SetClass (activity, typeof (ABS_Browser_Activity));
									_intent.PutExtra ("NodeID", resultNode.ID);
									activity.StartActivity (_intent);

								});

							} 
						}
					);


                    break;
                case Utilities.DeviceConnectionStatus.Connecting:
                    Toast.MakeText((Context)activity, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
                    break;
                case Utilities.DeviceConnectionStatus.Disconnected:
                    Toast.MakeText((Context)activity, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
                    break;
                default: break;
            }
        }


        public void SetUpView()
        {
            try {
                // Child views are looked up first because everything after depends on them and on
                // cellStyles. A failure anywhere jumps to the outer catch and skips every later
                // step.
                layoutTextHolder = this.fragmentView.FindViewById(Resource.Id.container) as LinearLayout;
                icon             = this.fragmentView.FindViewById(Resource.Id.icon )       as ImageView;
                rightIcon        = this.fragmentView.FindViewById( Resource.Id.iconRight ) as ImageView;
                txtTitle         = this.fragmentView.FindViewById( Resource.Id.title )     as TextView;
                txtSubtitleOne   = this.fragmentView.FindViewById( Resource.Id.subtitle )  as TextView;

                // Before API 21, cells with no margin background colour get the touch-feedback
                // drawable as their background.
                if (((int)Android.OS.Build.VERSION.SdkInt < 21) && string.IsNullOrEmpty(cellStyles.strStyleCellMarginBackgroundColor))
                {
                    
                    fragmentView.SetBackgroundResource(Resource.Drawable.touch_feedback_holo);
                }

                // The default icon box is 50 dp in pixels, for example 100 px at density 2.
                var imgViewWidthPx = (int)( 50 * this.Activity.Resources.DisplayMetrics.Density);
                var imgViewHeightPx = (int)( 50 * this.Activity.Resources.DisplayMetrics.Density);

                if (this.node.Tags != null && this.node.Tags.ContainsKey("Style.Icon"))
                {
                    string strStyleIcon = node.Tags["Style.Icon"];

                    if (!string.IsNullOrEmpty(strStyleIcon))
                    {

                        // A custom size needs both W and H tags, and each is parsed on its own, so
                        // an unparsable value keeps the default for that side. Values are in dp,
                        // rounded: 40 at density 1.5 gives 40 × 1.5 + 0.5 = 60.5, stored as 60.
                        if (this.node.Tags.ContainsKey("Style.Icon.W") && this.node.Tags.ContainsKey("Style.Icon.H"))
                        {
                            int intWidth;
                            if (int.TryParse(node.Tags["Style.Icon.W"], out intWidth))
                            {
                                imgViewWidthPx = (int)(intWidth * this.Activity.Resources.DisplayMetrics.Density + 0.5f);

                                this.icon.LayoutParameters.Width = imgViewWidthPx;
                            }

                            int intHeight;
                            if (int.TryParse(node.Tags["Style.Icon.H"], out intHeight))
                            {
                                imgViewHeightPx = (int)(intHeight * this.Activity.Resources.DisplayMetrics.Density + 0.5f);
                                this.icon.LayoutParameters.Height = imgViewHeightPx;
                            }

                        }


                        // The image load runs in the background and is not awaited, so the icon is
                        // shown and padded while the image may still be loading.
                        var task = Task.Run(async () =>
                            {
                                await BrowserViewHelper.GetImageViewImage(activity, this.icon, strStyleIcon, imgViewWidthPx, imgViewHeightPx, true);
                            });

                        this.icon.Visibility = ViewStates.Visible;
                        float density = this.Activity.Resources.DisplayMetrics.Density;
						// 5 dp of top and bottom padding, rounded to pixels, for rows that show an
						// icon.
						int paddingPixel = (int)(5 * density + 0.5f);

						layoutTextHolder.SetPadding(0, paddingPixel, 0, paddingPixel);
                    }
                    // Set whenever the Style.Icon key exists, even with an empty value, so the
                    // icon view is then not hidden further down.
                    renderIcon = true;
                }





                if( !string.IsNullOrEmpty( cellStyles.strStyleCellHideAccessory ) && cellStyles.strStyleCellHideAccessory == "1" ) 
                {
                    rightIcon.Visibility = ViewStates.Gone;
                }

                // Whenever the accessory is gone at this point, the text holder's right margin is
                // set to 0 so the text can use that space.
                if( rightIcon.Visibility == ViewStates.Gone )
                {
                    RelativeLayout.LayoutParams lp   = (RelativeLayout.LayoutParams)this.layoutTextHolder.LayoutParameters;
                    lp.SetMargins( lp.LeftMargin, lp.TopMargin, 0, lp.BottomMargin );
                    this.layoutTextHolder.LayoutParameters = lp;
                }

                // Hiding the label hides both the title and the subtitle.
                if( !string.IsNullOrEmpty( cellStyles.strStyleCellHideLabel ) && cellStyles.strStyleCellHideLabel == "1" ) 
                {
                    txtTitle.Visibility = ViewStates.Gone;
                    txtSubtitleOne.Visibility = ViewStates.Gone;
                }

                if ( !string.IsNullOrEmpty( cellStyles.strStyleCellFontSize ) ) 
                {
                    txtTitle.SetTextSize( ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp( cellStyles.strStyleCellFontSize ) );
                }

                // With no subtitle size set, the subtitle falls back to three sp less than the
                // title size.
                if ( !string.IsNullOrEmpty( cellStyles.strStyleCellSubtitleFontSize ) )
                {
                    txtSubtitleOne.SetTextSize( ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp( cellStyles.strStyleCellSubtitleFontSize ) );
                } 
                else if (! string.IsNullOrEmpty (cellStyles.strStyleCellFontSize)) 
                {
                    txtSubtitleOne.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (cellStyles.strStyleCellFontSize) - 3);
                }

                // Both bucket values count only when non-empty.
                if (node.Tags != null && node.Tags.ContainsKey("Bucket.RemovableItem") && !string.IsNullOrEmpty(node.Tags["Bucket.RemovableItem"]))
                {
                    isBucketRemovableItem = true;
                }

                if (node.Tags != null && node.Tags.ContainsKey("Bucket.RemovableItem.BucketID") && !string.IsNullOrEmpty(node.Tags["Bucket.RemovableItem.BucketID"]))
                {
                    bucketRemovableItemBucketID = node.Tags["Bucket.RemovableItem.BucketID"];
                }

                if (!renderIcon)
                {
                    icon.Visibility = ViewStates.Gone;
                }
				// The title is the node name, cleaned and with its tags stripped.
				txtTitle.Text = AU.StripTagsCharArray (AU.CleanText (node.Name));


                if (!string.IsNullOrEmpty(foregroundColour))
                {

                    var foregroundColor = AU.GetColorFromHexString(foregroundColour);                    

                    txtSubtitleOne.SetTextColor(foregroundColor);
                    txtTitle.SetTextColor(foregroundColor);

                }

                // An empty subtitle hides the view; the price block below can make it visible
                // again.
                if (!string.IsNullOrEmpty(node.Subtitle)) 
				{
						txtSubtitleOne.Text = AU.StripTagsCharArray(AU.CleanText(node.Subtitle));
				}
                else {
                    txtSubtitleOne.Visibility = ViewStates.Gone;
                }

                // Font errors are caught here so that the price and alignment steps still run. The
                // subtitle font is applied after the shared font, so it overrides it for the
                // subtitle only.
                try
                {
                    if (node.Tags != null)
                    {
                        if (node.Tags.ContainsKey("Style.Cell.FontName"))
                        {
                            Typeface font = app.GetTypeFace(this.Activity, node.Tags["Style.Cell.FontName"] + ".ttf");
                            if (font != null)
                            {
                                txtTitle.SetTypeface(font, TypefaceStyle.Normal);
                                txtSubtitleOne.SetTypeface(font, TypefaceStyle.Normal);
                            }
                        }

                        if (node.Tags.ContainsKey("Style.Cell.Subtitle.FontName"))
                        {
                            Typeface font = app.GetTypeFace(this.Activity, node.Tags["Style.Cell.Subtitle.FontName"] + ".ttf");
                            if (font != null)
                            {
                                txtSubtitleOne.SetTypeface(font, TypefaceStyle.Normal);
                            }
                        }
                    }
                }
                catch { }

                if (node is Node.Orderable.Purchaseable)
                {

                    // nodesHavePrice is true when any purchaseable descendant has a price other
                    // than zero, negatives included.
                    var priceableNodes = app.NodeStore.Descendants(node.ID, "Node.Orderable.Purchaseable");
                    bool nodesHavePrice = priceableNodes.Any(n => (n as Node.Orderable.Purchaseable).Price != 0);
                  
                    // When descendants have prices and relative price display is suppressed, the
                    // subtitle shows the localised "TapForPrices" whatever this node's own price
                    // is.
                    if (nodesHavePrice && app.SuppressRelativePriceDisplay)
                    {
						txtSubtitleOne.Text = app.Localisation.GetStringWithKey("TapForPrices");
                        txtSubtitleOne.Visibility = ViewStates.Visible;
                    }
                    else {


                        try
                        {
                            // A positive price is shown with the currency prefix and two decimals
                            // in the invariant culture, for example 1234.5 as "1,234.50". "From"
                            // is added when descendants are priced and display is not suppressed.
                            // Zero or a negative price hides the subtitle.
                            if (((Node.Orderable.Purchaseable)node).Price > 0)
                            {
                                if (!app.SuppressRelativePriceDisplay && nodesHavePrice)
                                {
									txtSubtitleOne.Text = app.Localisation.GetStringWithKey("From") + " " + app.Localisation.GetStringWithKey("CurrencyPrefixSymbol") + ((Node.Orderable.Purchaseable)node).Price.ToString("N2", CultureInfo.InvariantCulture);
                                }
                                else
                                {
									txtSubtitleOne.Text = app.Localisation.GetStringWithKey("CurrencyPrefixSymbol") + ((Node.Orderable.Purchaseable)node).Price.ToString("N2", CultureInfo.InvariantCulture);
                                }

                                txtSubtitleOne.Visibility = ViewStates.Visible;
                            }
                            else
                            {
                                txtSubtitleOne.Visibility = ViewStates.Gone;
                            }
                        }
                        catch (Exception)
                        {
                            // If formatting throws, the raw price followed by " GBP" is shown
                            // instead.
                            txtSubtitleOne.Text = ((Node.Orderable.Purchaseable)node).Price.ToString() + " GBP";
                            txtSubtitleOne.Visibility = ViewStates.Visible;
                        }

                    }
                }

                
				#region Textalign

				// Null or unknown values leave the alignment as the layout defines it.
				switch ( cellStyles.strStyleCellTextAlign ) 
				{
					case "left":
						// Each Gravity assignment replaces the one before, so the final gravity
						// for "left" is CenterVertical alone. The text holder itself is pinned
						// left by AlignParentLeft.
						txtTitle.Gravity = GravityFlags.Left;
						txtSubtitleOne.Gravity = GravityFlags.Left;

						txtTitle.Gravity = GravityFlags.CenterVertical;
						txtSubtitleOne.Gravity = GravityFlags.CenterVertical;

						RelativeLayout.LayoutParams lpTextHolder = (RelativeLayout.LayoutParams)this.layoutTextHolder.LayoutParameters;
						lpTextHolder.AddRule( LayoutRules.AlignParentLeft );

						this.layoutTextHolder.LayoutParameters = lpTextHolder;

						// Reserves a 50 dp left margin for the icon, converted with the host
						// activity's density, for example 150 px at density 3.
						if( renderIcon )
						{
							int iconWidthCellAllowanceInDp = 50;
							float activityDensity = activity.activityDensity;
							int iconWidthCellAllowanceInPixels = (int)(iconWidthCellAllowanceInDp * activityDensity);

							RelativeLayout.LayoutParams lp = (RelativeLayout.LayoutParams)this.layoutTextHolder.LayoutParameters;
							lp.SetMargins(iconWidthCellAllowanceInPixels, lp.TopMargin, lp.RightMargin, lp.BottomMargin);
							this.layoutTextHolder.LayoutParameters = lp;
						}
						break;	
					case "center":
						txtTitle.Gravity = GravityFlags.Center;
						txtSubtitleOne.Gravity = GravityFlags.Center;
						RelativeLayout.LayoutParams lpTextHolderCenter = (RelativeLayout.LayoutParams)this.layoutTextHolder.LayoutParameters;
						lpTextHolderCenter.AddRule( LayoutRules.CenterInParent );
						this.layoutTextHolder.LayoutParameters = lpTextHolderCenter;
						break;	
					case "right":
						txtTitle.Gravity = GravityFlags.Right;
						txtSubtitleOne.Gravity = GravityFlags.Right;
						// These lines replace the Right-only gravity set just above, leaving Right
						// combined with CenterVertical.
						txtTitle.Gravity = GravityFlags.Right | GravityFlags.CenterVertical;
						txtSubtitleOne.Gravity = GravityFlags.Right | GravityFlags.CenterVertical;

						RelativeLayout.LayoutParams lpTextHolderRight = (RelativeLayout.LayoutParams)this.layoutTextHolder.LayoutParameters;

						lpTextHolderRight.AddRule( LayoutRules.AlignParentRight );
						this.layoutTextHolder.LayoutParameters = lpTextHolderRight;

						break;
					default: break;
				}

				#endregion
            } catch {


                    
            }



        }

        public override void OnActivityCreated (Android.OS.Bundle bundle)
		{	
			base.OnActivityCreated (bundle);

        }

        public override void
         OnDestroyView ()
        {
            base.OnDestroyView ();
        }

        public override void
         OnCreateContextMenu (IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
        {
            base.OnCreateContextMenu (menu, view, menuInfo);
        }

        public override void
         OnPause ()
        {
            base.OnPause ();
        }

        public override void
         OnResume ()
        {
            base.OnResume ();
            try
            {
                // Applies only to buttons that disable on click. The application's
                // ControlsToReEnableByClientAction list must contain this node's ID, which is
                // removed once used, so each entry re-enables the button once.
                if (node.Type == "Node.FormControls.Button" && disableOnClick)
                {
                    CoreApplication app = (CoreApplication)this.Activity.Application;
                    #region re-enable the control

                    if (app.ControlsToReEnableByClientAction.Contains(node.ID)) 
                    {
                        fragmentView.Enabled = true;

                        fragmentView.Click += btnFormControlButton_Click;
                        app.ControlsToReEnableByClientAction.Remove(node.ID);
                    }

                    #endregion
                }
            }
            catch { }
        }

        public override void
         OnDestroy ()
        {
            base.OnDestroy ();
            
            try
            {
                // Only Button nodes attach the named handler or create the timer, so only they are
                // cleaned up here. Errors are swallowed.
                if (node != null && node.Type == "Node.FormControls.Button")
                {
                    if (fragmentView != null)
                    {
                        fragmentView.Click -= btnFormControlButton_Click;
                    }

                    if (timerSlowRequestMessage != null)
                    {
                        timerSlowRequestMessage.Stop();
                        timerSlowRequestMessage.Dispose();
                    }
                }
            }
            catch { }
        }

    }
}
