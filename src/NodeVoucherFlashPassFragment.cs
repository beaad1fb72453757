/*
 * Shows a voucher's flash pass either as an animated ticket carrying a time-based watermark word
 * or as an expired panel. OnCreateView restores the node, sets the thread culture, inflates the
 * layout and calls SetUpView and then ConfigureExpiredTextView. After that, the pass type and
 * voucher status decide what is drawn. When active, a timer can alternate the word with the clock,
 * and an optional Base64 photo is decoded on a pool thread and can be opened enlarged. The timer
 * follows OnPause/OnResume, and OnDestroyView disposes it and recycles the decoded bitmap.
 */
using System;
using System.Timers;
using System.Globalization;
using System.Threading;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.App;
using Android.OS;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Core.Controls;
using Newtonsoft.Json.Linq;

namespace Core
{
	public class NodeVoucherFlashPassFragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		public Node.Voucher nodeVoucher = null;
		public Node.Voucher.FlashPass nodeFlashPass = null;
		public FrameLayout frameLayoutVoucher;
		public FrameLayout layoutAnimated;
		public FrameLayout layoutExpired;
		public System.Timers.Timer timerWordTimeToggle;
		public DateTime voucherExpiry = default(DateTime);
		public AutoResizeTextView txtExpiredAR;
		public ImageView imgAnimatedBrowserTicket;
		public Bitmap bitmapFromBase64;
		public CultureInfo cultureInfo;
		/// <summary>
		/// True while the watermark word is visible and false while the clock time is. The timer
		/// callback flips it on each tick so the two views alternate.
		/// </summary>
		private bool wordShowing = true;
		public FlashType flashType {
			get;
			set;
		}

		public NodeVoucherFlashPassFragment()
		{
		}

		/// <summary>
		/// Uses the parameterless constructor plus field assignment, so node and tagName are not in
		/// the fragment arguments. OnSaveInstanceState writes them to the bundle so that
		/// OnCreateView can restore them after recreation.
		/// </summary>
		public static NodeVoucherFlashPassFragment newInstance(INode _node, string _tagName)
		{
			NodeVoucherFlashPassFragment fragment = new NodeVoucherFlashPassFragment();
			fragment.node = _node;
			fragment.tagName = _tagName;
			return fragment;
		}
		
		public override void OnAttach (Activity _context)
		{
			base.OnAttach (_context);
			activity = (ABS_Browser_Activity)_context;
		}
		
		/// <summary>
		/// Saves the node ID, the node's raw JSON tag when present, and the tag name. OnCreateView
		/// reads back exactly these keys when the fragment is rebuilt without its fields.
		/// </summary>
		public override void OnSaveInstanceState (Bundle savedInstanceState)
		{
			if (node != null) {
				savedInstanceState.PutString ("nodeID", node.ID);
				
				if (node.HasTags () && node.Tags.ContainsKey ("nodeJSON")) {
					savedInstanceState.PutString ("nodeJSON", node.Tags ["nodeJSON"]);
				}
			}
			
			if (!string.IsNullOrEmpty (tagName)) {
				savedInstanceState.PutString ("tagName", tagName);
			}
			
			base.OnSaveInstanceState (savedInstanceState);
		}
		
		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
            app = (CoreApplication)activity.Application;

            // Restore order is the node store lookup by saved ID first, then the saved JSON. If
            // both fail, node stays null and the inflated view is returned with no setup.
            if (node == null) {
				node = app.NodeStore.NodeWithID (bundle.GetString ("nodeID"));
				if (node == null) {
					string stringJson = bundle.GetString ("nodeJSON");
					try {
						// A parse or factory failure is swallowed, leaving node null rather than
						// aborting view creation.
						JObject _node = JObject.Parse (stringJson);
                        node = NodeFactory.GetNode(_node);
					} catch {
					}
				}
			}
			if (tagName == null) {
				tagName = bundle.GetString ("tagName");
			}

