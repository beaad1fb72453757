/*
 * Renders one node as a tappable cell, with an optional icon loaded from a tag value, a title and
 * subtitle label (or a computed price) and an optional delete icon for removable bucket items. The
 * node's Tags dictionary drives every choice: SetUpCustomProperties reads the behaviour flags, and
 * SetUpCustomView builds the views and wires exactly one click path. That path either confirms and
 * removes a bucket item, submits a form button through NavigationProcessor, or navigates straight
 * to the node. Submit can disable the button, and OnResume turns it back on only when the
 * application lists this node's ID in ControlsToReEnableByClientAction.
 */
using System;
using Android.OS;
using Android.App;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;
using Android.Util;
using System.Threading;
using Android.Graphics.Drawables;
using System.Timers;
using Android.Content.PM;
using System.Xml.Linq;
using Java.Util;
using Android.Content;
using Android.Telephony;
using Android.Locations;
using Android.Gms.Maps.Model;
using Core;
using Android.Gms.Maps;

namespace Core
{
	/// <summary>
	/// Cell fragment for a single INode. Its views are placed inside the base class's
	/// layoutContent, which is used here as a RelativeLayout, and clicks go to the base class's
	/// fragmentView.
	/// </summary>
	public class Node_Dynamic_Fragment : Base_Dynamic_Fragment
	{
		/// <summary>
		/// Set in OnCreate. It supplies localised strings, the node store for price lookups,
		/// typefaces and the re-enable list.
		/// </summary>
		private CoreApplication app;

		private ImageView icon;
		private ImageView rightIcon;
		private TextView txtTitle;
		private TextView txtSubtitle;
		/// <summary>
		/// Created only when the label has both a title and a subtitle; otherwise it stays null.
		/// </summary>
		private LinearLayout layoutTextHolder;

		/// <summary>
		/// Builder for the form button's confirmation dialog, rebuilt on each click that needs
		/// confirmation.
		/// </summary>
		Android.App.AlertDialog.Builder dialog;

		/// <summary>
		/// True when the node has a DisableOnClick tag; the tag's value is ignored. Submit then
		/// disables the cell until OnResume re-enables it.
		/// </summary>
		bool disableOnClick = false;
		string strConfirmationMessage = string.Empty;
		/// <summary>
		/// Created anew on each Submit that has a slow-request message, and stopped either by its
		/// own first tick or by the server reply.
		/// </summary>
		public System.Timers.Timer timerSlowRequestMessage;
		string strSlowRequestMessage = string.Empty;
		/// <summary>
		/// Set when a Bucket.RemovableItem tag is present. The cell then shows a delete icon, and
		/// only that icon handles clicks.
		/// </summary>
		bool isBucketRemovableItem = false;
		string bucketRemovableItemBucketID = string.Empty;

		public Node_Dynamic_Fragment() : base()
		{
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// Relies on the base class's activity already being set, and on the host application
			// being a CoreApplication.
			this.app = (CoreApplication)((Activity)this.activity).Application;
		}

		/// <summary>
		/// Only stores the node, tag name and parent width; views are built later by the base
		/// class's lifecycle.
		/// </summary>
		public static Node_Dynamic_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx=0, bool actAsButton = false)
		{
			var fragment = new Node_Dynamic_Fragment ();
			fragment.node = _node;
			fragment.tagName = _tagName; 
			fragment.parentWidthPx = _parentWidthPx;

			return fragment;
		}

		public override void SetUpCustomProperties()
		{
			// Each of these checks guards against a null Tags dictionary. A missing key leaves the
			// default: no disabling, and an empty string for either message.
			if(node.Tags != null && node.Tags.ContainsKey("DisableOnClick"))
				this.disableOnClick = true;

			if(node.Tags != null && node.Tags.ContainsKey("ConfirmationMessage"))
				this.strConfirmationMessage = node.Tags["ConfirmationMessage"];

			if(node.Tags != null && node.Tags.ContainsKey("SlowRequestMessage"))
				this.strSlowRequestMessage = node.Tags["SlowRequestMessage"];
		}

