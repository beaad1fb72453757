/*
 * Builds one row of a node-driven browser list as a fragment: the row's look, text and click
 * behaviour all come from the node's tag dictionary. OnCreateView runs four setup steps in a fixed
 * order. Common properties resolve the text colour, custom properties read the click options, the
 * common view sizes the row and finds the inner layouts, and the custom view adds the icon, text
 * and click handlers into those layouts. Background colours, borders and images are built by
 * static helpers that take an ICoreActivity, and images are downloaded and cached on disk on a
 * background task. Form-button rows submit through NavigationProcessor, and a disabled button is
 * re-enabled in OnResume when the application lists its node ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Java.Interop;
using Activity = Android.App.Activity;
using Color = Android.Graphics.Color;
using Dialog = Android.App.Dialog;
using Orientation = Android.Widget.Orientation;
using ProgressBar = Android.Widget.ProgressBar;
using View = Android.Views.View;
using Math = System.Math;
using System.IO;
using System.Globalization;

namespace Core
{
	public class Node_Hybrid_Fragment : Browser_Base_Fragment
		{
			/// <summary>
			/// Left-hand icon; it stays null unless the node has a Style.Icon tag.
			/// </summary>
			ImageView icon;
			ImageView rightIcon;
			TextView txtTitle;
			TextView txtSubtitle;
			LinearLayout layoutTextHolder;
			/// <summary>
			/// Builder for the confirmation dialog, created fresh on each button click that needs
			/// confirmation.
			/// </summary>
			Android.App.AlertDialog.Builder dialog;
			/// <summary>
			/// Set from the DisableOnClick tag; when true, Submit disables the row and unhooks its
			/// click handler until OnResume re-enables it.
			/// </summary>
			bool disableOnClick = false;
			/// <summary>
			/// Text from the ConfirmationMessage tag; when it is not empty, a button click asks for
			/// confirmation before Submit runs.
			/// </summary>
			string strConfirmationMessage = string.Empty;

			/// <summary>
			/// Created by Submit only when a slow-request message is configured; the navigation
			/// callback stops it so the message never shows for fast replies.
			/// </summary>
			public System.Timers.Timer timerSlowRequestMessage;
			/// <summary>
			/// Text shown in the activity's progress dialog if a submitted request is still pending
			/// after the timer interval.
			/// </summary>
			string strSlowRequestMessage = string.Empty;
			/// <summary>
			/// Set from the Bucket.RemovableItem tag; it switches the row to a delete icon on the
			/// right instead of a whole-row click.
			/// </summary>
			bool isBucketRemovableItem = false;
			/// <summary>
			/// Read from the Bucket.RemovableItem.BucketID tag and held for the bucket item this
			/// row represents.
			/// </summary>
			string bucketRemovableItemBucketID = string.Empty;

			/// <summary>
			/// Application object, assigned in OnCreate; OnCreateView needs it to restore the node
			/// from the NodeStore.
			/// </summary>
			public CoreApplication app;
			/// <summary>
			/// Available width in pixels; 0 means unknown, and SetUpCommonView then takes the
			/// activity width.
			/// </summary>
			public float parentWidthPx;
			/// <summary>
			/// Outer row width in pixels, computed in SetUpCommonView or ApplyLayoutWidthStyle; it
			/// later sizes the divider, background drawable and background image.
			/// </summary>
			public int viewOuterWidthPx;

			// Layouts
			public LinearLayout layoutHost;
			/// <summary>
			/// Inner RelativeLayout that carries the margin, background colour, border and
			/// background image.
			/// </summary>
			public RelativeLayout layoutMarginAndBackground;
			/// <summary>
			/// RelativeLayout that holds the icon, delete icon and text; SetUpCustomView adds views
			/// to it, so SetUpCommonView must set it first.
			/// </summary>
			public RelativeLayout layoutContent;

			// styles
			public string foregroundColour = String.Empty;


			/// <summary>
			/// The framework also uses this constructor when it recreates the fragment, leaving
			/// node and tagName null until OnCreateView restores them from the saved bundle.
			/// </summary>
			public Node_Hybrid_Fragment ()
				{
				}

			/// <summary>
			/// activity has already been set by OnAttach, which runs before OnCreate, so the cast
			/// to CoreApplication can use it here.
			/// </summary>
			public override void OnCreate (Android.OS.Bundle savedInstanceState)
				{
				base.OnCreate (savedInstanceState);
				// Get the application object
				app = (CoreApplication)activity.Application;
				}

			/// <summary>
			/// Fields are set directly rather than through an arguments bundle, so after recreation
			/// only the values saved in OnSaveInstanceState survive.
			/// </summary>
			public static Node_Hybrid_Fragment newInstance (INode _node, string _tagName, float _parentWidthPx = 0.0f, bool actAsButton = false)
				{
				Node_Hybrid_Fragment f = new Node_Hybrid_Fragment ();
				f.node = _node;
				f.tagName = _tagName;
				f.parentWidthPx = _parentWidthPx;
				return f;
				}

			#region Fragment Lifecycle Meetodid

			/// <summary>
			/// Caches the host as ABS_Browser_Activity; the cast throws if the fragment is attached
			/// to any other activity type.
			/// </summary>
			public override void OnAttach (Android.App.Activity _activity)
				{
				base.OnAttach (_activity);
				activity = (ABS_Browser_Activity)_activity;
				}

			/// <summary>
			/// Saves enough to rebuild the row: the node ID, which is looked up again in the
			/// NodeStore, the tag name and, when present, the raw nodeJSON tag.
			/// </summary>
			public override void OnSaveInstanceState (Android.OS.Bundle savedInstanceState)
				{
				savedInstanceState.PutString ("nodeID", node.ID);
				savedInstanceState.PutString ("tagName", tagName);
				if (node.HasTags () && node.Tags.ContainsKey ("nodeJSON"))
					{
					savedInstanceState.PutString ("nodeJSON", node.Tags ["nodeJSON"]);
					}
				base.OnSaveInstanceState (savedInstanceState);
				}

			/// <summary>
			/// On recreation node and tagName are null, so they are read back from the bundle saved
			/// by OnSaveInstanceState.
			/// </summary>
			public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
				{
				// If the node ID is no longer in the NodeStore, node stays null and an empty
				// inflated layout is returned.
				if (node == null)
					{
					node = app.NodeStore.NodeWithID (savedInstanceState.GetString ("nodeID"));
					}
				if (tagName == null)
					{
					tagName = savedInstanceState.GetString ("tagName");
					}
				// Dynamically generate the layout from the node
				fragmentView = inflater.Inflate (Resource.Layout.Node_Hybrid, container, false);
				// The inflated root is the same object as fragmentView; later width changes to
				// layoutHost therefore resize the whole row.
				layoutHost = fragmentView as LinearLayout;

				// ============================================================
				// Build Style and Layout
				// ============================================================
				if (node != null)
					{
					// Setup Common Properties
					SetUpCommonProperties ();

					// Setup Custom Properties
					SetUpCustomProperties ();

					// Setup Common View
					SetUpCommonView ();

					// Setup Custom View
					SetUpCustomView ();

					// Stores the node and tag name on the root view, wrapped as a Java object so
					// that code holding only the view can find its node.
					FragmentViewTag tag = new FragmentViewTag (node,tagName);
					fragmentView.Tag = new Utilities.JavaLangObjectWrapper <FragmentViewTag>(tag);
					}

				return fragmentView;
				}
			#endregion

			#region View Customisation

			/// <summary>
			/// Tag presence alone enables DisableOnClick; its value is ignored.
			/// </summary>
			public void SetUpCustomProperties ()
				{
				if ((node.Tags != null) && (node.Tags.ContainsKey ("DisableOnClick")))
					{
					disableOnClick = true;
					}

				if ((node.Tags != null) && (node.Tags.ContainsKey ("ConfirmationMessage")))
					{
					strConfirmationMessage = node.Tags ["ConfirmationMessage"];
					}

				if ((node.Tags != null) && (node.Tags.ContainsKey ("SlowRequestMessage")))
					{
					strSlowRequestMessage = node.Tags ["SlowRequestMessage"];
					}
				}

			/// <summary>
			/// Adds the icon, optional delete icon and caption views to layoutContent, applies text
			/// styles, and then picks the click behaviour.
			/// </summary>
			public void SetUpCustomView ()
				{
				int iconWidthPx = 0;
				int iconHeightPx = 0;
				int iconViewId = 0;
				int rightIconViewId = 0;

				// The icon is added before the text so its generated ID can anchor the text's
				// RightOf rule.
				if ((node.Tags != null) && (node.Tags.ContainsKey ("Style.Icon")))
					{
					icon = new ImageView (activity);
					icon.Id = View.GenerateViewId ();
					iconViewId = icon.Id;
					icon.SetScaleType (ImageView.ScaleType.FitCenter);
					layoutContent.AddView (icon);

					// Icon size is given in dp, and both W and H must be present; otherwise a 50
					// dp square is used.
					if ((node.Tags.ContainsKey ("Style.Icon.W")) && (node.Tags.ContainsKey ("Style.Icon.H")))
						{
						int iconDpWidth = Convert.ToInt32 (node.Tags ["Style.Icon.W"]);
						// Adding 0.5 before truncating rounds to the nearest pixel, e.g. 40 dp at
						// density 2.625 gives 105.5, stored as 105.
						iconWidthPx = (int)((iconDpWidth * activity.Resources.DisplayMetrics.Density) + 0.5f);
						int iconAbsDpHeight = Convert.ToInt32 (node.Tags ["Style.Icon.H"]);
						iconHeightPx = (int)((iconAbsDpHeight * activity.Resources.DisplayMetrics.Density) + 0.5f);
						}
					else
						{
						iconWidthPx = (int)((50 * activity.Resources.DisplayMetrics.Density) + 0.5f);
						iconHeightPx = iconWidthPx;
						}
					RelativeLayout.LayoutParams iconLp = new RelativeLayout.LayoutParams (iconWidthPx, iconHeightPx);
					icon.LayoutParameters = iconLp;

					// The image is loaded on a background task so row creation is not blocked; the
					// icon shows nothing until the load completes.
					Task t = new Task (async () =>
						{
						await BrowserViewHelper.GetImageViewImage (activity, icon, node.Tags ["Style.Icon"], iconWidthPx, iconHeightPx, true);
						});
					t.Start ();
					}

				// As with DisableOnClick, tag presence alone makes the row a removable bucket
				// item.
				if ((node.Tags != null) && (node.Tags.ContainsKey ("Bucket.RemovableItem")))
					{ 
					isBucketRemovableItem = true;
					}

				if ((node.Tags != null) && (node.Tags.ContainsKey ("Bucket.RemovableItem.BucketID")))
					{ 
					bucketRemovableItemBucketID = node.Tags ["Bucket.RemovableItem.BucketID"];
					}

				// The delete icon is a fixed 50 dp square pinned to the right edge of
				// layoutContent.
				if (isBucketRemovableItem)
					{
					rightIcon = new ImageView (activity);
					layoutContent.AddView (rightIcon);
					rightIcon.Id = View.GenerateViewId ();
					rightIconViewId = rightIcon.Id;
					rightIcon.SetImageResource (Resource.Drawable.delete);

					int rightIconWithPx = (int)((50 * activity.Resources.DisplayMetrics.Density) + 0.5f);
					int rightIconHeightPx = rightIconWithPx;

					RelativeLayout.LayoutParams rightIconLp = new RelativeLayout.LayoutParams (rightIconWithPx, rightIconHeightPx);
					rightIconLp.AddRule (LayoutRules.AlignParentRight);

					rightIcon.LayoutParameters = rightIconLp;
					}

				// ============================================================
				// Generate Title / Subtitle Text
				// ============================================================

				bool styleCellHideLabel = false;
				// Only the exact value "1" hides the caption; the text block below is then skipped
				// entirely.
				if (node.Tags != null && node.Tags.ContainsKey ("Style.Cell.HideLabel") && node.Tags ["Style.Cell.HideLabel"] == "1")
					{
					styleCellHideLabel = true;
					}
				if (styleCellHideLabel == false)
					{
					string captionText = string.Empty;
					string subCaptionText = string.Empty;

					// Get Caption Text
					if (!string.IsNullOrEmpty (node.Name))
						{
						// Name and subtitle are cleaned and have markup tags stripped before
						// display.
						captionText = Utilities.StripTagsCharArray (Utilities.CleanText (node.Name));
						}

					// Get Sub Caption Text
					if (!string.IsNullOrEmpty (node.Subtitle))
						{
						subCaptionText = Utilities.StripTagsCharArray (Utilities.CleanText (node.Subtitle));
						}
					else if (node is Node.Orderable.Purchaseable && app != null)
						{
						// A purchaseable node with no explicit subtitle gets a price line built
						// from its own price and its purchaseable descendants.
						var orderableDescendents = app.NodeStore.Descendants(node.ID, "Node.Orderable.Purchaseable");

						// True if at least one descendant has a non-zero price.
						var orderableDescendentsWithPrices = orderableDescendents.Any(n => (n as Node.Orderable.Purchaseable).Price != 0.0);

						// When priced descendants exist and relative prices are suppressed, the
						// row shows a prompt string instead of any amount.
						if (orderableDescendentsWithPrices && app.SuppressRelativePriceDisplay)
							{
							subCaptionText = app.Localisation.GetStringWithKey ("TapForPrices");
							}
						else
							{
							try
								{
								// A zero or negative price leaves the subtitle empty, so the row
								// falls back to the single-caption layout.
								if (((Node.Orderable.Purchaseable)node).Price > 0)
									{
									// With priced descendants the price reads as a lower bound,
									// e.g. 12.5 becomes the "From" string, the currency prefix and
									// "12.50".
									if (!app.SuppressRelativePriceDisplay && orderableDescendentsWithPrices)
										{
										// N2 with the invariant culture always gives two decimals
										// and comma grouping, e.g. 1234.5 becomes "1,234.50".
										subCaptionText = app.Localisation.GetStringWithKey ("From") + " " + app.Localisation.GetStringWithKey ("CurrencyPrefixSymbol") + ((Node.Orderable.Purchaseable)node).Price.ToString ("N2", System.Globalization.CultureInfo.InvariantCulture);
										}
									else
										{
										subCaptionText = app.Localisation.GetStringWithKey ("CurrencyPrefixSymbol") + ((Node.Orderable.Purchaseable)node).Price.ToString ("N2", System.Globalization.CultureInfo.InvariantCulture);
										}
									}
								}
							catch
								{
								// If the formatted path throws, the price is shown with its
								// default ToString formatting.
								subCaptionText = app.Localisation.GetStringWithKey ("CurrencyPrefixSymbol") + ((Node.Orderable.Purchaseable)node).Price.ToString ();
								}
							}
						}

					// Add caption
					if (!String.IsNullOrEmpty (captionText) && String.IsNullOrEmpty (subCaptionText))
						{
						// Only caption text (Center Text - Entire Row)
						txtTitle = new TextView (activity);
						// Use caption
						txtTitle.Text = captionText;
						// Set Size Params to Parent
						RelativeLayout.LayoutParams lpTextViewMain = new RelativeLayout.LayoutParams (
							                                             RelativeLayout.LayoutParams.WrapContent,
							                                             RelativeLayout.LayoutParams.WrapContent);
						// Caption only: one TextView centred vertically in the row and placed to
						// the right of the icon if there is one.
						lpTextViewMain.AddRule (LayoutRules.CenterVertical);
						// iconViewId is 0 when no icon was created, so the RightOf rule is only
						// added for a real view ID.
						if (iconViewId != 0)
							{
							lpTextViewMain.AddRule (LayoutRules.RightOf, iconViewId);
							}
						txtTitle.LayoutParameters = lpTextViewMain;
						// Set Foreground Colour
						if (!String.IsNullOrEmpty (foregroundColour))
							{
							Color fgColour = Utilities.GetColorFromHexString (foregroundColour);
							txtTitle.SetTextColor (fgColour);
							}
						layoutContent.AddView (txtTitle);
						}
					else if (!String.IsNullOrEmpty (captionText) && !String.IsNullOrEmpty (subCaptionText))
						{
						// Both caption and sub caption text
						layoutTextHolder = new LinearLayout (activity);
						// Caption and subtitle are stacked vertically in a holder, which is placed
						// in layoutContent between the icon and the delete icon. If only a
						// subtitle exists, neither branch runs and no text is shown.
						layoutTextHolder.Orientation = Orientation.Vertical;
						// Set Size Params to Parent
						RelativeLayout.LayoutParams lpTextHolderMain = new RelativeLayout.LayoutParams (
							                                               RelativeLayout.LayoutParams.WrapContent,
							                                               RelativeLayout.LayoutParams.WrapContent);
						// The vertical centring rule goes on the holder, not on the two text views
						// inside it.
						lpTextHolderMain.AddRule (LayoutRules.CenterVertical);
						if (iconViewId != 0)
							{
							lpTextHolderMain.AddRule (LayoutRules.RightOf, iconViewId);
							}
						// rightIconViewId is still 0 when the row is not a removable item.
						lpTextHolderMain.AddRule (LayoutRules.LeftOf, rightIconViewId);
						layoutTextHolder.LayoutParameters = lpTextHolderMain;
						layoutContent.AddView (layoutTextHolder);

						// Text Captions
						txtTitle = new TextView (activity);
						txtTitle.Text = captionText;
						txtSubtitle = new TextView (activity);
						// Use sub caption
						txtSubtitle.Text = subCaptionText;
						// Set Foreground Colour
						if (!String.IsNullOrEmpty (foregroundColour))
							{
							Color fgColour = Utilities.GetColorFromHexString (foregroundColour);
							txtTitle.SetTextColor (fgColour);
							txtSubtitle.SetTextColor (fgColour);
							}
						layoutTextHolder.AddView (txtTitle);
						layoutTextHolder.AddView (txtSubtitle);
						}

					// ============================================================
					// Text Styling
					// ============================================================

					// Text Size
					if (txtTitle != null)
						{
						// Title size comes from Style.Cell.FontSize when set; otherwise it is 18
						// sp.
						if (node.Tags != null && node.Tags.ContainsKey ("Style.Cell.FontSize"))
							{
							txtTitle.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (node.Tags ["Style.Cell.FontSize"]));
							}
						else
							{
							txtTitle.SetTextSize (ComplexUnitType.Sp, 18);
							}
						}
					// Unlike the title sizing, subtitle sizing is skipped when the node has no tag
					// dictionary.
					if (txtSubtitle != null && node.Tags != null)
						{
						// Subtitle size priority: its own tag, then 3 sp less than the title font
						// size (e.g. 18 gives 15), then 14 sp.
						if (node.Tags.ContainsKey ("Style.Cell.Subtitle.FontSize"))
							{
							txtSubtitle.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp (node.Tags ["Style.Cell.Subtitle.FontSize"]));
							}
						else if (node.Tags.ContainsKey ("Style.Cell.FontSize"))
							{
							txtSubtitle.SetTextSize (ComplexUnitType.Sp, (BrowserViewHelper.SetFontSizeInSp (node.Tags ["Style.Cell.FontSize"]) - 3));
							}
						else
							{
							txtSubtitle.SetTextSize (ComplexUnitType.Sp, 14);
							}
						}

					// Text Family
					if (node.Tags.ContainsKey ("Style.Cell.FontName") && (txtTitle != null))
						{
						// The font tag names a file without extension, and ".ttf" is appended; if
						// no typeface is returned, the default font stays.
						Typeface fontTypeface = app.GetTypeFace (activity, (node.Tags ["Style.Cell.FontName"] + ".ttf"));
						if (fontTypeface != null)
							{
							txtTitle.SetTypeface (fontTypeface, TypefaceStyle.Normal);
							}
						}
					// The subtitle font is independent of the title font; a title font tag does
					// not affect the subtitle.
					if (node.Tags.ContainsKey ("Style.Cell.Subtitle.FontName") && (txtSubtitle != null))
						{
						Typeface fontTypeface = app.GetTypeFace (activity, (node.Tags ["Style.Cell.Subtitle.FontName"] + ".ttf"));
						if (fontTypeface != null)
							{
							txtSubtitle.SetTypeface (fontTypeface, TypefaceStyle.Normal);
							}
						}

					// Alignment is applied after sizing and fonts because the SetTextAlignment
					// overloads replace the text views' layout parameters.
					if (node.Tags.ContainsKey ("Style.Cell.TextAlign"))
						{
						// The overload is chosen by which text views exist: title only, or title
						// plus subtitle in the holder.
						if (txtTitle != null && txtSubtitle == null)
							{
							SetTextAlignment (node.Tags ["Style.Cell.TextAlign"], iconWidthPx, txtTitle);
							}
						else if (txtTitle != null && txtSubtitle != null)
							{
							SetTextAlignment (node.Tags ["Style.Cell.TextAlign"], iconWidthPx, txtTitle, txtSubtitle, layoutTextHolder);
							}
						}
					}
			
				// ============================================================
				// Possible Node Types
				// ============================================================
				if (isBucketRemovableItem == true)
					{
					// For removable items only the delete icon is clickable; the row itself gets
					// no click handler.
					rightIcon.Click += BucketDeleteIconClick;
					}
				else if (node.Type == "Node.FormControls.Button")
					{

					// Form buttons go through the confirmation and submit flow rather than direct
					// navigation.
					fragmentView.Click += btnFormControlButton_Click;
					}
				else
					{

					// Every other row navigates to its node when tapped anywhere.
					fragmentView.Click += (object sender, EventArgs e) =>
						{ 
							NavigationProcessor.StartNavigationIntent(node, activity);
						};
					}
				}

			/// <summary>
			/// Single-caption alignment: the title is stretched to full width so that gravity alone
			/// positions the text.
			/// </summary>
			public void SetTextAlignment (string strAlignment, int iconWidthPx, TextView txtTitle)
				{
				// Set Size Params to Parent
				RelativeLayout.LayoutParams lpTextViewMain = new RelativeLayout.LayoutParams (
					                                             RelativeLayout.LayoutParams.MatchParent,
					                                             RelativeLayout.LayoutParams.WrapContent);
				// The new parameters carry none of the RelativeLayout rules set in
				// SetUpCustomView, so the earlier RightOf-icon rule no longer applies.
				txtTitle.LayoutParameters = lpTextViewMain;
				// Only "left", "center" and "right" are recognised, case-sensitively; any other
				// value leaves the full-width title with its default gravity.
				switch (strAlignment)
					{
					case "left":
						txtTitle.Gravity = global::Android.Views.GravityFlags.Left;
						txtTitle.Gravity |= GravityFlags.CenterVertical;
						break;
					case "center":
						txtTitle.Gravity = GravityFlags.Center;
						// Because the full-width title now starts under the icon, left padding
						// equal to the icon width pushes centred text clear of it.
						if (iconWidthPx != 0)
							{
							txtTitle.SetPadding (iconWidthPx, 0, 0, 0);
							}
						break;
					case "right":
						txtTitle.Gravity = global::Android.Views.GravityFlags.Right;
						txtTitle.Gravity |= GravityFlags.CenterVertical;
						break;
					default:
						break;
					}
				}

			/// <summary>
			/// Two-line alignment: both text views fill the holder's width, and the holder itself
			/// is positioned inside layoutContent by adding RelativeLayout rules to its existing
			/// parameters.
			/// </summary>
			public void SetTextAlignment (string strAlignment, int iconWidthPx, TextView txtTitle, TextView txtSubtitle, LinearLayout layoutTextHolder)
				{
				// Set Size Params to Parent
				LinearLayout.LayoutParams lpTextView = new LinearLayout.LayoutParams (
					                                       LinearLayout.LayoutParams.MatchParent,
					                                       LinearLayout.LayoutParams.WrapContent);
				txtTitle.LayoutParameters = lpTextView;
				LinearLayout.LayoutParams lpTextSubView = new LinearLayout.LayoutParams (
					                                          LinearLayout.LayoutParams.MatchParent,
					                                          LinearLayout.LayoutParams.WrapContent);
				// These are LinearLayout parameters because the two text views are children of the
				// vertical holder.
				txtSubtitle.LayoutParameters = lpTextSubView;
				// Unrecognised values keep the full-width text views and the holder rules from
				// SetUpCustomView.
				switch (strAlignment)
					{
					case "left":
						txtTitle.Gravity = global::Android.Views.GravityFlags.Left;
						txtSubtitle.Gravity = global::Android.Views.GravityFlags.Left;
						txtTitle.Gravity |= GravityFlags.CenterVertical;
						txtSubtitle.Gravity |= GravityFlags.CenterVertical;
						// The holder still has the RelativeLayout parameters from SetUpCustomView,
						// so this cast holds and its earlier rules are kept.
						RelativeLayout.LayoutParams rlTextHolderLeft = (RelativeLayout.LayoutParams)layoutTextHolder.LayoutParameters;
						rlTextHolderLeft.AddRule (LayoutRules.AlignParentLeft);
						layoutTextHolder.LayoutParameters = rlTextHolderLeft;
						// A left margin equal to the icon width keeps left-aligned text from
						// overlapping the icon.
						if (iconWidthPx != 0)
							{
							RelativeLayout.LayoutParams rlTextHolderIconLeft = (RelativeLayout.LayoutParams)layoutTextHolder.LayoutParameters;
							rlTextHolderIconLeft.SetMargins (
								iconWidthPx,
								rlTextHolderIconLeft.TopMargin,
								rlTextHolderIconLeft.RightMargin,
								rlTextHolderIconLeft.BottomMargin);
							layoutTextHolder.LayoutParameters = rlTextHolderIconLeft;
							}
						break;
					// CenterInParent centres the holder horizontally and vertically in
					// layoutContent.
					case "center":
						txtTitle.Gravity = GravityFlags.Center;
						txtSubtitle.Gravity = GravityFlags.Center;
						RelativeLayout.LayoutParams rlTextHolderCenter = (RelativeLayout.LayoutParams)layoutTextHolder.LayoutParameters;
						rlTextHolderCenter.AddRule (LayoutRules.CenterInParent);
						layoutTextHolder.LayoutParameters = rlTextHolderCenter;
						break;
					case "right":
						txtTitle.Gravity = global::Android.Views.GravityFlags.Right;
						txtSubtitle.Gravity = global::Android.Views.GravityFlags.Right;
						txtTitle.Gravity |= GravityFlags.CenterVertical;
						txtSubtitle.Gravity |= GravityFlags.CenterVertical;
						RelativeLayout.LayoutParams rlTextHolderRight = (RelativeLayout.LayoutParams)layoutTextHolder.LayoutParameters;
						rlTextHolderRight.AddRule (LayoutRules.AlignParentRight);
						layoutTextHolder.LayoutParameters = rlTextHolderRight;
						break;
					default:
						break;
					}
				}

			#region View Actions


			/// <summary>
			/// Asks for confirmation before a bucket item is removed, using localised title,
			/// message and OK text.
			/// </summary>
			void BucketDeleteIconClick (object sender, EventArgs eventArgs)
				{
				AlertDialog.Builder alert = new AlertDialog.Builder (activity);
				alert.SetTitle (app.Localisation.GetStringWithKey ("Confirm"));
				alert.SetMessage (app.Localisation.GetStringWithKey ("ConfirmBucketItemDelete"));
				alert.SetPositiveButton (app.Localisation.GetStringWithKey ("OK"), (btn, e) =>
					{
					});
				alert.SetNegativeButton ("Cancel", (btn, e) =>
					{ 
						(btn as AlertDialog).Dismiss ();
					});
				alert.Show ();
				}

			/// <summary>
			/// Handler for rows whose node type is Node.FormControls.Button.
			/// </summary>
			private void btnFormControlButton_Click (object sender, EventArgs e)
				{
				// With a confirmation message, Submit runs only from the dialog's OK button;
				// without one it runs at once.
				if (!String.IsNullOrEmpty (strConfirmationMessage))
					{
					dialog = new AlertDialog.Builder (Activity);
					dialog.SetTitle (app.Localisation.GetStringWithKey ("AreYouSure"));
					dialog.SetMessage (strConfirmationMessage);
					dialog.SetPositiveButton (app.Localisation.GetStringWithKey ("OK"), (btnConfirm, de) =>
						{
							Submit ();
						});
					dialog.SetNegativeButton (app.Localisation.GetStringWithKey ("Cancel"), (btn, de) =>
						{ 
							(btn as AlertDialog).Dismiss ();
						});
					dialog.Show ();
					}
				else
					{
					Submit ();
					}
				}

			/// <summary>
			/// Sends the control's click to the server-side flow and opens whatever node comes
			/// back. It acts only when the device reports Connected; otherwise it shows a toast and
			/// does nothing else.
			/// </summary>
			public void Submit ()
				{
				if (Utilities.DeviceIsConnected (activity) == Utilities.DeviceConnectionStatus.Connected)
					{

					// Disabling the view and unhooking the handler prevents repeat submissions;
					// OnResume reverses both when the application lists this node for re-enabling.
					if (disableOnClick)
						{
						fragmentView.Enabled = false;
						fragmentView.Click -= btnFormControlButton_Click;
						}

					// The slow-request timer is armed only when a message is configured.
					if (!String.IsNullOrEmpty (strSlowRequestMessage))
						{
						timerSlowRequestMessage = new System.Timers.Timer ();
						// The message appears if no reply arrives within 3000 ms.
						timerSlowRequestMessage.Interval = 3000;
						timerSlowRequestMessage.Enabled = true;
						timerSlowRequestMessage.Start ();

						// Elapsed fires on a thread-pool thread, so the dialog is updated through
						// RunOnUiThread, and the timer stops after its first tick.
						timerSlowRequestMessage.Elapsed += (object tsender, System.Timers.ElapsedEventArgs te) =>
							{
								if (activity != null)
									{
									activity.RunOnUiThread (() =>
										{ 
											activity.pd.SetMessage (strSlowRequestMessage);
											if (!activity.pd.IsShowing)
												{
												activity.pd.Show ();
												}
										});
									}
								// Stopping here keeps the message from being re-shown on later
								// intervals.
								timerSlowRequestMessage.Stop ();
							};
						}

					// The request names the action type and the clicked control's node ID.
					Dictionary<string, string> InitData = new Dictionary<string, string> ()
					{
						{"InitType", "HandleControlClickEvent"},
						{"ControlNodeID", node.ID}
					};

					// The callback's node parameter is the node returned for the action, not this
					// row's node.
					NavigationProcessor.GetNodeForNavAction (InitData, activity, (node) =>
						{
						// Stopping the timer here means the slow-request message is never shown if
						// the reply beats the interval.
						if (timerSlowRequestMessage != null)
							{
							timerSlowRequestMessage.Stop ();
							}
						// A null result leads to no navigation.
						if (node != null)
							{
							activity.RunOnUiThread (() =>
								{
									// Link nodes are followed directly; any other node opens a new
									// browser activity on that node.
									if (node is Node.Link)
										{
										//Handle the next step into the link directly
										NavigationProcessor.StartNavigationIntent (node, activity);
										}
									else
										{
										// The target activity receives only the node ID and looks
										// the node up itself.
										Intent intent = new Intent ();
										intent.SetClass (activity, typeof(Core.ABS_Browser_Activity));
										intent.PutExtra ("NodeID", node.ID);
										activity.StartActivity (intent);
										}
								});
							}
						});
					}
				else if (Utilities.DeviceIsConnected (activity) == Utilities.DeviceConnectionStatus.Connecting)
					{
					// Get Connection Status

					Toast.MakeText (activity, app.Localisation.GetStringWithKey ("NetworkConnecting"), ToastLength.Short).Show ();
					}
				else
					{
					// Get Connection Status

					Toast.MakeText (activity, app.Localisation.GetStringWithKey ("NetworkNotConnected"), ToastLength.Short).Show ();
					}
				}


			#endregion

			#endregion

			#region Views Setup

			public override void UpdateContent (INode _node)
				{
				}

			// Set Up Common Styles (text showing in all views);
			public void SetUpCommonProperties ()
				{
				// Common Node Styling
				// Body Foreground Colour
				if (node != null)
					{
					// The activity-wide body text colour is the default, and a node-level
					// Style.Cell.ForegroundColor overrides it.
					if (!String.IsNullOrEmpty (activity.styleBodyForegroundColor))
						{
						foregroundColour = activity.styleBodyForegroundColor;
						}
					// Node Text Style Tags
					if (node.Tags.ContainsKey ("Style.Cell.ForegroundColor"))
						{
						// The chosen colour is applied later to the title and subtitle in
						// SetUpCustomView.
						foregroundColour = node.Tags ["Style.Cell.ForegroundColor"];
						}
					}
				}

			/// <summary>
			/// Sizes the row, applies outer container styles and inner padding, and appends the
			/// divider. It must run before SetUpCustomView because it sets layoutContent.
			/// </summary>
			public void SetUpCommonView ()
				{
				// A width of 0 from newInstance means "use the whole activity width".
				if (parentWidthPx == 0.0f)
					{
					parentWidthPx = activity.activityWidthPx;
					}
				// Default outer width, which is replaced below by either the width style or the
				// rounded parent width.
				viewOuterWidthPx = (int)parentWidthPx;

				// Common Node Styling
				// Set Container Width
				if ((node.Tags != null) && (node.Tags.ContainsKey ("Style.Cell.Width")))
					{
					// Width tags are percentages of parentWidthPx; see ApplyLayoutWidthStyle.
					layoutHost = ApplyLayoutWidthStyle (layoutHost, node.Tags ["Style.Cell.Width"]);
					}
				else
					{
					// Without a width tag the row takes the full parent width, rounded to whole
					// pixels.
					viewOuterWidthPx = (int)Math.Round (parentWidthPx);
					LinearLayout.LayoutParams lpView = new LinearLayout.LayoutParams (
						                                   viewOuterWidthPx,
						                                   LinearLayout.LayoutParams.WrapContent);
					fragmentView.LayoutParameters = lpView;
					}

				// layout_outer carries the margin, background colour, border and background image.
				layoutMarginAndBackground = fragmentView.FindViewById (Resource.Id.layout_outer) as RelativeLayout;
				layoutMarginAndBackground = ApplyContainerStyles (layoutMarginAndBackground);

				// layout_content is the container the icon and text are added to.
				layoutContent = fragmentView.FindViewById (Resource.Id.layout_content) as RelativeLayout;

				// Padding goes through HandsetSpacingSet with parentWidthPx; without a padding tag
				// the value "15" is used.
				if (node.Tags.ContainsKey ("Style.Cell.Padding"))
					{
					layoutContent = ApplyLayoutPaddingStyle (layoutContent, node.Tags ["Style.Cell.Padding"]);
					}
				else
					{
					layoutContent = ApplyLayoutPaddingStyle (layoutContent, "15");
					}

				// Add divider
				if (!activity.activityHideDividers)
					{ 
					// The divider is appended after the content, so it sits as the last child of
					// the vertical host.
					LinearLayout divider = new LinearLayout (Activity);

					// One dp rounded to pixels, e.g. density 2.0 gives 2 px and density 1.5 gives
					// 2 px.
					int iDividerHeightDip = (int)(1 * activity.Resources.DisplayMetrics.Density + 0.5f);

					// The divider matches the computed row width rather than the container width.
					LinearLayout.LayoutParams lytParamDivider = new LinearLayout.LayoutParams (viewOuterWidthPx, iDividerHeightDip);
					divider.LayoutParameters = lytParamDivider;
					divider.SetBackgroundColor (Color.ParseColor ("#CCCCCC"));
					(fragmentView as LinearLayout).AddView (divider);
					}
				}

				/// <summary>
				/// Styles the outer layout only when a margin or background colour tag exists; a
				/// border colour or background image alone is not applied.
				/// </summary>
				public RelativeLayout ApplyContainerStyles (RelativeLayout layoutMarginAndBackground)
				{
					// ============================================================
					// Node Style
					// Container Styles
					// ============================================================
					if ((node.Tags != null) &&
					    (node.Tags.ContainsKey ("Style.Cell.Margin")
					    || node.Tags.ContainsKey ("Style.Cell.BackgroundColor")))
					{
						// Get the Node Background view set up
						layoutMarginAndBackground = fragmentView.FindViewById (Resource.Id.layout_outer) as RelativeLayout;

						// The outer layout's parameters are replaced with LinearLayout parameters
						// here, which ApplyLayoutMarginStyle later casts to.
						LinearLayout.LayoutParams layoutParamsRelativeLayout = new LinearLayout.LayoutParams (
							RelativeLayout.LayoutParams.MatchParent,
							RelativeLayout.LayoutParams.MatchParent);
						layoutMarginAndBackground.LayoutParameters = layoutParamsRelativeLayout;

						// The margin is applied before the background so the drawable is set on
						// the already-margined view.
						if (node.Tags.ContainsKey ("Style.Cell.Margin"))
						{
							layoutMarginAndBackground = ApplyLayoutMarginStyle (layoutMarginAndBackground, node.Tags ["Style.Cell.Margin"]);
						}

						// Background colour and border colour both feed one GradientDrawable, so
						// either one builds the shape.
						if (node.Tags.ContainsKey ("Style.Cell.BackgroundColor")
						    || node.Tags.ContainsKey ("Style.Cell.BorderColor"))
						{
							string strBackgroundColour = string.Empty;
							string strBorderColour = string.Empty;
							if (node.Tags.ContainsKey ("Style.Cell.BackgroundColor"))
							{
								strBackgroundColour = node.Tags ["Style.Cell.BackgroundColor"];
							}
							if (node.Tags.ContainsKey ("Style.Cell.BorderColor"))
							{
								strBorderColour = node.Tags ["Style.Cell.BorderColor"];
							}
							layoutMarginAndBackground = ApplyLayoutBackgroundColorStyle (layoutMarginAndBackground, strBackgroundColour, strBorderColour);
						}
						// A background image is fetched at the row width less its side margins.
						if (node.Tags.ContainsKey ("Style.Cell.BackgroundImage"))
						{
							// Item1 and Item3 of the spacing set are the left and right margins,
							// as the order passed to SetMargins shows, e.g. a 1080 px row with 20
							// px each side requests 1040 px.
							int imageWidthPx = viewOuterWidthPx;
							int sideMargin = 0;
							if (node.Tags.ContainsKey ("Style.Cell.Margin"))
							{
								var marginSet = BrowserViewHelper.HandsetSpacingSet (parentWidthPx, node.Tags ["Style.Cell.Margin"]);
								sideMargin = marginSet.Item1 + marginSet.Item3;
							}
							imageWidthPx -= sideMargin;
							string strStyleCellBackgroundImageSizeX = string.Empty;
							if (node.Tags.ContainsKey ("Style.Cell.BackgroundImage.SizeX"))
							{
								strStyleCellBackgroundImageSizeX = node.Tags ["Style.Cell.BackgroundImage.SizeX"];
							}
							// The download runs on a background task; the image is added once it
							// arrives or is read from the disk cache.
							Task t = new Task (async () =>
								{
									await GetViewBackgroundImage (
									activity,
									layoutMarginAndBackground,
									node.Tags ["Style.Cell.BackgroundImage"],
									imageWidthPx,
									strStyleCellBackgroundImageSizeX
									);
								});
							t.Start ();
						}
					}

					return layoutMarginAndBackground;
				}

				/// <summary>
				/// Sets the host width from a width style such as "50%": the optional percent sign
				/// is dropped and the number is taken as a percentage of parentWidthPx.
				/// </summary>
				public LinearLayout ApplyLayoutWidthStyle (LinearLayout viewGroup, string strStyleWidth)
				{
					// This first value is the full parent width, which is replaced below.
					float viewWidth = parentWidthPx;

					viewOuterWidthPx = (int)Math.Round (viewWidth);

					// if width has a % we need to work out the %
					float pecentViewWidth = 100.0f;
					// Only a trailing "%" is removed, so "50" and "50%" both mean half the parent
					// width.
					string strWidthValue = strStyleWidth.EndsWith ("%") ? strStyleWidth.Remove (strStyleWidth.Length - 1) : strStyleWidth;
					// Parsing uses the invariant culture, so "33.3" is read with a dot decimal
					// separator on every device.
					if (float.TryParse (strWidthValue, NumberStyles.Float, CultureInfo.InvariantCulture, out pecentViewWidth))
					{
						// we have a % to convert
					}
					else
					{
						// An unparseable value falls back to 100 percent.
						pecentViewWidth = 100.0f;
					}
					// e.g. 50 percent of a 1080 px parent gives 540 px.
					viewWidth = pecentViewWidth * (parentWidthPx / 100.0f);
					viewOuterWidthPx = (int)Math.Round (viewWidth);

					LinearLayout.LayoutParams lpOuter = new LinearLayout.LayoutParams (viewOuterWidthPx, LinearLayout.LayoutParams.WrapContent);
					viewGroup.LayoutParameters = lpOuter;
					return viewGroup;
				}

				/// <summary>
				/// Applies the margin computed by HandsetSpacingSet; any exception is swallowed, so
				/// a bad value leaves the margins unchanged.
				/// </summary>
				public RelativeLayout ApplyLayoutMarginStyle (RelativeLayout viewGroup, string strStyleCellMargin)
				{
					try
					{
						// Set Margin
						var marginSet = BrowserViewHelper.HandsetSpacingSet (parentWidthPx, strStyleCellMargin);
						// A null spacing set leaves the existing margins unchanged.
						if (marginSet != null)
						{
							// Set Margin
							LinearLayout.LayoutParams lpCardView = (LinearLayout.LayoutParams)viewGroup.LayoutParameters;
							// SetMargins takes left, top, right, bottom in that order, matching
							// Item1 to Item4.
							lpCardView.SetMargins (
								marginSet.Item1,
								marginSet.Item2,
								marginSet.Item3,
								marginSet.Item4
							);
							viewGroup.LayoutParameters = lpCardView;
						}
					}
					catch
					{
						Console.WriteLine ();
					}
					return viewGroup;
				}

				/// <summary>
				/// Sets inner padding from HandsetSpacingSet in left, top, right, bottom order; any
				/// exception leaves the padding as inflated.
				/// </summary>
				public RelativeLayout ApplyLayoutPaddingStyle (RelativeLayout viewGroup, string strStyleCellPadding)
				{
					try
					{
						var paddingSet = BrowserViewHelper.HandsetSpacingSet (parentWidthPx, strStyleCellPadding);
						viewGroup.SetPadding (
							paddingSet.Item1,
							paddingSet.Item2,
							paddingSet.Item3,
							paddingSet.Item4
						);
					}
					catch
					{
					}
					return viewGroup;
				}

				/// <summary>
				/// Collects the optional shape tags and builds the background drawable. Corner
				/// radius and corner selection are read only when a background colour is set, and
				/// border width only when a border colour is set.
				/// </summary>
				public RelativeLayout ApplyLayoutBackgroundColorStyle (RelativeLayout viewGroup, string strStyleCellBackgroundColor, string strStyleCellBorderColor)
				{
					string strStyleCellBackgroundOpacity = String.Empty;
					string strStyleCellBackgroundBorderRadius = String.Empty;
					string strStyleCellBackgroundBorderCorners = String.Empty;
					string strStyleCellBorderWidth = String.Empty;

					if (!String.IsNullOrEmpty (strStyleCellBackgroundColor))
					{
						if (node.Tags.ContainsKey ("Style.Cell.BackgroundBorderRadius"))
						{
							strStyleCellBackgroundBorderRadius = node.Tags ["Style.Cell.BackgroundBorderRadius"];
						}
						if (node.Tags.ContainsKey ("Style.Cell.BackgroundBorderCorners"))
						{
							strStyleCellBackgroundBorderCorners = node.Tags ["Style.Cell.BackgroundBorderCorners"];
						}
					}
					if (!String.IsNullOrEmpty (strStyleCellBorderColor) &&
					    (node.Tags.ContainsKey ("Style.Cell.BorderWidth")))
					{
						strStyleCellBorderWidth = node.Tags ["Style.Cell.BorderWidth"];
					}
					// Opacity is read regardless of colour and is later used for the fill and the
					// border alike.
					if (node.Tags.ContainsKey ("Style.Cell.BackgroundOpacity"))
					{
						strStyleCellBackgroundOpacity = node.Tags ["Style.Cell.BackgroundOpacity"];
					}
					// The drawable is sized against viewOuterWidthPx, so SetUpCommonView must have
					// set the width first.
					GradientDrawable shape = GetBackgroundGradientDrawable (activity, viewGroup, viewOuterWidthPx, strStyleCellBackgroundColor, strStyleCellBorderColor, strStyleCellBackgroundOpacity, strStyleCellBackgroundBorderRadius, strStyleCellBackgroundBorderCorners, strStyleCellBorderWidth);
					viewGroup.SetBackgroundDrawable (shape);
					return viewGroup;
				}

				#endregion

				// Card background drawing
				public static GradientDrawable GetBackgroundGradientDrawable (ICoreActivity activity, ViewGroup view, int intWidthPx, string strStyleCellBackgroundColor,
				                                                              string strStyleCellBorderColor, string strStyleCellBackgroundOpacity,
				                                                              string strStyleCellBackgroundBorderRadius, string strStyleCellBackgroundBorderCorners,
				                                                              string strStyleCellBorderWidth)
				{

					// Builds a rectangle drawable with fill, optional rounded corners and optional
					// border. An empty background colour yields a transparent fill.
					GradientDrawable shape = new GradientDrawable ();

					// Add Background Colour
					if (!string.IsNullOrEmpty (strStyleCellBackgroundColor))
					{

						// Opacity is turned into an alpha byte inserted just after the leading
						// "#", so colours are expected in "#RRGGBB" form.
						string strBackgroundColourWithAlpha = string.Empty;
						if (!string.IsNullOrEmpty (strStyleCellBackgroundOpacity))
						{

							double strOpacity;
							// An unparseable opacity counts as fully opaque.
							if (!double.TryParse (strStyleCellBackgroundOpacity, out strOpacity))
							{
								strOpacity = 1.0;
							}

							// Set alpha for opacity
							int valueAlpha = (int)Math.Round (255 * strOpacity);
							// Formats the alpha as two lowercase hex digits. Math.Round rounds
							// halves to even, so 0.5 gives 127.5, then 128, then "80".
							string strAlphaValue = String.Format ("{0:x2} ", valueAlpha);
							// e.g. "#FF0000" with opacity 0.5 becomes "#80FF0000".
							strBackgroundColourWithAlpha = strStyleCellBackgroundColor.Insert (1, strAlphaValue.Trim ());
						}
						else
						{
							strBackgroundColourWithAlpha = strStyleCellBackgroundColor;
						}
						Android.Graphics.Color backgroundColour = Utilities.GetColorFromHexString (strBackgroundColourWithAlpha);
						shape.SetColor (backgroundColour);
					}
					else
					{
						shape.SetColor (Android.Graphics.Color.Transparent);
					}

					// Work out border radiuses
					if (!String.IsNullOrEmpty (strStyleCellBackgroundBorderRadius))
					{
						// The radius is a percentage of the activity width, with an optional "%"
						// at the end.
						string borderRadiusValue = strStyleCellBackgroundBorderRadius;
						float percentViewBorderRadiusW = 100.0f;
						if (borderRadiusValue.Contains ("%"))
						{
							borderRadiusValue = borderRadiusValue.Remove (borderRadiusValue.Length - 1);
						}

						// A failed parse sets the out value to 0, which overwrites the initial 100
						// and leaves no rounding.
						if (float.TryParse (borderRadiusValue, NumberStyles.Float, CultureInfo.InvariantCulture, out percentViewBorderRadiusW))
						{

						}
						// The width is truncated to int and divided by 100 as an integer first,
						// e.g. a 1080 px activity gives 10, so 5 percent gives a radius of 50.
						float retValreal = ((int)activity.activityWidthPx / 100) * percentViewBorderRadiusW;
						float tr = intWidthPx;
						// The radius is capped at the row width.
						float retval = (retValreal > tr ? tr : retValreal);

						// Work out how to apply the border radiuses
						if (String.IsNullOrEmpty (strStyleCellBackgroundBorderCorners))
						{
							shape.SetCornerRadius (retval);
						}
						else
						{
							// Corners not named in the corners tag stay square.
							float intTopLeftRadius = 0;
							float intTopRightRadius = 0;
							float intBottomLeftRadius = 0;
							float intBottomRightRadius = 0;
							// Corner names are matched as substrings, so one string such as
							// "topleft,bottomright" can name several corners.
							if (strStyleCellBackgroundBorderCorners.Contains ("topleft"))
							{
								intTopLeftRadius = retval;
							}
							if (strStyleCellBackgroundBorderCorners.Contains ("topright"))
							{
								intTopRightRadius = retval;
							}
							if (strStyleCellBackgroundBorderCorners.Contains ("bottomleft"))
							{
								intBottomLeftRadius = retval;
							}
							if (strStyleCellBackgroundBorderCorners.Contains ("bottomright"))
							{
								intBottomRightRadius = retval;
							}
							// SetCornerRadii takes x and y radius pairs in the order top-left,
							// top-right, bottom-right, bottom-left.
							shape.SetCornerRadii (new float[] { intTopLeftRadius, intTopLeftRadius, intTopRightRadius, intTopRightRadius, intBottomRightRadius,
								intBottomRightRadius, intBottomLeftRadius, intBottomLeftRadius });
						}
					}

					// Apply border to the shape
					if (!string.IsNullOrEmpty (strStyleCellBorderColor))
					{
						// The border is added last so it strokes the final shape.
						shape = AddViewBorder (
							shape,
							strStyleCellBorderColor,
							strStyleCellBorderWidth,
							strStyleCellBackgroundOpacity,
							activity.activityDensity);
					}

					return shape;
				}

				// Card border helper
				public static GradientDrawable AddViewBorder (GradientDrawable shape, string strStyleCellBorderColor, string strStyleCellBorderWidth,
				                                              string strStyleCellBackgroundOpacity, float activityDensity)
				{
					// Applies the same opacity to the border colour as to the fill, by inserting
					// an alpha byte after "#".
					string strBorderColourWithAlpha = string.Empty;
					if (!string.IsNullOrEmpty (strStyleCellBackgroundOpacity))
					{

						double strOpacity;
						if (!double.TryParse (strStyleCellBackgroundOpacity, out strOpacity))
						{
							strOpacity = 1.0;
						}

						// Set alpha for opacity
						int valueAlpha = (int)Math.Round (255 * strOpacity);
						// Same alpha encoding as the fill, e.g. opacity 1 gives "ff".
						string strAlphaValue = String.Format ("{0:x2} ", valueAlpha);
						strBorderColourWithAlpha = strStyleCellBorderColor.Insert (1, strAlphaValue.Trim ());
					}
					else
					{
						strBorderColourWithAlpha = strStyleCellBorderColor;
					}
					Android.Graphics.Color BorderColour = Utilities.GetColorFromHexString (strBorderColourWithAlpha);

					string unit = string.Empty;
					// Without a width tag the stroke is 1 pixel.
					int i = 1;
					if (!string.IsNullOrEmpty (strStyleCellBorderWidth))
					{
						// Digits and the rest of the string are split apart, e.g. "2dp" gives the
						// number "2" and the unit "dp".
						var intWidthString = new string (strStyleCellBorderWidth.ToCharArray ().Where (c => Char.IsDigit (c)).ToArray ());

						Utilities.ConsoleLog (intWidthString);
						// The unit is lower-cased, so "DP" is treated like "dp".
						unit = new string (strStyleCellBorderWidth.ToCharArray ().Where (c => !Char.IsDigit (c)).ToArray ()).ToLowerInvariant ();
						Utilities.ConsoleLog (unit);
						i = int.Parse (intWidthString);
					}
					// Only "dp" widths are scaled by density, e.g. 2dp at density 3.0 gives a 6 px
					// stroke; any other unit, or none, is taken as pixels.
					if (!String.IsNullOrEmpty (unit) && unit == "dp")
					{
						float tem = (i * activityDensity);
						i = (int)tem;
					}
					// SetStroke takes a whole-pixel width, so the dp result has already been
					// truncated to int.
					shape.SetStroke (i, BorderColour);

					shape.SetShape (ShapeType.Rectangle);
					return shape;
				}

				/// <summary>
				/// Loads a background image for a view, reusing a disk copy when one exists. Every
				/// failure is swallowed, so the view simply keeps no image.
				/// </summary>
				public static async Task GetViewBackgroundImage (ICoreActivity activity, ViewGroup viewGroup,
				                                                 string styleCellBackgroundImage,
				                                                 int imageWidthPx, string styleCellBackgroundImageSizeX)
				{
					try
					{
						var screenDensity = activity.activityDensity;

						// SizeX is a dp width that overrides the computed width, e.g. "300" at
						// density 2.0 requests 600 px.
						if (!string.IsNullOrEmpty (styleCellBackgroundImageSizeX))
						{
							imageWidthPx = int.Parse (styleCellBackgroundImageSizeX);
							imageWidthPx = (int)(imageWidthPx * screenDensity + 0.5f);
						}

						// The source address is URL-escaped and sent to an image processing
						// service along with the target pixel width.
						var url = "http://mediaprocessing.example/cropthumb?u=" + Uri.EscapeDataString (styleCellBackgroundImage) + "&w=" + imageWidthPx + "&enp=true";

						// Perform some checks on the URL, to determine caching downloading and image processing requirements
						var applicationDocumentsDir = System.Environment.GetFolderPath (System.Environment.SpecialFolder.Personal);

						// URL for hashing, unprocessed image cache
						var hashedFilename = Utilities.Security.GenerateMD5 (url) + ".png";
						// The cache file name is the MD5 hash of the full request URL, so each
						// source and width pair is cached separately.
						var cacheFilePath = System.IO.Path.Combine (applicationDocumentsDir, hashedFilename);

						// Here some code to check if the file exists locally 
						var imageFileInfo = new FileInfo (cacheFilePath);
						// A cached file is used as-is and is never re-downloaded.
						if (!imageFileInfo.Exists)
						{
							// Download, save locally
							// and apply the image to the Background View
							var client = new WebClient ();
							var uri = new Uri (url);
							byte[] downloadData = null;
							try
							{
								// A cancelled or failed download returns without touching the
								// view.
								downloadData = await client.DownloadDataTaskAsync (uri);
							}
							catch (System.Threading.Tasks.TaskCanceledException)
							{
								Utilities.ConsoleLog ("Task Cancelled!");
								return;
							}
							catch (Exception)
							{
								return;
							}
							finally
							{
								client.Dispose ();
							}
							// The download is written to the cache file before being applied, so
							// the next row with the same URL reads it from disk.
							if (downloadData != null)
							{
								// Write to file
								FileStream fs = new FileStream (cacheFilePath, FileMode.OpenOrCreate);
								await fs.WriteAsync (downloadData, 0, downloadData.Length);
								fs.Close ();
								Console.WriteLine ();
								// The cached path and the hashed file name are passed on for
								// nine-patch handling.
								await SetViewBackgroundImage (activity, viewGroup, styleCellBackgroundImage, imageWidthPx, cacheFilePath, hashedFilename);
							}
						}
						else
						{
							Console.WriteLine ();
							await SetViewBackgroundImage (activity, viewGroup, styleCellBackgroundImage, imageWidthPx, cacheFilePath, hashedFilename);
						}
					}
					catch
					{
					}
					return;
				}

				/// <summary>
				/// Applies a cached image either as a nine-patch drawable or as an ImageView added
				/// to the view group; a missing file or any exception leaves the view unchanged.
				/// </summary>
				public static async Task SetViewBackgroundImage (ICoreActivity activity, ViewGroup viewGroup, string styleCellBackgroundImage, int imageWidthPx, 
					string strCachedFilePath, string hashedFilename)
				{
					try
					{
						var imageFileInfo = new FileInfo (strCachedFilePath);
						if (imageFileInfo != null && imageFileInfo.Exists)
						{
							var imageBytes = File.ReadAllBytes (strCachedFilePath);
							// Check if encapsulated within a ninepatch and apply as such
							// Check if PNG
							if (styleCellBackgroundImage.Contains (".png"))
							{
								// Only sources whose URL contains ".png" are checked for
								// nine-patch data.
								var npPNG = new NinePatchEditor (imageBytes);
								// Nine-patch images become the view's stretchable background and
								// are set on the UI thread.
								if (npPNG.IsNinePatch)
								{
									((Android.App.Activity)activity).RunOnUiThread (() =>
										{
											viewGroup.SetBackgroundDrawable (BrowserViewHelper.GetNinePatchDrawable (strCachedFilePath, hashedFilename, (Android.App.Activity)activity));
										});
								}
								else
								{
									// A PNG that is not a nine-patch falls back to a plain
									// ImageView, as other formats do.
									await SetBackgroundImageView (activity, viewGroup, strCachedFilePath);
								}
							}
							else
							{
								// Otherwise revert to ImageView
								await SetBackgroundImageView (activity, viewGroup, strCachedFilePath);
							}
						}
					}
					catch
					{
					}
				}

				// Background Image Fallback
				public static async Task SetBackgroundImageView (ICoreActivity activity, ViewGroup viewGroup, string strCachedFilePath)
				{
					// Create image view
					var context = (Context)activity;
					// Fallback for non-nine-patch images: an ImageView at its natural size,
					// centred horizontally and pinned to the top of the view group.
					var imageViewBackground = new ImageView (context);
					RelativeLayout.LayoutParams rl = new RelativeLayout.LayoutParams (RelativeLayout.LayoutParams.WrapContent, RelativeLayout.LayoutParams.WrapContent);
					rl.AddRule (LayoutRules.CenterHorizontal);
					rl.AddRule (LayoutRules.AlignParentTop);
					imageViewBackground.LayoutParameters = rl;
					// Retrieve from cache or process the bitmap
					Bitmap bitmap = null;
					// The decoded bitmap is cached on the application, keyed by file path, so rows
					// that share an image decode it only once.
					var q = (((activity) as Android.App.Activity).Application as CoreApplication);
					if (q != null && q.BitmapCache.ContainsKey (strCachedFilePath))
					{
						bitmap = q.BitmapCache [strCachedFilePath];
					}
					// When there is no application cache, the bitmap is decoded every time and not
					// stored.
					if (bitmap == null)
					{
						bitmap = await global::Android.Graphics.BitmapFactory.DecodeFileAsync (strCachedFilePath);
						if (q != null)
						{
							q.BitmapCache [strCachedFilePath] = bitmap;
						}
					}
					// The bitmap is set before the ImageView joins the view group.
					imageViewBackground.SetImageBitmap (bitmap);

					// Force UI thread to redraw view after bg image is set
					var mAct = activity as Android.App.Activity;
					// Adding the view, requesting layout and invalidating must happen on the UI
					// thread, because this method can run on a background task.
					mAct.RunOnUiThread (() =>
						{
							viewGroup.AddView (imageViewBackground);
							imageViewBackground.RequestLayout ();
							viewGroup.Invalidate ();
						});
				}


				public override void OnPause ()
				{
					// Pause Operation
					base.OnPause ();
				}

				/// <summary>
				/// Re-enables a disabled form button when the application lists its node ID, and
				/// removes the ID so this happens only once.
				/// </summary>
				public override void OnResume ()
				{
					base.OnResume ();
					// Any exception here, such as a null node, is swallowed.
					try
					{
						// FormControl handling
						if (node.Type == "Node.FormControls.Button" && disableOnClick)
						{
							// This local shadows the app field but reads the same application
							// object.
							CoreApplication app = (CoreApplication)Activity.Application;
							// Re-hooking the handler undoes the unhook done in Submit when
							// DisableOnClick is set.
							if (app.ControlsToReEnableByClientAction.Contains (node.ID))
							{

								fragmentView.Enabled = true;
								fragmentView.Click += btnFormControlButton_Click;
								app.ControlsToReEnableByClientAction.Remove (node.ID);
							}
						}
					}
					catch 
					{
					}
				}

				/// <summary>
				/// Unhooks the click handlers added in SetUpCustomView; exceptions are swallowed.
				/// </summary>
				public override void OnDestroy ()
				{
					base.OnDestroy ();
					try
					{
						// Only removable items had their handler attached to the delete icon.
						if (isBucketRemovableItem == true)
						{
							rightIcon.Click -= BucketDeleteIconClick;
						}
						// Button rows use the named handler, which can be removed by reference.
						if (node.Type == "Node.FormControls.Button")
						{
							// Remove manual handler
							fragmentView.Click -= btnFormControlButton_Click;
						}
						else
						{
							// Remove manual handler
							fragmentView.Click -= (object sender, EventArgs e) =>
								{ 
								NavigationProcessor.StartNavigationIntent(node, activity);
								};
						}
					}
					catch 
					{
					}
				}
			}
	}
