/*
 * Shows a live countdown to a voucher's expiry inside a browser fragment, using either a
 * single-label custom layout or a layout with separate day, hour, minute and second fields.
 * OnCreateView looks up the voucher as the parent of the fragment's node and stores its Expiry in
 * voucherExpiry. It builds and styles the view and starts a one-second System.Timers.Timer. Each
 * tick runs on a pool thread, so it hands the redraw to the UI thread. Once the expiry has passed,
 * the tick marks the host activity's voucher status as expired and asks it to refresh its list.
 * OnPause, OnResume and OnDestroyView stop, restart and dispose that timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Timers;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Support.V4.View;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Android.Support.Design.Widget;
using Core.Controls;
using Android.Views.Animations;
using System.Globalization;
using Timer = System.Timers.Timer;

namespace Core
{
    public class NodeVoucherCountdownFragment : Browser_Base_Fragment
    {
        /// <summary>
        /// Taken from the host activity's Application in OnCreateView, and used for localisation,
        /// fonts, feature flags and the node store.
        /// </summary>
        public CoreApplication app;

        /// <summary>
        /// The parent node of this fragment's node, cast to a voucher. It is null when the parent
        /// is missing or is not a Node.Voucher.
        /// </summary>
        public Node.Voucher nodeVoucher;
        /// <summary>
        /// Created only when OnCreateView reaches one of the countdown branches, so it stays null
        /// when the node is missing or the voucher lookup fails.
        /// </summary>
        public Timer timerCountdown;

        /// <summary>
        /// Set from the node tag "Style.Cell.HideExpirationDate" when its value is exactly "1".
        /// When set, it keeps countdownInfo1 from being made visible.
        /// </summary>
        public bool hideExpirationDate = false;

        /// <summary>
        /// Compared against DateTime.UtcNow on every tick, so the countdown is right only when
        /// Expiry holds a UTC time.
        /// </summary>
        public DateTime voucherExpiry;

        public TextView tvCountdownDaysLabel, tvCountdownHoursLabel, tvCountdownMinutesLabel, tvCountdownSecondsLabel;
        /// <summary>
        /// The days fields exist only in the full layout and stay null in the short one, which is
        /// why UpdateCountdown null-checks tvCountdownDays alone.
        /// </summary>
        public TextView tvCountdownDays, tvCountdownHours, tvCountdownMinutes, tvCountdownSeconds;
        public ImageView spinnerOuter;

        /// <summary>
        /// Either a language-region culture built from the app's localisation settings or the
        /// invariant culture. It is also installed as the UI thread's current culture.
        /// </summary>
        public CultureInfo cultureInfo;

        /// <summary>
        /// Passed to SetContainerStyles by the custom layout only; the standard layout passes 0.
        /// </summary>
        float parentWidthPx;

        public TextView txtBrowserLabel;

        /// <summary>
        /// Hides the base factory with 'new'. It sets the node, tag name and optional parent width
        /// on a fresh fragment before Android attaches it.
        /// </summary>
        public new static NodeVoucherCountdownFragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0)
        {
            NodeVoucherCountdownFragment frag = new NodeVoucherCountdownFragment();

            frag.node = _node;
            frag.tagName = _tagName;
            frag.parentWidthPx = _parentWidthPx;

            return frag;
        }

        public override void OnAttach(Android.App.Activity _activity)
        {
            base.OnAttach(_activity);

            // Stores the host in the inherited activity field, which the rest of the class uses
            // for styles, voucher status and list refreshes. The cast throws if the host is not an
            // ABS_Browser_Activity.
            activity = (ABS_Browser_Activity)_activity;
        }

        #region Methods
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
        {
            app = (CoreApplication)activity.Application;
            // The node check comes after state restoration. With no node, the method returns
            // fragmentView unchanged and nothing is inflated and no timer starts.
            RestoreStateFromBundle(bundle, app);

            if (node == null)
            {
                return fragmentView;
            }

            if (app.LanguageSupport)
            {
                try
                {
                    // Builds a name such as "en-GB" from the current language and locale. If the
                    // combination is not a valid culture, the constructor throws and the catch
                    // falls back to the invariant culture.
                    cultureInfo = new CultureInfo(app.Localisation.CurrentLanguage + "-" + app.Localisation.CurrentLocale, false);
                    // The date strings below format with CultureInfo.CurrentCulture, so this
                    // assignment decides day and month names in the expiry and activation texts.
                    Thread.CurrentThread.CurrentCulture = cultureInfo;
                }
                catch (Exception e)
                {
                    cultureInfo = CultureInfo.InvariantCulture;
                    Thread.CurrentThread.CurrentCulture = cultureInfo;
                }
            }
            else
            {
                cultureInfo = CultureInfo.InvariantCulture;
                Thread.CurrentThread.CurrentCulture = cultureInfo;
            }

            nodeVoucher = ((CoreApplication)activity.Application).NodeStore.NodeWithID(node.ParentID) as Node.Voucher;

            // The custom branch is chosen only by the presence of "Style.Countdown.Custom". It
            // then reads the Delimiter and Desc tags, and this branch returns early, skipping all
            // of the standard layout work below.
            if (node != null && node.HasTags() && node.Tags.ContainsKey("Style.Countdown.Custom"))
            {
                fragmentView = inflater.Inflate(Resource.Layout.NodeVoucher_Countdown_Custom, container, false);

                try
                {
                    // If the voucher lookup returned null, this dereference throws, and the catch
                    // below logs the error and shows the error dialog.
                    voucherExpiry = nodeVoucher.Expiry;

                    SetUpCustomView();
                    // The first draw happens at once, so the label is filled before the timer's
                    // first tick one second later.
                    UpdateCustomCountdown(node.Tags["Style.Countdown.Custom.Delimiter"], node.Tags["Style.Countdown.Custom.Desc"]);

                    timerCountdown = new Timer();

                    timerCountdown.Interval = 1000;
                    // Setting Enabled to true already starts a System.Timers.Timer, so the Start
                    // call after it changes nothing. OnPause and OnResume later toggle the timer
                    // through Stop and Start.
                    timerCountdown.Enabled = true;
                    timerCountdown.Start();
                    // Elapsed runs on a thread-pool thread, which is why both view updates and
                    // list refreshes go through RunOnUiThread. After expiry, every later tick sets
                    // the expired status and asks for a list refresh again.
                    timerCountdown.Elapsed += (object tsender, ElapsedEventArgs te) =>
                        {
                            if (voucherExpiry > DateTime.UtcNow)
                            {
                                Activity.RunOnUiThread(() =>
                                {
                                    UpdateCustomCountdown(node.Tags["Style.Countdown.Custom.Delimiter"], node.Tags["Style.Countdown.Custom.Desc"]);
                                });
                            }
                            else
                            {
                                activity.voucherStatus = ABS_Browser_Activity.VoucherStatus.expired;
                                Activity.RunOnUiThread(() =>
                                {
                                    activity.UpdateListFragment();
                                });
                            }
                        };

                    FragmentViewTag tag = new FragmentViewTag(node, tagName);
                    // View.Tag accepts only a Java.Lang.Object, so the managed FragmentViewTag,
                    // holding the node and tag name, is wrapped before it is attached.
                    fragmentView.Tag = (Java.Lang.Object)new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);
                }
                catch (Exception e)
                {
                    Utilities.ConsoleLog("NodeVoucherCountdown: OnCreateView catch: " + e.ToString());

                    ShowTicketRenderingError();
                }

                return fragmentView;
            }

            // The short layout has no day fields, so tvCountdownDays and its label are looked up
            // only in the full layout.
            if (app.ShowVoucherCountdownShort)
            {
                fragmentView = inflater.Inflate(Resource.Layout.NodeVoucher_Countdown_Short, container, false);
            }
            else
            {
                fragmentView = inflater.Inflate(Resource.Layout.NodeVoucher_Countdown, container, false);

                tvCountdownDaysLabel = fragmentView.FindViewById<TextView>(Resource.Id.tvCountdownDaysLabel);
                tvCountdownDaysLabel.Text = app.Localisation.GetStringWithKey("Days");
                tvCountdownDays = fragmentView.FindViewById<TextView>(Resource.Id.tvCountdownDays);
            }

            spinnerOuter = fragmentView.FindViewById<ImageView>(Resource.Id.countdownSpinnerOuter);

            // Spins the outer spinner image a full turn every 700 ms about its own centre. The
            // linear interpolator keeps the speed even, and the animation repeats without end.
            RotateAnimation rotate = new RotateAnimation(0, 360, Dimension.RelativeToSelf, .5f, Dimension.RelativeToSelf, .5f);
            rotate.Interpolator = new LinearInterpolator();
            rotate.RepeatCount = Animation.Infinite;
            rotate.Duration = 700;
            spinnerOuter.StartAnimation(rotate);
            spinnerOuter.SetScaleType(ImageView.ScaleType.Center);
            spinnerOuter.SetAdjustViewBounds(true);

            tvCountdownHoursLabel = fragmentView.FindViewById<TextView>(Resource.Id.tvCountdownHoursLabel);
            tvCountdownHoursLabel.Text = app.Localisation.GetStringWithKey("Hours");

            tvCountdownMinutesLabel = fragmentView.FindViewById<TextView>(Resource.Id.tvCountdownMinutesLabel);
            tvCountdownMinutesLabel.Text = app.Localisation.GetStringWithKey("Minutes");

            tvCountdownSecondsLabel = fragmentView.FindViewById<TextView>(Resource.Id.tvCountdownSecondsLabel);
            tvCountdownSecondsLabel.Text = app.Localisation.GetStringWithKey("Seconds");

            tvCountdownHours = fragmentView.FindViewById<TextView>(Resource.Id.tvCountdownHours);
            tvCountdownMinutes = fragmentView.FindViewById<TextView>(Resource.Id.tvCountdownMinutes);
            tvCountdownSeconds = fragmentView.FindViewById<TextView>(Resource.Id.tvCountdownSeconds);

            AutoResizeTextView countdownInfo1 = fragmentView.FindViewById<AutoResizeTextView>(Resource.Id.countdownInfo1);

            BrowserViewHelper.CellStyle style = new BrowserViewHelper.CellStyle(node);
            BrowserViewHelper.SetContainerStyles(activity, style, fragmentView, node.ID, 0F);

            // Colour precedence: the activity's body foreground colour, then the node's own cell
            // foreground colour overriding it, and finally a theme default when neither is set.
            string strStyleCellForegroundColor = string.Empty;
            if (!string.IsNullOrEmpty(activity.styleBodyForegroundColor))
            {
                strStyleCellForegroundColor = activity.styleBodyForegroundColor;
            }
            if (!string.IsNullOrEmpty(style.strStyleCellForegroundColor))
            {
                strStyleCellForegroundColor = style.strStyleCellForegroundColor;
            }
            // This initial value is always replaced in one of the branches below; it only gives
            // the variable a definite value.
            Color selectedTextColor = Resources.GetColor(Resource.Color.aloha_tab_text_light);
            if (!string.IsNullOrEmpty(strStyleCellForegroundColor))
            {
                selectedTextColor = Utilities.GetColorFromHexString(strStyleCellForegroundColor);
            }
            else
            {
                if (app.DefaultTheme == CoreApplication.StyleTheme.Light)
                {
                    selectedTextColor = Resources.GetColor(Resource.Color.aloha_tab_text_light);
                }
                else
                {
                    selectedTextColor = Resources.GetColor(Resource.Color.aloha_tab_text_dark);
                }
            }

            string strStyleCellFont = string.Empty;
            string strStyleCellSubtitleFont = string.Empty;
            if (node.HasTags())
            {
                if (node.Tags.ContainsKey("Style.Cell.FontName"))
                {
                    // Font tags hold a bare font name, and ".ttf" is appended to form the asset
                    // file name. For example, "Lato-Regular" becomes "Lato-Regular.ttf".
                    strStyleCellFont = node.Tags["Style.Cell.FontName"] + ".ttf";
                }
                if (node.Tags.ContainsKey("Style.Cell.Subtitle.FontName"))
                {
                    strStyleCellSubtitleFont = node.Tags["Style.Cell.Subtitle.FontName"] + ".ttf";
                }
                if (node.Tags.ContainsKey("Style.Cell.HideExpirationDate"))
                {
                    if (node.Tags["Style.Cell.HideExpirationDate"] == "1")
                    {
                        hideExpirationDate = true;
                    }
                }
            }

            if (string.IsNullOrEmpty(strStyleCellFont))
            {
                strStyleCellFont = "Roboto-Bold.ttf";
            }
            if (string.IsNullOrEmpty(strStyleCellSubtitleFont))
            {
                strStyleCellSubtitleFont = "Roboto-Bold.ttf";
            }
            Typeface newTypeface = app.GetTypeFace(activity, strStyleCellFont);
            Typeface newSubtitleTypeface = app.GetTypeFace(activity, strStyleCellSubtitleFont);

            // Only the full layout has day views. The null checks here keep the days views'
            // existing typeface when a font cannot be loaded, while the calls below pass the
            // typeface without checking.
            if (!app.ShowVoucherCountdownShort)
            {
                tvCountdownDaysLabel.SetTextColor(selectedTextColor);
                tvCountdownDays.SetTextColor(selectedTextColor);

                if (newTypeface != null)
                {
                    tvCountdownDays.SetTypeface(newTypeface, TypefaceStyle.Normal);
                }
                if (newSubtitleTypeface != null)
                {
                    tvCountdownDaysLabel.SetTypeface(newSubtitleTypeface, TypefaceStyle.Normal);
                }
            }

            tvCountdownHoursLabel.SetTextColor(selectedTextColor);
            tvCountdownMinutesLabel.SetTextColor(selectedTextColor);
            tvCountdownSecondsLabel.SetTextColor(selectedTextColor);
            tvCountdownHours.SetTextColor(selectedTextColor);
            tvCountdownMinutes.SetTextColor(selectedTextColor);
            tvCountdownSeconds.SetTextColor(selectedTextColor);
            tvCountdownHoursLabel.SetTypeface(newSubtitleTypeface, TypefaceStyle.Normal);
            tvCountdownMinutesLabel.SetTypeface(newSubtitleTypeface, TypefaceStyle.Normal);
            tvCountdownSecondsLabel.SetTypeface(newSubtitleTypeface, TypefaceStyle.Normal);
            tvCountdownHours.SetTypeface(newTypeface, TypefaceStyle.Normal);
            tvCountdownMinutes.SetTypeface(newTypeface, TypefaceStyle.Normal);
            tvCountdownSeconds.SetTypeface(newTypeface, TypefaceStyle.Normal);
            countdownInfo1.SetTypeface(newTypeface, TypefaceStyle.Normal);
            countdownInfo1.SetTextColor(selectedTextColor);
            // Tints the spinner with the same colour as the text so the two match.
            spinnerOuter.SetColorFilter(selectedTextColor);

            try
            {
                if (nodeVoucher != null)
                {
                    voucherExpiry = nodeVoucher.Expiry;

                    try
                    {
                        // Everything in this inner try only builds the expiry or activation text.
                        // A failure here is logged, and the countdown and timer below still start.
                        if (app.ShowVoucherLargeExpiry)
                        {
                            bool boolRoundDownTime = false;
                            bool boolHideTimeValue = false;
                            if (app.ShowVoucherRoundDownExpiry && nodeVoucher.Tags != null)
                            {
                                string strTimeSuffix = string.Empty;
                                IDictionary<string, string> tags = nodeVoucher.GetAllTags();
                                // Scans every tag. A non-empty "Ticket.RoundExpiryDownToTime"
                                // turns on round-down, and "DisplayRoundDownExpiryTime" equal to
                                // "1" sets boolHideTimeValue.
                                foreach (KeyValuePair<string, string> kvp in tags)
                                {
                                    if (kvp.Key == "Ticket.RoundExpiryDownToTime")
                                    {
                                        strTimeSuffix = kvp.Value;
                                    }
                                    if (kvp.Key == "DisplayRoundDownExpiryTime" && kvp.Value == "1")
                                    {
                                        boolHideTimeValue = true;
                                    }
                                }
                                boolRoundDownTime = !string.IsNullOrEmpty(strTimeSuffix);
                            }

                            if (!app.VoucherShowActivationTime)
                            {
                                // The expiry is stored in UTC and converted to device local time
                                // for display. For example, "ExpiresOn Tue 4 Mar 2025 At 18:30" is
                                // built from the localised words and the current culture.
                                var time = voucherExpiry.ToLocalTime();
                                countdownInfo1.Text = app.Localisation.GetStringWithKey("ExpiresOn") + " " 
                                    + time.ToString("ddd d MMM yyyy", CultureInfo.CurrentCulture) + " " 
                                    + app.Localisation.GetStringWithKey("At") + " " 
                                    + time.ToString("HH:mm", CultureInfo.CurrentCulture);
                                // With round-down on and boolHideTimeValue false, the text is
                                // replaced by the date alone, one day earlier when
                                // VoucherRoundDownToPreviousDay is set. With boolHideTimeValue
                                // true, the full date-and-time text above is kept and the day
                                // shift has no effect on the display.
                                if (boolRoundDownTime)
                                {
                                    if (app.VoucherRoundDownToPreviousDay)
                                    {
                                        time = time.AddDays(-1);
                                    }

                                    if (!boolHideTimeValue)
                                    {
                                        countdownInfo1.Text = app.Localisation.GetStringWithKey("ExpiresOn") + " "
                                        + time.ToString("ddd d MMM yyyy", CultureInfo.CurrentCulture);
                                    }
                                }
                            }
                            else
                            {
                                // new DateTime() equals DateTime.MinValue, so the check below
                                // fails and the layout's text is left as is when neither the
                                // Activated property nor the "Ticket.Activated" tag supplies a
                                // time.
                                DateTime activatedTime = new DateTime();

                                if (nodeVoucher.Activated != DateTime.MinValue)
                                {
                                    activatedTime = nodeVoucher.Activated.ToLocalTime();
                                }
                                else if (nodeVoucher.Tags != null)
                                {
                                    if (nodeVoucher.Tags.ContainsKey("Ticket.Activated"))
                                    {
                                        activatedTime = DateTimeExtensions.ToUTCDateTime(nodeVoucher.Tags["Ticket.Activated"]).ToLocalTime();
                                    }
                                }

                                if (activatedTime != DateTime.MinValue)
                                {
                                    countdownInfo1.Text = app.Localisation.GetStringWithKey("ActivatedOn") + " "
                                        + activatedTime.ToString("ddd d MMM yyyy", CultureInfo.CurrentCulture) + " "
                                        + app.Localisation.GetStringWithKey("At") + " "
                                        + activatedTime.ToString("HH:mm", CultureInfo.CurrentCulture);
                                }
                            }

                            // Visibility is changed only in this large-expiry path. Otherwise
                            // countdownInfo1 keeps whatever visibility the layout gives it.
                            if (!hideExpirationDate)
                            {
                                countdownInfo1.Visibility = ViewStates.Visible;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Utilities.ConsoleLog(e);
                    }

                    // Draws once straight away, even if the voucher has already expired. After
                    // that, the timer redraws only while expiry is still ahead.
                    UpdateCountdown();

                    timerCountdown = new Timer();

                    timerCountdown.Interval = 1000;
                    timerCountdown.Enabled = true;
                    timerCountdown.Start();
                    timerCountdown.Elapsed += (object tsender, ElapsedEventArgs te) =>
                        {
                            if (voucherExpiry > DateTime.UtcNow)
                            {
                                Activity.RunOnUiThread(() =>
                                {
                                    UpdateCountdown();
                                });
                            }
                            else
                            {
                                activity.voucherStatus = ABS_Browser_Activity.VoucherStatus.expired;
                                Activity.RunOnUiThread(() =>
                                {
                                    activity.UpdateListFragment();
                                });
                            }
                        };
                }
                else
                {
                    Utilities.ConsoleLog("NodeVoucherCountdown: nodeVoucher is null");

                    ShowTicketRenderingError();
                }
            }
            catch (Exception e)
            {
                Utilities.ConsoleLog("NodeVoucherCountdown: OnCreateView catch: " + e.ToString());

                ShowTicketRenderingError();
            }

            // Both the success path and the error path reach this point, so the view always
            // carries its node and tag name when it is returned.
            FragmentViewTag ftag = new FragmentViewTag(node, tagName);
            fragmentView.Tag = (Java.Lang.Object)new Utilities.JavaLangObjectWrapper<FragmentViewTag>(ftag);

            return fragmentView;
        }

        public void UpdateCountdown()
        {
            // A positive TimeSpan splits into components. For example, 1 day 2 h 3 min 4 s gives
            // Days 1, Hours 2, Minutes 3 and Seconds 4.
            TimeSpan ts = voucherExpiry.Subtract(DateTime.UtcNow);
                
            Utilities.ConsoleLog(ts.Days + " " + ts.Hours + " " + ts.Minutes + " " + ts.Seconds);

            // Leading zero units are blanked rather than shown as 0. For example, 0 d 0 h 5 min 7
            // s shows days "", hours "", minutes "5" and seconds "7".
            if (ts.Days == 0)
            {
                if (tvCountdownDays != null)
                {
                    tvCountdownDays.Text = string.Empty;
                }
            }
            else
            {
                if (tvCountdownDays != null)
                {
                    tvCountdownDays.Text = ts.Days.ToString();
                }
            }
            if (tvCountdownDays != null)
            {
                tvCountdownDays.Invalidate();
            }

            // Hours are blanked only when both days and hours are zero. With days non-zero, a zero
            // hour still shows as "0" so that the sequence has no gaps.
            if (ts.Days == 0)
            {
                if (ts.Hours == 0)
                {
                    tvCountdownHours.Text = string.Empty;
                }
                else
                {
                    tvCountdownHours.Text = ts.Hours.ToString();
                }
            }
            else
            {
                tvCountdownHours.Text = ts.Hours.ToString();
            }
            tvCountdownHours.Invalidate();
            if (ts.Days == 0 && ts.Hours == 0)
            {
                if (ts.Minutes == 0)
                {
                    tvCountdownMinutes.Text = string.Empty;
                }
                else
                {
                    tvCountdownMinutes.Text = ts.Minutes.ToString();
                }
            }
            else
            {
                tvCountdownMinutes.Text = ts.Minutes.ToString();
            }
            tvCountdownMinutes.Invalidate();
            // Seconds are always written, so a countdown under a minute still shows a value.
            tvCountdownSeconds.Text = ts.Seconds.ToString();
            tvCountdownSeconds.Invalidate();
        }

        public override void UpdateContent(INode _node)
        {
            try
            {
                // Update Node
                this.node = _node;
                // Refreshes the node and its parent voucher but leaves voucherExpiry and the
                // running timer alone, so the countdown keeps its earlier target. Exceptions here
                // are swallowed without logging.
                nodeVoucher = ((CoreApplication)activity.Application).NodeStore.NodeWithID(node.ParentID) as Node.Voucher;

                // Update Fragment View Tag
                FragmentViewTag tag = new FragmentViewTag(this.node, this.tagName);
                fragmentView.Tag = (Java.Lang.Object)new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);

                activity.RunOnUiThread(() =>
                {
                });
            }
            catch
            {
            }
        }

        public override void OnActivityCreated(Bundle p0)
        {
            base.OnActivityCreated(p0);
        }

        public override void OnDestroyView()
        {
            // Stops and disposes the timer so that no further ticks post updates to the views
            // being torn down.
            if (timerCountdown != null)
            {
                timerCountdown.Stop();
                timerCountdown.Dispose();
            }

            base.OnDestroyView();
        }

        public override void OnCreateContextMenu(IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
        {
            base.OnCreateContextMenu(menu, view, menuInfo);
        }

        public override void OnPause()
        {
            if (timerCountdown != null)
            {
                // Stopping on pause halts redraws and expiry checks while the fragment is not in
                // the foreground. OnResume starts them again at the next one-second tick.
                if (timerCountdown.Enabled)
                {
                    timerCountdown.Stop();
                }
            }
            base.OnPause();
        }

        public override void OnResume()
        {
            if (timerCountdown != null)
            {
                // A stopped timer reports Enabled as false, so this restarts only a timer that
                // OnPause stopped.
                if (!timerCountdown.Enabled)
                {
                    timerCountdown.Start();
                }
            }
            base.OnResume();
        }
        #endregion

        /// <summary>
        /// Called from the catch blocks and when no voucher is found. OK sets ResetTicketsOnResume
        /// and finishes the host activity, while Close just dismisses the dialog and leaves the
        /// fragment in place.
        /// </summary>
        public void ShowTicketRenderingError()
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(activity);
            alert.SetTitle(app.Localisation.GetStringWithKey("Sorry"));
            alert.SetMessage(app.Localisation.GetStringWithKey("VoucherActivatorError"));
            alert.SetPositiveButton(app.Localisation.GetStringWithKey("OK"), (btn, de) =>
                {
                    app.ResetTicketsOnResume = true;
                    activity.Finish();
                });
            alert.SetNegativeButton(app.Localisation.GetStringWithKey("Close"), (btn, de) =>
                {
                    ((AlertDialog)btn).Dismiss();
                });
            alert.Show();
        }

        public void SetUpCustomView()
        {
            try
            {
                // Applies the container styles with the parent width given to newInstance, then
                // picks the label view that the custom countdown text goes into.
                BrowserViewHelper.CellStyle style = new BrowserViewHelper.CellStyle(node);
                BrowserViewHelper.SetContainerStyles(activity, style, fragmentView, node.ID, parentWidthPx);

                // "FitWidth" selects the auto-resizing label. Any other non-empty size is
                // converted by SetFontSizeInSp and applied in scaled pixels, and an empty size
                // keeps the layout's own size.
                if (style.strStyleCellFontSize == "FitWidth")
                {
                    txtBrowserLabel = fragmentView.FindViewById(Resource.Id.label_1_FitWidth) as AutoResizeTextView;
                }
                else
                {
                    txtBrowserLabel = fragmentView.FindViewById(Resource.Id.label_1) as TextView;
                    if (!string.IsNullOrEmpty(style.strStyleCellFontSize))
                    {
                        txtBrowserLabel.SetTextSize(ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp(style.strStyleCellFontSize));
                    }
                }
                txtBrowserLabel.Visibility = ViewStates.Visible;

                // Only "left", "center" and "right" change the gravity. Any other value keeps the
                // layout's alignment.
                switch (style.strStyleCellTextAlign)
                {
                    case "left":
                        txtBrowserLabel.Gravity = GravityFlags.Left;
                        break;
                    case "center":
                        txtBrowserLabel.Gravity = GravityFlags.Center;
                        break;
                    case "right":
                        txtBrowserLabel.Gravity = GravityFlags.Right;
                        break;
                    default:
                        break;
                }

                // Uses the same colour precedence as the standard layout, except that there is no
                // theme fallback. When no colour is set, the label keeps its layout colour.
                string strStyleCellForegroundColor = string.Empty;
                if (!string.IsNullOrEmpty(activity.styleBodyForegroundColor))
                {
                    strStyleCellForegroundColor = activity.styleBodyForegroundColor;
                }
                if (!string.IsNullOrEmpty(style.strStyleCellForegroundColor))
                {
                    strStyleCellForegroundColor = style.strStyleCellForegroundColor;
                }
                if (!string.IsNullOrEmpty(strStyleCellForegroundColor))
                {
                    Color selectedTextColor = Utilities.GetColorFromHexString(strStyleCellForegroundColor);
                    txtBrowserLabel.SetTextColor(selectedTextColor);
                }

                // Font errors are caught apart from the rest, so a failed font lookup still leaves
                // the label styled. The outer catch swallows all other errors silently, which can
                // leave txtBrowserLabel unset.
                try
                {
                    if (node.Tags.ContainsKey("Style.Cell.FontName"))
                    {
                        Typeface newTypeface = app.GetTypeFace(activity, node.Tags["Style.Cell.FontName"] + ".ttf");
                        if (newTypeface != null)
                        {
                            txtBrowserLabel.SetTypeface(newTypeface, TypefaceStyle.Normal);
                        }
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds one string from the remaining time. For example, 2 d 3 h 4 min 5 s with delimiter
        /// ":" gives "2d:3h:4m:5s" for "short", "2 days:3 hours:4 mins:5 secs" for "long", and
        /// "2:3:4:5" for any other descriptor.
        /// </summary>
        public void UpdateCustomCountdown(string strOutputDelimiter, string strOutputDescriptor)
        {
            string strNewLabelText = string.Empty;
            TimeSpan ts = voucherExpiry.Subtract(DateTime.UtcNow);

            // The day part and its delimiter are left out when there are no whole days. Hours,
            // minutes and seconds always appear, even when zero, so 0 d 0 h 4 min 5 s with ":" and
            // "short" gives "0h:4m:5s".
            if (ts.Days != 0)
            {
                strNewLabelText += ts.Days;
                if (strOutputDescriptor == "long")
                {
                    strNewLabelText += " days";
                }
                else if (strOutputDescriptor == "short")
                {
                    strNewLabelText += "d";
                }

                strNewLabelText += strOutputDelimiter;
            }

            strNewLabelText += ts.Hours;
            if (strOutputDescriptor == "long")
            {
                strNewLabelText += " hours";
            }
            else if (strOutputDescriptor == "short")
            {
                strNewLabelText += "h";
            }
            strNewLabelText += strOutputDelimiter;

            strNewLabelText += ts.Minutes;
            if (strOutputDescriptor == "long")
            {
                strNewLabelText += " mins";
            }
            else if (strOutputDescriptor == "short")
            {
                strNewLabelText += "m";
            }
            strNewLabelText += strOutputDelimiter;

            strNewLabelText += ts.Seconds;
            if (strOutputDescriptor == "long")
            {
                strNewLabelText += " secs";
            }
            else if (strOutputDescriptor == "short")
            {
                strNewLabelText += "s";
            }

            // The label set up by SetUpCustomView must exist here; this method does not check it
            // for null.
            txtBrowserLabel.Text = strNewLabelText;
        }
    }
}