		public override void SetUpCustomView()
		{
			int iconWidthPx = 0;
			int iconHeightPx = 0;
			int intLeft = 0;
			int intRight = 0;

			// The Style.Icon value is handed to BrowserViewHelper as the image source, so the icon
			// view exists before its image does.
			if(node.Tags != null && node.Tags.ContainsKey("Style.Icon"))//if node tags aren't null and they contains style.icon
			{
				icon = new ImageView(this.activity);
				icon.Id = Android.Views.View.GenerateViewId();
				// The icon's generated ID anchors the label with a RightOf rule. Zero means there
				// is no icon.
				intLeft = icon.Id;
				icon.SetScaleType(ImageView.ScaleType.FitCenter);
				layoutContent.AddView(icon);

				//get our icon size from style.icon.w and h tags
				if(node.Tags.ContainsKey("Style.Icon.W") && node.Tags.ContainsKey("Style.Icon.H"))
				{
					Int32 iconWidth = Convert.ToInt32 (node.Tags ["Style.Icon.W"]);
					// Converts dp to px with rounding. For example, a W of 40 at density 2.0 gives
					// 40 * 2.0 + 0.5 = 80.5, which truncates to 80 px. Convert.ToInt32 throws if
					// the tag value is not a whole number.
					iconWidthPx = (int)(iconWidth * ((Activity)this.activity).Resources.DisplayMetrics.Density + 0.5f);

					Int32 iconHeight = Convert.ToInt32 (node.Tags ["Style.Icon.H"]);
					iconHeightPx = (int)(iconHeight * ((Activity)this.activity).Resources.DisplayMetrics.Density + 0.5f);

				}
				else//no icon w or h, make it about 50 dp square
				{
					// The default is 50 dp square. At density 1.5 this gives 50 * 1.5 + 0.5 =
					// 75.5, or 75 px for both sides.
					iconWidthPx = (int)(50 * ((Activity)this.activity).Resources.DisplayMetrics.Density + 0.5f);
					iconHeightPx = iconWidthPx;
				}
				//Create layout parameters for icon
				var layoutParams = new RelativeLayout.LayoutParams(iconWidthPx, iconHeightPx);
				icon.LayoutParameters = layoutParams;

				//Start the async map of the icon content
				Task t = new Task(async delegate {
					await BrowserViewHelper.GetImageViewImage((Activity)this.activity, icon, node.Tags ["Style.Icon"], iconWidthPx, iconHeightPx, true); //async map the image
				});
				t.Start();
			}

			if(node.Tags != null && node.Tags.ContainsKey("Bucket.RemovableItem"))
			{
				this.isBucketRemovableItem = true;
			}
			// A missing BucketID tag leaves an empty string, and that empty string is what gets
			// passed to RemoveBucketItem.
			if(node.Tags != null && node.Tags.ContainsKey("Bucket.RemovableItem.BucketID"))
			{
				this.bucketRemovableItemBucketID = node.Tags["Bucket.RemovableItem.BucketID"];
			}

			if(this.isBucketRemovableItem == true)
			{
				rightIcon = new ImageView(this.activity);
				this.layoutContent.AddView(rightIcon);
				rightIcon.Id = Android.Views.View.GenerateViewId();
				// intRight is stored so the two-line label can be placed LeftOf the delete icon.
				intRight = rightIcon.Id;
				rightIcon.SetImageResource(Resource.Drawable.icon_BucketDelete);
				int deleteIconPx = (int)(50 * ((Activity)this.activity).Resources.DisplayMetrics.Density + 0.5f);
				int deleteIconHeightPx = deleteIconPx;
				RelativeLayout.LayoutParams layoutParams = new RelativeLayout.LayoutParams(deleteIconPx, deleteIconHeightPx);
				// Pins the delete icon to the right edge, opposite the left-hand content icon.
				layoutParams.AddRule(LayoutRules.AlignParentRight);
				rightIcon.LayoutParameters = layoutParams;
			}

			bool hideLabel = false;
			// Only the exact value "1" hides the label; any other value shows it.
			if(node.Tags != null && node.Tags.ContainsKey("Style.Cell.HideLabel") && node.Tags["Style.Cell.HideLabel"] == "1")
				hideLabel = true;
 
			if(!hideLabel)//if hidelabel is not set or hidelabel is not 1
			{
				string title = string.Empty;
				string subtitle = string.Empty;
				if(!string.IsNullOrEmpty(node.Name))
				{
					// Markup is cleaned and stripped from the name, so the label shows plain text.
					title = Core.Utilities.StripTagsCharArray(Core.Utilities.CleanText(node.Name));
				}
				if(!string.IsNullOrEmpty(node.Subtitle))
				{
					subtitle = Core.Utilities.StripTagsCharArray(Core.Utilities.CleanText(node.Subtitle));
				}
                else if (node is Node.Orderable.Purchaseable && app != null)//may have an end node with orderable product and no subtitle override, check if subnodes are also products and have a price, if so, display 'from' price
                {
                    IEnumerable<INode> prods = app.NodeStore.Descendants(node.ID, "Node.Orderable.Purchaseable");
                    // True when at least one purchasable descendant has a non-zero price.
                    bool anyPricesAvailable = prods.Any(n => (n as Node.Orderable.Purchaseable).Price != 0);
                    // When prices exist but relative display is suppressed, a localised "tap for
                    // prices" prompt replaces any figure.
                    if (anyPricesAvailable && app.SuppressRelativePriceDisplay)
                    {
                        subtitle = app.Localisation.GetStringWithKey("TapForPrices");
                    }
                    else
                    {
                        try//display as a range or as a single price
                        {
							// A zero or negative own price leaves the subtitle empty, so the cell
							// falls back to the title-only layout.
							if (((Node.Orderable.Purchaseable)node).Price > 0)
							{
								if (!app.SuppressRelativePriceDisplay && anyPricesAvailable)
								{
									// "N2" with the invariant culture always gives two decimals
									// and comma grouping. A price of 1234.5 becomes "1,234.50",
									// giving the From text, a space, the currency prefix and then
									// "1,234.50".
									subtitle = app.Localisation.GetStringWithKey("From") + " " + app.Localisation.GetStringWithKey("CurrencyPrefixSymbol") + ((Node.Orderable.Purchaseable)node).Price.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
								}
								else
								{
									subtitle = app.Localisation.GetStringWithKey("CurrencyPrefixSymbol") + ((Node.Orderable.Purchaseable)node).Price.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
								}
							}
                        }
                        catch//unknown or non english locale
                        {
                            // On any exception the price falls back to the default ToString for
                            // the current culture, without the From wording.
                            subtitle = app.Localisation.GetStringWithKey("CurrencyPrefixSymbol") + ((Node.Orderable.Purchaseable)node).Price.ToString();
                        }
                    }
                }

				// A title is required. When the title is empty, nothing is added even if a
				// subtitle was built.
				if(!string.IsNullOrEmpty(title) && string.IsNullOrEmpty(subtitle))//label with only a title
				{
					txtTitle = new TextView(this.activity);
					txtTitle.Text = title;
					var titleParams = new RelativeLayout.LayoutParams(WindowManagerLayoutParams.WrapContent, WindowManagerLayoutParams.WrapContent);

					// CenterVertical keeps the text in line with the icon, which is also
					// vertically centred.
					titleParams.AddRule(LayoutRules.CenterVertical); //centered vertically, icon is vertically centered, so title will center with it
					if(intLeft != 0)
					{
						titleParams.AddRule(LayoutRules.RightOf, intLeft);
					}
					txtTitle.LayoutParameters = titleParams;

					//start mod 29JUL2015 - propagate font colour down through controls in cascade
					if(!string.IsNullOrEmpty(foregroundColour))
					{
						// foregroundColour comes from the base class and is parsed as a hex colour
						// string.
						Android.Graphics.Color fcolour = Utilities.GetColorFromHexString(foregroundColour);
						txtTitle.SetTextColor(fcolour); 
					}
					//end mod 29JUL2015
					this.layoutContent.AddView(txtTitle);
				}
				else if(!string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(subtitle))//label with a title and a subtitle
				{
					//need to make the label an outer LinearLayou with a vertical orientation and then add textviews to it
					layoutTextHolder = new LinearLayout(this.activity);
					// Vertical stacking puts the subtitle under the title inside one block, and
					// that block is what gets positioned relative to the icons.
					layoutTextHolder.Orientation = Orientation.Vertical;
					var textHolderLayoutParams = new RelativeLayout.LayoutParams(WindowManagerLayoutParams.WrapContent, WindowManagerLayoutParams.WrapContent);
					textHolderLayoutParams.AddRule(LayoutRules.CenterVertical); //centered vertically, icon is vertically centered, so title will center with it
					if(intLeft != 0)
					{
						textHolderLayoutParams.AddRule(LayoutRules.RightOf, intLeft);
					} 

					// With no delete icon, intRight is 0, which RelativeLayout reads as the rule
					// being off, so the block is not limited on the right.
					textHolderLayoutParams.AddRule(LayoutRules.LeftOf, intRight);
					layoutTextHolder.LayoutParameters = textHolderLayoutParams;
					this.layoutContent.AddView(layoutTextHolder);

					txtTitle = new TextView(this.activity);
					txtTitle.Text = title;

					txtSubtitle = new TextView(this.activity);
					txtSubtitle.Text = subtitle;

					//start mod 29JUL2015 - propagate font colour down through controls in cascade
					if(!string.IsNullOrEmpty(foregroundColour))
					{
						Android.Graphics.Color fcolour = Utilities.GetColorFromHexString(foregroundColour);
						txtTitle.SetTextColor(fcolour);
						txtSubtitle.SetTextColor(fcolour); 
					}
					//end mod 29JUL2015

					layoutTextHolder.AddView(txtTitle);
					layoutTextHolder.AddView(txtSubtitle);
				}

				// The title defaults to 18 sp unless Style.Cell.FontSize gives a size.
				if(txtTitle != null)
				{
					if(node.Tags != null && node.Tags.ContainsKey("Style.Cell.FontSize"))
					{
						txtTitle.SetTextSize(ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp(node.Tags["Style.Cell.FontSize"]));
					}
					else
						txtTitle.SetTextSize(ComplexUnitType.Sp, 18);
				}

				// Subtitle size comes from its own tag first, then from the title's size minus 3
				// sp, and otherwise defaults to 14 sp.
				if(txtSubtitle != null && node.Tags != null)
				{
					if(node.Tags.ContainsKey("Style.Cell.Subtitle.FontSize"))
					{
						txtSubtitle.SetTextSize(ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp(node.Tags["Style.Cell.Subtitle.FontSize"]));
					}
					else if(node.Tags.ContainsKey("Style.Cell.FontSize"))
						txtSubtitle.SetTextSize(ComplexUnitType.Sp, (BrowserViewHelper.SetFontSizeInSp(node.Tags["Style.Cell.FontSize"]) - 3));
					else
						txtSubtitle.SetTextSize(ComplexUnitType.Sp, 14);
				}

				if(node.Tags != null && node.Tags.ContainsKey("Style.Cell.FontName") && txtTitle != null)
				{
					// The tag holds a font name without its extension, so ".ttf" is added. A null
					// typeface leaves the default font in place.
					Android.Graphics.Typeface tf = app.GetTypeFace(this.activity, node.Tags["Style.Cell.FontName"]+".ttf");
					if(tf != null)
						txtTitle.SetTypeface(tf, TypefaceStyle.Normal);
				}

				//needs to be a subtitle typeface
				if(node.Tags != null && node.Tags.ContainsKey("Style.Cell.Subtitle.FontName") && txtSubtitle != null)
				{
					Android.Graphics.Typeface tf = app.GetTypeFace(this.activity, node.Tags["Style.Cell.Subtitle.FontName"]+".ttf");
					if(tf != null)
						txtSubtitle.SetTypeface(tf, TypefaceStyle.Normal);
				}

				//Set text alignment on txt fields - left, right or center
				if(node.Tags != null && node.Tags.ContainsKey("Style.Cell.TextAlign"))
				{
                    // Picks the overload to match the layout built above. A single title sits
                    // directly in layoutContent, while a title with a subtitle lives in
                    // layoutTextHolder.
                    if(txtTitle != null && txtSubtitle == null)
                    {
                        SetTextAlignment(node.Tags ["Style.Cell.TextAlign"], iconWidthPx, txtTitle);
                    }
                    else if(txtTitle != null && txtSubtitle != null)
                    {
                        SetTextAlignment(node.Tags ["Style.Cell.TextAlign"], iconWidthPx, txtTitle, txtSubtitle, layoutTextHolder);
                    }
				}
			}

			if(this.isBucketRemovableItem)
			{
				// The delete icon, not the whole cell, gets the handler. So a removable bucket
				// item cell has no cell-wide click.
				rightIcon.Click += BucketDeleteIconClick;
			}
			else if(node.Type == "Node.FormControls.Button")
			{
				// Form buttons go through confirmation and Submit rather than plain navigation.
				fragmentView.Click += btnFormControlButton_Click;
			}
            else
            {
                fragmentView.Click += delegate(object sender, EventArgs e)
                {
                    // Ordinary cells navigate straight to their own node.
                    NavigationProcessor.StartNavigationIntent(this.node, this.activity);
                };
            }
		}

