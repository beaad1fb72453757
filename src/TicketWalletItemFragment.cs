/*
 * Builds one wallet list cell for a ticket voucher. newInstance stores the node, tab tag and tag
 * name. OnAttach keeps the host activity, and OnCreateView needs it. OnCreateView inflates the
 * layout, restores bundle state, sets the thread culture and then calls SetUpView. SetUpView
 * applies icon, colour, font-size and typeface styling from node tags and fills the name, subtitle
 * and a caption that depends on the tab. It also adds a click handler that resolves the node ID
 * and opens it in ABS_Browser_Activity.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Core
{
	public class TicketWalletItemFragment : Browser_Base_Fragment
	{
		/// <summary>
		/// Set in OnCreateView from the host activity's Application, so it is null until the view
		/// is created.
		/// </summary>
		public CoreApplication app;
		/// <summary>
		/// Set in OnAttach by a direct cast, so hosting this fragment in any other activity type
		/// throws InvalidCastException.
		/// </summary>
		internal TicketWalletActivity activity;

		/// <summary>
		/// Chooses the caption branch in SetUpView: "active", "available" or "expired"; any other
		/// value leaves the caption untouched.
		/// </summary>
		public string voucherListTabTag;
		public bool addBottomSpacer = false;
		/// <summary>
		/// The node cast to Node.Voucher with "as", so it is null when the node is another type;
		/// SetUpView dereferences it without a check.
		/// </summary>
		public Node.Voucher nodeVoucher;

		public System.Globalization.CultureInfo cultureInfo;

		/// <summary>
		/// Android recreates fragments through a public parameterless constructor, so this stays
		/// even though newInstance is the normal entry point.
		/// </summary>
		public TicketWalletItemFragment ()
		{
		}

		/// <summary>
		/// Only newInstance sets nodeVoucher, so a fragment built through the bare constructor has
		/// no voucher for SetUpView.
		/// </summary>
		public static TicketWalletItemFragment newInstance (INode _node, string _tagName, string _voucherListTabTag, bool _addBottomSpacer = false)
		{
			TicketWalletItemFragment itemFragment = new TicketWalletItemFragment ();

			itemFragment.node = _node;
			itemFragment.voucherListTabTag = _voucherListTabTag;
			itemFragment.tagName = _tagName;

			itemFragment.addBottomSpacer = _addBottomSpacer;

			itemFragment.nodeVoucher = itemFragment.node as Node.Voucher;

			return itemFragment;
		}

		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			this.activity = (TicketWalletActivity)_activity;
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			// Reads activity, so OnAttach must already have run.
			app = (CoreApplication)activity.Application;

			// Inflate the layout for this fragment
			fragmentView = inflater.Inflate (Resource.Layout.BrowserFragment_List_Item_Wallet, container, false);
			RestoreStateFromBundle (bundle, app);

			// With no node the inflated layout is returned unstyled and untagged.
			if (node != null) {

				if (app.LanguageSupport) {
					try {
						// Builds a name such as "en" + "-" + "GB" = "en-GB"; an invalid pair
						// throws and falls back to the invariant culture. The thread culture is
						// set before SetUpView because its date strings format with
						// CultureInfo.CurrentCulture.
						cultureInfo = new System.Globalization.CultureInfo (app.Localisation.CurrentLanguage + "-" + app.Localisation.CurrentLocale, false);
						System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
					} catch {
						cultureInfo = System.Globalization.CultureInfo.InvariantCulture;
						System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
					}
				} else {
					cultureInfo = System.Globalization.CultureInfo.InvariantCulture;
					System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
				}
					
				SetUpView ();

				FragmentViewTag ftag = new FragmentViewTag (node, this.tagName);
				// View.Tag holds a Java.Lang.Object, so the managed FragmentViewTag is wrapped
				// before it is assigned.
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (ftag);
			}

			return fragmentView;
		}

		private void SetUpView ()
		{
			string foreColour = "";

			LinearLayout layoutContainer = fragmentView.FindViewById (Resource.Id.linearLayout_cellLayoutContainer) as LinearLayout;
			ImageView imgViewIconStyle = fragmentView.FindViewById (Resource.Id.imageView_listItemIcon) as ImageView;
			ImageView imgViewAccessory = fragmentView.FindViewById (Resource.Id.imageView_accessoryIcon) as ImageView;
			TextView textViewName = fragmentView.FindViewById (Resource.Id.textView_listItemName) as TextView;
			TextView textViewSubtitle = fragmentView.FindViewById (Resource.Id.textView_subtitle) as TextView;
			TextView textViewCaption = fragmentView.FindViewById (Resource.Id.textView_caption) as TextView;

			// Cell style derived from the node; its foreground colour, hide-accessory flag and
			// font size are used below.
			BrowserViewHelper.CellStyle vhCellStyle = new BrowserViewHelper.CellStyle (this.node);
			BrowserViewHelper.SetContainerStyles (this.activity, vhCellStyle, fragmentView, node.ID, 0);

			// Default icon size is 50dp without rounding: at density 2.0 this is 100px. The icon's
			// own layout size is only changed when both W and H tags exist.
			int imgViewWidthPx = (int)(50f * activity.Resources.DisplayMetrics.Density);
			int imgViewHeightPx = (int)(50f * activity.Resources.DisplayMetrics.Density);
				
			if (this.node.Tags != null && this.node.Tags.ContainsKey ("Style.Icon")) {

				string strStyleIcon = this.node.Tags ["Style.Icon"];
				if (!string.IsNullOrEmpty (strStyleIcon)) {

					// Check for an image dimension tags for width and height
					if (this.node.Tags.ContainsKey ("Style.Icon.W") && this.node.Tags.ContainsKey ("Style.Icon.H")) {
						int imgViewWidthDp = Convert.ToInt32 (this.node.Tags ["Style.Icon.W"]);
						// Rounds to the nearest pixel: W = 25 at density 1.5 gives 37.5 + 0.5 =
						// 38px.
						imgViewWidthPx = (int)(imgViewWidthDp * activity.Resources.DisplayMetrics.Density + 0.5f);
						imgViewIconStyle.LayoutParameters.Width = imgViewWidthPx;
						int imgViewHeightDp = Convert.ToInt32 (this.node.Tags ["Style.Icon.H"]);
						imgViewHeightPx = (int)(imgViewHeightDp * activity.Resources.DisplayMetrics.Density + 0.5f);
						imgViewIconStyle.LayoutParameters.Height = imgViewHeightPx;
					}
						
					// The image load is started on a pool thread and not awaited, so SetUpView
					// carries on while the icon loads.
					Task bgTask = new Task (async () => {
						await BrowserViewHelper.GetImageViewImage (this.activity, imgViewIconStyle, strStyleIcon, imgViewWidthPx, imgViewHeightPx, true);
					});
					bgTask.Start ();
						
					imgViewIconStyle.Visibility = ViewStates.Visible;

					float scale = activity.Resources.DisplayMetrics.Density;
					// Adds 5dp of vertical padding when an icon is shown, e.g. 15px at density 3.
					int padPixels = (int)(5 * scale + 0.5f);
					layoutContainer.SetPadding (0, padPixels, 0, padPixels);
				}
			} else {
				// The icon is hidden only when the Style.Icon tag is absent; a present but empty
				// tag leaves its visibility as the layout set it.
				imgViewIconStyle.Visibility = ViewStates.Gone;
			}

			if (!string.IsNullOrEmpty (app.rootActivityStyles.styleBodyForegroundColor)) {
				foreColour = app.rootActivityStyles.styleBodyForegroundColor;
			}

			// The cell's own foreground colour overrides the app-wide body colour.
			if (!string.IsNullOrEmpty (vhCellStyle.strStyleCellForegroundColor)) {
				foreColour = vhCellStyle.strStyleCellForegroundColor;
			}

			if (!string.IsNullOrEmpty (foreColour)) {

				Android.Graphics.Color textColour = Utilities.GetColorFromHexString (foreColour);

				textViewName.SetTextColor (textColour);

				textViewSubtitle.SetTextColor (textColour);

				textViewCaption.SetTextColor (textColour);
			}

			// Cell.Subtitle.ForegroundColor
			if(nodeVoucher.HasTags() && nodeVoucher.Tags.ContainsKey("Style.Cell.Subtitle.ForegroundColor"))
			{
				// A subtitle colour tag then overrides the shared colour for both subtitle and
				// caption.
				Android.Graphics.Color textColour = Utilities.GetColorFromHexString (nodeVoucher.Tags["Style.Cell.Subtitle.ForegroundColor"]);

				textViewSubtitle.SetTextColor (textColour);

				textViewCaption.SetTextColor (textColour);
			}

			if (!string.IsNullOrEmpty (vhCellStyle.strStyleCellHideAccessory) && vhCellStyle.strStyleCellHideAccessory == "1") {
				imgViewAccessory.Visibility = ViewStates.Gone; 
			}


			if (!string.IsNullOrEmpty(vhCellStyle.strStyleCellFontSize))
			{
				textViewName.SetTextSize(Android.Util.ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp(vhCellStyle.strStyleCellFontSize));

				// Subtitle and caption are 6 sp smaller than the name: if SetFontSizeInSp returns
				// 18, they get 12.
				textViewSubtitle.SetTextSize(Android.Util.ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp(vhCellStyle.strStyleCellFontSize) - 6);

				textViewCaption.SetTextSize(Android.Util.ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp(vhCellStyle.strStyleCellFontSize) - 6);
			}

			// Cell.Subtitle.FontSize
			if(nodeVoucher.HasTags() && nodeVoucher.Tags.ContainsKey("Style.Cell.Subtitle.FontSize"))
			{
				// The subtitle font-size tag replaces the size derived above for subtitle and
				// caption.
				textViewSubtitle.SetTextSize(Android.Util.ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp(nodeVoucher.Tags["Style.Cell.Subtitle.FontSize"]));

				textViewCaption.SetTextSize(Android.Util.ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp(nodeVoucher.Tags["Style.Cell.Subtitle.FontSize"]));
			}

			// Ticket.Display.Name
			if(nodeVoucher.HasTags() && nodeVoucher.Tags.ContainsKey("Ticket.Display.Name"))
			{
				textViewName.Text = nodeVoucher.Tags["Ticket.Display.Name"];
			}
			else{
				textViewName.Text = node.Name;
			}

			if (!string.IsNullOrEmpty (node ["TimeStamp"])) {
				DateTime timestamp;
				// An unparsable TimeStamp leaves the subtitle's visibility as the layout set it
				// rather than hiding it.
				if (DateTime.TryParse (node ["TimeStamp"], out timestamp)) {
					DateTime localTime = timestamp.ToLocalTime ();

					string purchasedString = app.Localisation.GetStringWithKey ("Purchased");
					if (this.node != null && this.node.HasTags () && this.node.Tags.ContainsKey ("Style.Voucher.SubtitlePrefix")) {
						purchasedString = this.node.Tags ["Style.Voucher.SubtitlePrefix"];
					}
					// Yields the prefix, an abbreviated weekday, day, abbreviated month and year,
					// the localised "At" word and a 24-hour time, all in local time.
					textViewSubtitle.Text = purchasedString + " " + localTime.ToString ("ddd d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture) + " " + app.Localisation.GetStringWithKey ("At") + " " + localTime.ToString ("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
					textViewSubtitle.Visibility = ViewStates.Visible;
				}
			} else {
				textViewSubtitle.Visibility = ViewStates.Gone;
			}

			if (voucherListTabTag == "active") {

				string expiresInString = app.Localisation.GetStringWithKey ("ExpiresIn");

				// Remaining time is Expiry minus the current UTC time; a negative span means the
				// voucher has expired.
				TimeSpan timeDiff = nodeVoucher.Expiry.Subtract (DateTime.UtcNow);

				// Each part ends in ", " and the last one is trimmed below. For 2 days 3 hours 5
				// minutes the result is "ExpiresIn 2 days, 3 hours, 5 minutes" using the localised
				// words. Parts after the first carry a doubled space because each begins with " ".
				if (timeDiff.Days > 0) {
					expiresInString = expiresInString + " " + timeDiff.Days + " " + app.Localisation.GetStringWithKey ("Days").ToLowerInvariant () + ", ";
				}
				if (timeDiff.Hours > 0) {
					if (timeDiff.Hours > 1) {
						expiresInString = expiresInString + " " + timeDiff.Hours + " " + app.Localisation.GetStringWithKey ("Hours").ToLowerInvariant () + ", ";
					} else {
						expiresInString = expiresInString + " " + timeDiff.Hours + " " + app.Localisation.GetStringWithKey ("Hour").ToLowerInvariant () + ", ";
					}
					expiresInString = expiresInString + " " + timeDiff.Minutes + " " + app.Localisation.GetStringWithKey ("Minutes").ToLowerInvariant () + ", ";
				} else if (timeDiff.Minutes > 0) {
					expiresInString = expiresInString + " " + timeDiff.Minutes + " " + app.Localisation.GetStringWithKey ("Minutes").ToLowerInvariant () + ", ";
					expiresInString = expiresInString + " " + timeDiff.Seconds + " " + app.Localisation.GetStringWithKey ("Seconds").ToLowerInvariant () + ", ";
				}  else if (timeDiff.Ticks <= 0) {
					expiresInString = app.Localisation.GetStringWithKey ("Expired");
				}  else if (timeDiff.Days == 0) {
					// Covers a positive span under one minute.
					expiresInString = app.Localisation.GetStringWithKey ("LessThanAMinute");
				}
				if (expiresInString.EndsWith (", ")) {
					expiresInString = expiresInString.Remove(expiresInString.Length - 2, 2);
				}

				textViewCaption.Text = expiresInString;
				textViewCaption.Visibility = ViewStates.Visible;
					
			} else if (voucherListTabTag == "available") {
				if (node.Tags.ContainsKey ("Ticket.Timeout")) {
					// Ticket.Timeout is read as UTC and shown in local time.
					DateTime timestamp = node.Tags ["Ticket.Timeout"].ToUTCDateTime ().ToLocalTime ();
					textViewCaption.Text = app.Localisation.GetStringWithKey ("AvailableUntil") + " " + timestamp.ToString ("ddd d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture) + " " + app.Localisation.GetStringWithKey ("At") + " " + timestamp.ToString ("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
					textViewCaption.Visibility = ViewStates.Visible;
				}
			} else if (voucherListTabTag == "expired") {

				if (!string.IsNullOrEmpty (node ["Expiry"])) {

					// The different-device message replaces the expiry date. A tag with any value
					// other than "1" shows neither.
					if (node.Tags.ContainsKey ("Ticket_InvalidDevice")) {
						if (node.Tags ["Ticket_InvalidDevice"] == "1") {
							textViewCaption.Text = app.Localisation.GetStringWithKey ("PurchasedOnDifferentDevice");
							textViewCaption.Visibility = ViewStates.Visible;
						}
					} else {
						DateTime expiryDate;

						if (DateTime.TryParse (node ["Expiry"], out expiryDate)) {
							// The parsed expiry is shown as it was parsed, without conversion to
							// local time, unlike the purchase and timeout dates.
							DateTime timestamp = expiryDate;

							textViewCaption.Text = app.Localisation.GetStringWithKey ("Expired") + " " + timestamp.ToString ("ddd d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture) + " " + app.Localisation.GetStringWithKey ("At") + " " + timestamp.ToString ("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
							textViewCaption.Visibility = ViewStates.Visible;
						}
					}

					if (node.HasTag ("Ticket.ExpiryReason")) {
						string extraExpiryInfo = string.Empty;
						// A ". " separator is added only when a caption is already present, so the
						// reason reads as a second sentence.
						if (!string.IsNullOrEmpty (textViewCaption.Text)) {
							extraExpiryInfo = ". ";
						}

						extraExpiryInfo = extraExpiryInfo + app.Localisation.GetStringWithKey ("ExpiredDueTo") + " " + node.GetTag ("Ticket.ExpiryReason");

						textViewCaption.Text += extraExpiryInfo;

						textViewCaption.Visibility = ViewStates.Visible;
					}
				}
			}

			// Any error while loading or applying typefaces is swallowed, leaving the default
			// fonts.
			try
			{   
				// Apply Cell Font Name
				if (node.Tags.ContainsKey("Style.Cell.FontName"))
				{   
					Android.Graphics.Typeface cellFontTypeFace = this.app.GetTypeFace(app, node.Tags["Style.Cell.FontName"] + ".ttf");

					if (cellFontTypeFace != null)
					{
						textViewName.SetTypeface(cellFontTypeFace, Android.Graphics.TypefaceStyle.Normal);

						textViewSubtitle.SetTypeface(cellFontTypeFace, Android.Graphics.TypefaceStyle.Normal);
					}
				}

				// Apply Cell.Subtitle Font Name
				if (node.Tags.ContainsKey("Style.Cell.Subtitle.FontName"))
				{   
					// Applied after the cell font, so it wins for the subtitle; the caption gets
					// only this font.
					Android.Graphics.Typeface cellFontTypeFace = this.app.GetTypeFace(app, node.Tags["Style.Cell.Subtitle.FontName"] + ".ttf");

					if (cellFontTypeFace != null)
					{
						textViewSubtitle.SetTypeface(cellFontTypeFace, Android.Graphics.TypefaceStyle.Normal);

						textViewCaption.SetTypeface(cellFontTypeFace, Android.Graphics.TypefaceStyle.Normal);
					}
				}

			}
			catch {}

			this.fragmentView.Click += delegate {

				// Query that selects the node whose ID matches this cell's node.
				Dictionary<string, string> dictQueryParams = new Dictionary<string, string>{{"InitType", "Query"},
					{"Query", "//@ID='" + node.ID + "'"}};

				NavigationProcessor.GetNodeIDForNavAction (dictQueryParams, (ICoreActivity)this.activity, 
					strNodeID => 
                    {
						// The start of the new activity is moved onto the UI thread.
						this.activity.RunOnUiThread(() =>
						{
							Intent newActivityIntent = new Intent ();
							newActivityIntent.SetClass (activity, typeof(ABS_Browser_Activity));

							newActivityIntent.PutExtra ("NodeID", strNodeID);
							// The opened node is always requested in portrait orientation.
							newActivityIntent.PutExtra ("Orientation", "portrait");

							this.activity.StartActivity (newActivityIntent);
						});
					});
			};
        }

		/// <summary>
		/// Does nothing; the cell is built once in SetUpView, so a node passed here does not change
		/// the view.
		/// </summary>
		public override void UpdateContent (INode node)
		{
			
		}

		/// <summary>
		/// These lifecycle overrides only defer to the base fragment.
		/// </summary>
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
		}
	}
}