			// Builds a culture name from language and locale, for example "en" and "GB" give
			// "en-GB". An invalid combination falls back to the invariant culture. The thread
			// culture set here governs the CurrentCulture formatting used for the clock text and
			// the expiry dates.
			if (app.LanguageSupport) {
				try {
					cultureInfo = new CultureInfo (app.Localisation.CurrentLanguage + "-" + app.Localisation.CurrentLocale, false);
					System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
				} catch {
					cultureInfo = CultureInfo.InvariantCulture;
					System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
				}
			} else {
				cultureInfo = CultureInfo.InvariantCulture;
				System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
			}
			fragmentView = inflater.Inflate (Resource.Layout.NodeVoucherFlashPass, container, false);
			
			// SetUpView must run before ConfigureExpiredTextView, because it assigns txtExpiredAR
			// and the layout fields that the later code writes to.
			if (node != null) {
				nodeVoucher = ((CoreApplication)activity.Application).NodeStore.NodeWithID (node.ParentID) as Node.Voucher;
				nodeFlashPass = node as Node.Voucher.FlashPass;
				SetUpView ();
				ConfigureExpiredTextView ();
				if (nodeFlashPass != null) {
					if (!string.IsNullOrEmpty (nodeFlashPass.PassType)) {
						
						// An unrecognised PassType leaves flashType unchanged, so none of the
						// image branches below match and the layout's own image stays.
						switch (nodeFlashPass.PassType) {
						case "Basic":
							flashType = FlashType.Basic;
							break;
						case "TwoTone":
							flashType = FlashType.TwoTone;
							break;
						case "TwoTone_Gen2":
							flashType = FlashType.TwoTone_Gen2;
							break;
						case "MidelixNumeric":
							flashType = FlashType.MidelixNumeric;
							break;
                        case "TwoTone_Numeric":
                            flashType = FlashType.TwoTone_Numeric;
                            break;
                        default:
							break;
						}
						// Only the active and none statuses render the live ticket. Any other
						// status is recorded as expired and switches to the expired panel.
						if ((activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.none)) {
							
							layoutAnimated.Visibility = ViewStates.Visible;
							layoutExpired.Visibility = ViewStates.Invisible;
							
							// The watermark is derived from the current UTC time, the pass's
							// update resolution, its seed and the flash type. Item1 is the
							// displayed word and Item2 the colour key used to pick or tint the
							// background.
							System.Tuple<string, string> tupleSeed = Utilities.GenerateWatermark (activity, DateTime.UtcNow, nodeFlashPass.UpdateResolution, nodeFlashPass.Seed, flashType);
							string watermarkWord = tupleSeed.Item1;
							string colorBrowserTicketMask = tupleSeed.Item2;


							var textTicketCode = fragmentView.FindViewById<AutoResizeTextView> (Resource.Id.textTicketCode);
							var textTicketTime = fragmentView.FindViewById<AutoResizeTextView> (Resource.Id.textTicketTime);
							var ticketCodeBackground = fragmentView.FindViewById<LinearLayout> (Resource.Id.ticketCodeBackground);
				
							textTicketCode.Text = watermarkWord;

							// The setting is in seconds, so a value of 5 gives a 5000 ms interval.
							// Zero or less means no timer, and the code word stays permanently
							// visible.
							if (app.VoucherAlternateClockInterval > 0) {
								timerWordTimeToggle = new System.Timers.Timer ();
								timerWordTimeToggle.Interval = app.VoucherAlternateClockInterval * 1000;
								timerWordTimeToggle.Enabled = true;
								timerWordTimeToggle.Start ();
								// Elapsed fires on a pool thread. The time string is built there,
								// but all view changes are posted to the UI thread.
								timerWordTimeToggle.Elapsed += new ElapsedEventHandler ((tsender, te) => {

									DateTime date = DateTime.Now;
									string strTime = date.ToString ("HH:mm", CultureInfo.CurrentCulture);
									base.Activity.RunOnUiThread (() => {
				
										// Alternates the views: one tick shows the clock and hides
										// the word, and the next restores the word. The word is
										// fixed at creation, so it is not regenerated on later
										// ticks.
										if (wordShowing) {
											textTicketTime.Text = strTime;
											textTicketTime.Visibility = ViewStates.Visible;
											textTicketCode.Visibility = ViewStates.Gone;
											wordShowing = false;
										} else {
											textTicketCode.Text = watermarkWord;
											textTicketTime.Visibility = ViewStates.Gone;
											textTicketCode.Visibility = ViewStates.Visible;
											wordShowing = true;
										}
										textTicketCode.RequestLayout ();
										textTicketCode.Invalidate ();
				
									});
								});
							}
                            // Basic uses a single generic animation with the colour key applied to
                            // the code background with a "7F" prefix. The two-tone types map the
                            // colour key to one of four animations. MidelixNumeric maps the
                            // app-wide NumericFlashPassColor setting instead of the watermark
                            // colour.
                            if (flashType == FlashType.Basic)
                            {
	            
                                imgAnimatedBrowserTicket = fragmentView.FindViewById<ImageView>(Resource.Id.imgAnimatedBrowserTicket);

                                imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.anim_ticket_clear);
                                ticketCodeBackground.SetBackgroundColor(Utilities.GetColorFromHexString("#7F" + colorBrowserTicketMask));
                                ticketCodeBackground.SetBackgroundColor(Utilities.GetColorFromHexString("#7F" + colorBrowserTicketMask));
                            }
                            else if (flashType == FlashType.TwoTone || flashType == FlashType.TwoTone_Gen2 || flashType == FlashType.TwoTone_Numeric)
                            {
                                imgAnimatedBrowserTicket = fragmentView.FindViewById<ImageView>(Resource.Id.imgAnimatedBrowserTicket);
                                // A colour key outside these four names sets no image, leaving
                                // whatever the layout defines.
                                switch (colorBrowserTicketMask)
                                {
                                    case "brownblue":			
                                        imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.anim_ticket_twotone_01);
                                        break;
                                    case "orangegreen":
                                        imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.anim_ticket_twotone_02);
                                        break;
                                    case "redgray":
                                        imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.anim_ticket_twotone_03);
                                        break;
                                    case "yellowpurple":
                                        imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.anim_ticket_twotone_04);
                                        break;
                                }
                            }
                            else if (flashType == FlashType.MidelixNumeric)
                            {
                                imgAnimatedBrowserTicket = fragmentView.FindViewById<ImageView>(Resource.Id.imgAnimatedBrowserTicket);
                                switch (app.NumericFlashPassColor)
                                {
                                    case "brownblue":
                                        imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.anim_ticket_twotone_01);
                                        break;
                                    case "orangegreen":
                                        imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.anim_ticket_twotone_02);
                                        break;
                                    case "redgray":
                                        imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.anim_ticket_twotone_03);
                                        break;
                                    case "yellowpurple":
                                        imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.anim_ticket_twotone_04);
                                        break;
                                }
                            }

							// The animation starts only if the image's drawable is an
							// AnimationDrawable. Any failure is ignored so that the rest of the
							// ticket still renders.
							try {
								if (imgAnimatedBrowserTicket != null) {
									AnimationDrawable animDrawableScreen = imgAnimatedBrowserTicket.Drawable as AnimationDrawable;
									if (animDrawableScreen != null) {
										animDrawableScreen.Start ();
									}
								}
							} catch (Exception) {
							}
                            Typeface typeFace = app.GetTypeFace(activity, "HelveticaWorld-Regular-AZNumeric.ttf");

                            if (typeFace != null)
                            {
                                textTicketCode.SetTypeface(typeFace, TypefaceStyle.Bold);
                                textTicketTime.SetTypeface(typeFace, TypefaceStyle.Bold);
                            }
                            // The photo path runs only when the pass carries a Ticket_PhotoID tag.
                            // The tag holds Base64 image data.
                            if (nodeFlashPass.Tags != null && nodeFlashPass.Tags.ContainsKey("Ticket_PhotoID"))
							{
								TouchHighlightImageButton imgPhotoID = fragmentView.FindViewById<TouchHighlightImageButton>(Resource.Id.ticket_photo_id);
								try {
									// The thumbnail size is converted from 85 by 93 dp to pixels.
									// For example, a density of 2.0 gives 170 by 186 px.
									int imgViewWidthPx = (int)(85 * Resources.DisplayMetrics.Density);
									int imgViewHeightPx = (int)(93 * Resources.DisplayMetrics.Density);
							
									// Decoding is queued to the thread pool to keep it off the UI
									// thread. The method posts the finished bitmap back to the UI
									// thread itself.
									ThreadPool.QueueUserWorkItem(o => DecodeBase64JpgToBitmapAsync(imgPhotoID, nodeFlashPass.Tags["Ticket_PhotoID"], imgViewWidthPx, imgViewHeightPx));

									// The left padding matches the photo width so the code and
									// clock text sit beside the photo rather than under it.
									int paddingInLeftPx = (int)(85 * Resources.DisplayMetrics.Density);
									textTicketCode.SetPadding(paddingInLeftPx, 0, 0, 0);
									textTicketCode.SetTextSize(Android.Util.ComplexUnitType.Sp, 60.0f);
							
										
									textTicketTime.SetPadding(paddingInLeftPx, 0, 0, 0);
									textTicketTime.SetTextSize(Android.Util.ComplexUnitType.Sp, 60.0f);
							
									// Tapping the photo opens the enlarged view. This relies on
									// bitmapFromBase64 having been set by the background decode.
									imgPhotoID.Click += OnScaleUpClicked;
								} catch (Exception) {
								}
						
							}
							try {
								// Vertical centring runs only on API 21 and above and needs
								// measured sizes, so it waits for the first global layout pass.
								if ((int)Build.VERSION.SdkInt >= 21) {              
									GlobalLayoutListener gll = null;
									gll = new GlobalLayoutListener (() => {
				
										// Centres the code within the voucher frame. For example,
										// a 400 px frame and a 120 px text give a 140 px top
										// margin. The same params object is then shared by the
										// clock view so both sit at the same height.
										int topPadding = (frameLayoutVoucher.MeasuredHeight - textTicketCode.MeasuredHeight) / 2;
                                        LinearLayout.LayoutParams ticketCodeLayoutParams = (LinearLayout.LayoutParams)textTicketCode.LayoutParameters;
										ticketCodeLayoutParams.SetMargins (ticketCodeLayoutParams.LeftMargin, topPadding, ticketCodeLayoutParams.RightMargin, ticketCodeLayoutParams.BottomMargin);
                                        textTicketCode.LayoutParameters = ticketCodeLayoutParams;
                                        textTicketTime.LayoutParameters = ticketCodeLayoutParams;
                                        // The listener removes itself, so the margin is computed
                                        // only once after the first layout.
                                        textTicketCode.ViewTreeObserver.RemoveGlobalOnLayoutListener(gll);
									});							
									textTicketCode.ViewTreeObserver.AddOnGlobalLayoutListener(gll);
								}
							} catch {
							}
						} else {
							// Recording expired on the activity makes later UpdateContent calls
							// show the expired layout as well.
							activity.voucherStatus = ABS_Browser_Activity.VoucherStatus.expired;
							
							((Activity)base.Activity).RunOnUiThread (() => {
								layoutAnimated.Visibility = ViewStates.Gone;
								layoutExpired.Visibility = ViewStates.Visible;
								txtExpiredAR.Visibility = ViewStates.Visible;
							});
						}
					} else {
						Utilities.ConsoleLog ("NodeVoucherFlashPass: nodeFlashPass.PassType is null");
						ShowTicketRenderingError ();
					}
				} else {
					Utilities.ConsoleLog ("NodeVoucherFlashPass: nodeFlashPass is null");
					ShowTicketRenderingError ();
				}
				// The view tag wraps the node and tag name so that code holding only the view can
				// identify which node it shows.
				FragmentViewTag tag = new FragmentViewTag (node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);
			}
			return fragmentView;
		}
		
		/// <summary>
		/// Keeps the full-size decoded bitmap in bitmapFromBase64 for the enlarged view, and shows
		/// a scaled copy sized to the thumbnail. The photo is made visible only after a successful
		/// decode. Invalid Base64 or undecodable data is swallowed.
		/// </summary>
		public async void DecodeBase64JpgToBitmapAsync(TouchHighlightImageButton imgPhotoID, string encodedImage, int imgViewWidthPx, int imgViewHeightPx)
		{
			try {
				byte[] decodedByte = Android.Util.Base64.Decode (encodedImage, Android.Util.Base64Flags.Default);
				bitmapFromBase64 = await BitmapFactory.DecodeByteArrayAsync (decodedByte, 0, decodedByte.Length);
				if (bitmapFromBase64 != null)
				{
					Bitmap scaledIconBitmap = Bitmap.CreateScaledBitmap (bitmapFromBase64, imgViewWidthPx, imgViewHeightPx, true);	
					activity.RunOnUiThread( () => {
					imgPhotoID.SetImageBitmap(scaledIconBitmap);
					imgPhotoID.SetScaleType(ImageView.ScaleType.CenterInside);
					imgPhotoID.Visibility = ViewStates.Visible;
					});
				}
			} catch (Exception){
			}
		}
		
		/// <summary>
		/// Passes the full bitmap and a target width to ImageActivity. The width is the activity
		/// width, optionally scaled by the Ticket_PhotoID_Zoom tag.
		/// </summary>
		private void OnScaleUpClicked (object sender, EventArgs e)
		{
			Intent intent = new Intent (activity, typeof(ImageActivity));
			
			intent.PutExtra ("bitmap", bitmapFromBase64);
			float activityWidthPx = activity.activityWidthPx;
			int percentage;
			if (nodeFlashPass.Tags != null && nodeFlashPass.Tags.ContainsKey ("Ticket_PhotoID_Zoom")) {
				// The percent sign is trimmed before parsing, so "150%" scales the width by 1.5.
				// An unparsable value keeps the full activity width.
				if (Int32.TryParse (nodeFlashPass.Tags ["Ticket_PhotoID_Zoom"].Trim ('%'), out percentage)) {
					activityWidthPx = activityWidthPx * percentage / 100.0f;
				}
			}
			intent.PutExtra ("activity-width-px", activityWidthPx);
			
			// On API 16 and above, the activity opens with a scale-up animation from the
			// thumbnail's bounds. Older versions start it without options.
			if ((int)Build.VERSION.SdkInt >= 16) {
				View thumbnail = (View)sender;
				ActivityOptions options = ActivityOptions.MakeScaleUpAnimation (thumbnail, 0, 0, thumbnail.Width, thumbnail.Height);
				
				activity.StartActivity (intent, options.ToBundle ());
			} else {
				activity.StartActivity (intent);
			}
		}
		
		/// <summary>
		/// Applies the node's cell styles and caches the frame, the animated and expired layouts,
		/// and the large expiry text view. It must run after fragmentView is inflated.
		/// UpdateContent also calls it to refresh the styling.
		/// </summary>
		public void SetUpView ()
		{		
			BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle (node);
			BrowserViewHelper.SetContainerStyles (activity, cellStyle, fragmentView, node.ID);

            frameLayoutVoucher = fragmentView.FindViewById<FrameLayout>(Resource.Id.browserVoucherFrameLayout);

			layoutAnimated = fragmentView.FindViewById<FrameLayout> (Resource.Id.ticketAnimatedFrameLayout01);
			layoutExpired = fragmentView.FindViewById<FrameLayout> (Resource.Id.ticketExpiredFrameLayout01);
			txtExpiredAR = fragmentView.FindViewById<AutoResizeTextView> (Resource.Id.textExpiresAR1);
			
			var txtExpired = fragmentView.FindViewById<AutoResizeTextView> (Resource.Id.textExpiresValue01);
			txtExpired.Text = app.Localisation.GetStringWithKey ("Expired").ToUpperInvariant ();
			string strExpiredColor = string.Empty;
			// Colour precedence: the cell's foreground colour overrides the activity body colour.
			// If both are empty, the expiry text keeps its layout colour.
			if (!string.IsNullOrEmpty (activity.styleBodyForegroundColor)) {
				strExpiredColor = activity.styleBodyForegroundColor;
			}
			
			if (!string.IsNullOrEmpty (cellStyle.strStyleCellForegroundColor)) {
				strExpiredColor = cellStyle.strStyleCellForegroundColor;
			}
			
			if (!string.IsNullOrEmpty (strExpiredColor)) {
				Android.Graphics.Color color = Utilities.GetColorFromHexString (strExpiredColor);
				txtExpiredAR.SetTextColor (color);
			}
		}
		
		/// <summary>
		/// Fills the large expiry text from the parent voucher's expiry, converted to local time.
		/// It does nothing when the parent voucher is missing. Errors are logged, not thrown.
		/// </summary>
		private void ConfigureExpiredTextView ()
		{
			if (nodeVoucher != null) {
				voucherExpiry = nodeVoucher.Expiry;
				try {
					// show expiry date text as big and on ticket if switch is enabled
					if (app.ShowVoucherLargeExpiry) {
						
						bool expiryTimeSpecified = false;
						bool displayRoundDownExpiryDate = false;			
						
						// A hide-expiry tag of "1" hides the large text and skips all expiry
						// formatting.
						if (nodeVoucher.HasTags() && nodeVoucher.Tags.ContainsKey("Style.Voucher.FlashPassHideExpiry") && nodeVoucher.Tags["Style.Voucher.FlashPassHideExpiry"] == "1") {
							txtExpiredAR.Visibility = ViewStates.Gone;
							return;
						}
						// Only the round-down feature flag enables reading the round-down tags. If
						// the same key appears more than once, the last occurrence wins.
						if (app.ShowVoucherRoundDownExpiry) {
							if (nodeVoucher.Tags != null) {
								string expiryTime = string.Empty;
								foreach (var strTags in nodeVoucher.GetAllTags()) {
									if (strTags.Key == "Ticket.RoundExpiryDownToTime") {
										expiryTime = strTags.Value;
									}
									if (strTags.Key == "DisplayRoundDownExpiryTime") {
										displayRoundDownExpiryDate = strTags.Value == "1";
									}
								}
								expiryTimeSpecified = !string.IsNullOrEmpty (expiryTime);
							}
						}
						// The default text is "Expired", then the date, then "At" with the local
						// HH:mm time. The round-down rules below may replace it.
						DateTime expiryDateLocalTime = voucherExpiry.ToLocalTime ();
						
						txtExpiredAR.Text = app.Localisation.GetStringWithKey ("Expired") + " " + expiryDateLocalTime.ToString ("ddd d MMM yyyy", CultureInfo.CurrentCulture) + " " + app.Localisation.GetStringWithKey ("At") + " " + expiryDateLocalTime.ToString ("HH:mm", CultureInfo.CurrentCulture);
						// When a round-down time is set and DisplayRoundDownExpiryTime is not "1",
						// the text is replaced by the date alone. That date is moved back one day
						// if VoucherRoundDownToPreviousDay is set. When the display tag is "1",
						// the default text stays and the day shift has no visible effect.
						if (expiryTimeSpecified) {
							if (app.VoucherRoundDownToPreviousDay) {
								expiryDateLocalTime = expiryDateLocalTime.AddDays (-1);
							}
							
							if (!displayRoundDownExpiryDate) {
								txtExpiredAR.Text = app.Localisation.GetStringWithKey ("Expired") + " " + expiryDateLocalTime.ToString ("ddd d MMM yyyy", CultureInfo.CurrentCulture);
							}
						}
					}
				} catch (Exception ex) {
					Utilities.ConsoleLog (ex);
				}
			}
		}
		
		/// <summary>
		/// OK sets ResetTicketsOnResume and finishes the activity. Close only dismisses the dialog,
		/// leaving the fragment on screen.
		/// </summary>
		public void ShowTicketRenderingError ()
		{
			AlertDialog.Builder dlgAlert = new AlertDialog.Builder (activity);
			dlgAlert.SetTitle (app.Localisation.GetStringWithKey ("Sorry"));
			dlgAlert.SetMessage (app.Localisation.GetStringWithKey ("VoucherActivatorError"));
			dlgAlert.SetPositiveButton (app.Localisation.GetStringWithKey ("OK"), delegate(object btn, DialogClickEventArgs de) {
				app.ResetTicketsOnResume = true;
				activity.Finish ();
			});
			dlgAlert.SetNegativeButton (app.Localisation.GetStringWithKey ("Close"), delegate(object btn, DialogClickEventArgs de) {
				AlertDialog dlg = (btn as AlertDialog);
				dlg.Dismiss ();
			});
			dlgAlert.Show ();
		}
		
		public override void OnActivityCreated (Bundle p0)
		{
			base.OnActivityCreated (p0);
		}
		
		/// <summary>
		/// Stops and disposes the toggle timer and recycles the decoded photo bitmap. After this,
		/// the enlarged view can no longer use that bitmap.
		/// </summary>
		public override void OnDestroyView ()
		{
			if (timerWordTimeToggle != null) {
				timerWordTimeToggle.Stop ();
				timerWordTimeToggle.Dispose ();
			}
			if (bitmapFromBase64 != null && (!bitmapFromBase64.IsRecycled)) {
				bitmapFromBase64.Recycle ();
			}
			base.OnDestroyView ();	  		
		}
		
		public override void OnCreateContextMenu (IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
		{
			base.OnCreateContextMenu (menu, view, menuInfo);
		}
		
		/// <summary>
		/// The timer is stopped while paused and restarted in OnResume, so the word/clock toggle
		/// does not tick in the background.
		/// </summary>
		public override void OnPause ()
		{
			if (timerWordTimeToggle != null && timerWordTimeToggle.Enabled) {
				timerWordTimeToggle.Stop ();
			}
			base.OnPause ();
		}
		
		public override void OnResume ()
		{
			if (timerWordTimeToggle != null && !timerWordTimeToggle.Enabled) {
				timerWordTimeToggle.Start ();
			}
			base.OnResume ();
		}
		
		/// <summary>
		/// Swaps in a new node, re-resolves the parent voucher and flash pass, retags the view and
		/// restyles it on the UI thread. It does not redraw the animated ticket. It only switches
		/// to the expired panel when the activity status is expired. Any exception is swallowed.
		/// </summary>
		public override void UpdateContent (INode _node)
		{
			try {
				node = _node;
				nodeVoucher = ((CoreApplication)activity.Application).NodeStore.NodeWithID (node.ParentID) as Node.Voucher;
				nodeFlashPass = node as Node.Voucher.FlashPass;
				FragmentViewTag tag = new FragmentViewTag (node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);
				((Activity)activity).RunOnUiThread (() => {
					
					SetUpView ();
					if(activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired)
					{
						layoutAnimated.Visibility = ViewStates.Gone;
						layoutExpired.Visibility = ViewStates.Visible;
						// A forced expiry, or a voucher ID in the app's tampered set, replaces the
						// expiry text with the clock-tampering message.
						if(nodeVoucher.ForceExpired || app.VouchersTimeTampered.Contains(nodeVoucher.ID))
						{
							txtExpiredAR.Text = app.Localisation.GetStringWithKey("ExpiredDueToClockTampering");
						}
						txtExpiredAR.Visibility = ViewStates.Visible;
					}	
				});
			} catch {
			}
		}
	}
}