		/// <summary>
		/// Aligns a title that has no subtitle. The layout params are replaced with full width,
		/// which drops the CenterVertical and RightOf rules set earlier, so alignment comes only
		/// from gravity. An unknown alignment string still replaces the params but leaves the
		/// gravity unchanged.
		/// </summary>
		public void SetTextAlignment(string strAlignment, int iconWidthPx, TextView txtTitle)
		{
			var titleParams = new RelativeLayout.LayoutParams(WindowManagerLayoutParams.MatchParent, WindowManagerLayoutParams.WrapContent); 
			txtTitle.LayoutParameters = titleParams;
			switch(strAlignment)
			{
			case "left":
				txtTitle.Gravity = GravityFlags.Left;
				txtTitle.Gravity |= GravityFlags.CenterVertical;
				break;
			case "center":
				txtTitle.Gravity = GravityFlags.Center;
				if (iconWidthPx != 0) //shift the text away from the icon if there is an icon, otherwise its centered in the remaining space
				{
					// Left padding equal to the icon width centres the text in the space beside
					// the icon. For example, an 80 px icon gives 80 px of padding.
					txtTitle.SetPadding(iconWidthPx, 0, 0, 0);
				}
				break;
			case "right":
				txtTitle.Gravity = GravityFlags.Right;
				txtTitle.Gravity |= GravityFlags.CenterVertical;
				break;
			default:
				break;
			}
		}

		public void SetTextAlignment(string strAlignment, int iconWidthPx, TextView txtTitle, TextView txtSubtitle, LinearLayout layoutTextHolder)
		{
			// The text views sit inside the LinearLayout holder, so they take LinearLayout params,
			// full width so gravity can align the text.
			var titleParams = new LinearLayout.LayoutParams(WindowManagerLayoutParams.MatchParent, WindowManagerLayoutParams.WrapContent);
			txtTitle.LayoutParameters = titleParams;

			var subParams = new LinearLayout.LayoutParams(WindowManagerLayoutParams.MatchParent, WindowManagerLayoutParams.WrapContent);
			txtSubtitle.LayoutParameters = subParams;

			switch(strAlignment)
			{
			case "left":
				txtTitle.Gravity = GravityFlags.Left;
				txtSubtitle.Gravity = GravityFlags.Left;
				txtTitle.Gravity |= GravityFlags.CenterVertical;
				txtSubtitle.Gravity |= GravityFlags.CenterVertical;
				// The cast depends on SetUpCustomView having given the holder RelativeLayout
				// params. The new rule is added to those params, so its earlier rules are kept.
				var textHolderParams = (RelativeLayout.LayoutParams)layoutTextHolder.LayoutParameters;
				textHolderParams.AddRule(LayoutRules.AlignParentLeft);
				layoutTextHolder.LayoutParameters = textHolderParams;
				if (iconWidthPx != 0) //shift the text away from the icon if there is an icon
				{
					var iconShiftParams = (RelativeLayout.LayoutParams)layoutTextHolder.LayoutParameters;
					// Only the left margin changes; it is set to the icon width so the
					// left-aligned block clears the icon.
					iconShiftParams.SetMargins(iconWidthPx, iconShiftParams.TopMargin, iconShiftParams.RightMargin, iconShiftParams.BottomMargin);
					layoutTextHolder.LayoutParameters = iconShiftParams;
				}
				break;
			case "center":
				txtTitle.Gravity = GravityFlags.Center;
				txtSubtitle.Gravity = GravityFlags.Center;
				var centerParams = (RelativeLayout.LayoutParams)layoutTextHolder.LayoutParameters;
				centerParams.AddRule(LayoutRules.CenterHorizontal);
				layoutTextHolder.LayoutParameters = centerParams;
				break;
			case "right":
				txtTitle.Gravity = GravityFlags.Right;
				txtSubtitle.Gravity = GravityFlags.Right;
				txtTitle.Gravity |= GravityFlags.CenterVertical;
				txtSubtitle.Gravity |= GravityFlags.CenterVertical;
				var rightParams = (RelativeLayout.LayoutParams)layoutTextHolder.LayoutParameters;
				rightParams.AddRule(LayoutRules.AlignParentRight);
				layoutTextHolder.LayoutParameters = rightParams;
				break;
			default:
				break;
			}
		}

		/// <summary>
		/// Asks for confirmation before removing this node from the bucket named by
		/// bucketRemovableItemBucketID. Cancel only closes the dialog.
		/// </summary>
		void BucketDeleteIconClick(object sender, EventArgs eventArgs)
		{
			Android.App.AlertDialog.Builder deleteDialog = new Android.App.AlertDialog.Builder(activity);
			deleteDialog.SetTitle(app.Localisation.GetStringWithKey("Confirm"));
			deleteDialog.SetMessage(app.Localisation.GetStringWithKey("ConfirmBucketItemDelete"));
			deleteDialog.SetPositiveButton(app.Localisation.GetStringWithKey("OK"), delegate(object btn, DialogClickEventArgs e)
			{
				RowInnerFragment.RemoveBucketItem(this, this.activity, this.node, this.bucketRemovableItemBucketID);
			});
			deleteDialog.SetNegativeButton("Cancel", delegate(object btn, DialogClickEventArgs e)
			{
				((AlertDialog)btn).Dismiss();
			});

			deleteDialog.Show();
		}

		/// <summary>
		/// A ConfirmationMessage tag puts an "are you sure" dialog in front of Submit. Without it,
		/// Submit runs straight away.
		/// </summary>
		void btnFormControlButton_Click(object sender, EventArgs e)
		{
			if(!string.IsNullOrEmpty(this.strConfirmationMessage))
			{
				dialog = new Android.App.AlertDialog.Builder(this.Activity);
				dialog.SetTitle(this.app.Localisation.GetStringWithKey("AreYouSure"));
				dialog.SetMessage(this.strConfirmationMessage);
				dialog.SetPositiveButton(this.app.Localisation.GetStringWithKey("OK"), delegate(object btnConfirm, DialogClickEventArgs de)
				{
					this.Submit();
				});
				dialog.SetNegativeButton(this.app.Localisation.GetStringWithKey("Cancel"), delegate(object btn, DialogClickEventArgs de)
				{
					((AlertDialog)btn).Dismiss();
				});

				dialog.Show();
			}
			else
			{
				this.Submit();
			}
		}

		/// <summary>
		/// Sends a HandleControlClickEvent request for this node, but only while the device is
		/// connected. While it is connecting or offline, the user sees a localised toast and
		/// nothing is sent.
		/// </summary>
		public void Submit()
		{
			if(Utilities.DeviceIsConnected(this.activity) == Utilities.DeviceConnectionStatus.Connected)
			{
				//immediately disable the button to avoid double clicks
				if(this.disableOnClick)
				{
					// Disabling the view and removing the handler both block repeat taps. Only
					// OnResume adds the handler back, and only if the application asks for it.
					this.fragmentView.Enabled = false;
					this.fragmentView.Click -= this.btnFormControlButton_Click;
				}

				if(!string.IsNullOrEmpty(this.strSlowRequestMessage))
				{
					this.timerSlowRequestMessage = new System.Timers.Timer();
					// The slow-request message appears only if no reply has come within 3000 ms.
					this.timerSlowRequestMessage.Interval = 3000;
					this.timerSlowRequestMessage.Enabled = true;
					this.timerSlowRequestMessage.Start();
					this.timerSlowRequestMessage.Elapsed += (tsender, te) =>
					{
						if(this.activity != null)
						{
							// Elapsed runs on a thread-pool thread, so the progress dialog is
							// updated on the UI thread.
							this.activity.RunOnUiThread(
								delegate()
								{
									this.activity.pd.SetMessage(this.strSlowRequestMessage);
									if(this.activity.pd.IsShowing == false)
										this.activity.pd.Show();
								});
						}

						// The timer stops itself, so the message is shown at most once per Submit.
						this.timerSlowRequestMessage.Stop();
					};

				}

				Dictionary<string, string> nodeParams = new Dictionary<string, string>();
				nodeParams.Add("InitType", "HandleControlClickEvent");
				nodeParams.Add("ControlNodeID", this.node.ID);

				// The callback's node parameter is the server's answer and hides the field of the
				// same name inside this lambda.
				NavigationProcessor.GetNodeForNavAction(nodeParams, (ICoreActivity)this.activity, (node) =>
				{
					// Stopping the timer here keeps the slow message from appearing after a quick
					// reply.
					if(this.timerSlowRequestMessage != null)
						this.timerSlowRequestMessage.Stop();

					// A null reply navigates nowhere, and a button disabled above stays disabled.
					if(node != null)
					{
						this.activity.RunOnUiThread(
							delegate()
							{
								// Link nodes go through the navigation processor. Any other node
								// opens in a new ABS_Browser_Activity, identified by NodeID.
								if(node is Node.Link)
								{
									Core.NavigationProcessor.StartNavigationIntent(node, this.activity);
								}
								else
								{
									Intent intent = new Intent();
									intent.SetClass(this.activity, typeof(ABS_Browser_Activity));
									intent.PutExtra("NodeID", node.ID);
									this.activity.StartActivity(intent);
								}
							});

					}
				});
			}
			else if(Utilities.DeviceIsConnected(this.activity) == Utilities.DeviceConnectionStatus.Connecting)
			{
				Toast.MakeText(this.activity, this.app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
			}
			else
			{
				Toast.MakeText(this.activity, this.app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
			}
		}

		public override void UpdateContent(INode node)
		{

		}

		public override void OnResume()
		{
            base.OnResume();

            try
            {
                // Restores a disabled form button only when the application has put this node's ID
                // in ControlsToReEnableByClientAction. Removing the ID afterwards makes each
                // request re-enable the button once. Any exception here is swallowed.
                if (this.node.Type == "Node.FormControls.Button" && this.disableOnClick)
                {
                    CoreApplication app = (CoreApplication)this.Activity.Application;
                    if (app.ControlsToReEnableByClientAction.Contains(this.node.ID))
                    {
                        this.fragmentView.Enabled = true;
                        this.fragmentView.Click += this.btnFormControlButton_Click;
                        app.ControlsToReEnableByClientAction.Remove(this.node.ID);
                    }
                }
            }
            catch { }
		}

		public override void OnPause()
		{
			base.OnPause();
		}

        public override void OnDestroy()
        {
            base.OnDestroy();
            try
            {
                // Detaches the handlers attached in SetUpCustomView. Any exception, for example
                // from a view that was never built, is swallowed.
                if(this.isBucketRemovableItem)
                {
                    rightIcon.Click -= BucketDeleteIconClick;
                }
                if (this.node.Type == "Node.FormControls.Button")
                {
                    fragmentView.Click -= btnFormControlButton_Click;
                }
                else
                {
                    fragmentView.Click -= delegate(object sender, EventArgs e)
                    {
                        Core.NavigationProcessor.StartNavigationIntent(this.node, this.activity);
                    };
                }
            }
            catch { }
        }

	}
}
