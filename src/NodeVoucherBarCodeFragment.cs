/*
 * Renders a voucher's barcode page and switches it to an expired notice according to the host
 * activity's voucher status. OnCreateView sets the thread culture and works out the barcode's
 * maximum pixel width, either from a physical-size tag or from the screen width less cell margins
 * and padding. It then registers the node, view and width in the activity's shared voucherCodeRows
 * list, which GetVoucherCode later searches by node ID. With status none, the raw Logic string is
 * encoded. With active, Logic is run through the app's script engine and the result is encoded.
 * With expired, the image is hidden and the expired layout is shown.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.App;
using Android.Content;
using Android.Graphics;
using Newtonsoft;
using Newtonsoft.Json;
using System.Globalization;
using System.Linq;
using Android.Util;
using System.Threading;
using Core.Controls;

namespace Core
{
    public class NodeVoucherBarCodeFragment : Browser_Base_Fragment
    {
        CoreApplication app;
        public LinearLayout layoutRowBackground;
        public RelativeLayout layoutVoucherImageHost;
        public FrameLayout layoutExpired;
        public ImageView imgVoucherCode;
        public ImageView imgLoadingSpinner;
        Node.Voucher voucherNode;
        Node.Voucher.BarCode voucherBarCode;
        /// <summary>
        /// Copied from the voucher in ConfigureExpiredTextView; it keeps its default value until
        /// then.
        /// </summary>
        public DateTime voucherExpiry;
        public AutoResizeTextView txtExpiredAR;
        /// <summary>
        /// Also installed as the current thread culture, so the CurrentCulture date formatting in
        /// ConfigureExpiredTextView follows it.
        /// </summary>
        public CultureInfo cultureInfo;

        public NodeVoucherBarCodeFragment() : base()
        {

        }

        public static NodeVoucherBarCodeFragment newInstance(INode _node, string _tagName)
        {
            return new NodeVoucherBarCodeFragment
            {
                node = _node,
                tagName = _tagName
            };
        }

        public override void OnAttach(Android.App.Activity _activity)
        {
            base.OnAttach(_activity);
            activity = (ABS_Browser_Activity)_activity;
            // Paired with RestoreBrightness in OnDestroy, so the raised brightness lasts for the
            // fragment's lifetime.
            activity.IncreaseBrightness();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
        {
            app = (CoreApplication)Activity.Application;
            fragmentView = inflater.Inflate(Resource.Layout.Browser_Page_Voucher_Barcode, container, false) as LinearLayout;

            RestoreStateFromBundle(bundle, app);

            if (node != null)
            {
                if (app.LanguageSupport)
                {
                    try
                    {
                        // Builds a name such as "en-GB" from language "en" and locale "GB"; an
                        // unknown or malformed name throws, and the catch falls back to the
                        // invariant culture.
                        cultureInfo = new CultureInfo(app.Localisation.CurrentLanguage + "-" + app.Localisation.CurrentLocale, false);
                        Thread.CurrentThread.CurrentCulture = cultureInfo;
                    }
                    catch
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

                // The barcode node's parent is the voucher whose expiry is shown; the as casts
                // give null for other node types.
                voucherNode = ((CoreApplication)Activity.Application).NodeStore.NodeWithID(node.ParentID) as Node.Voucher;
                voucherBarCode = node as Node.Voucher.BarCode;
                var cellStyle = new BrowserViewHelper.CellStyle(node);

                // Stays 0 if the size tag has an unknown unit, or if parsing throws before a width
                // is set.
                int barCodeMaxWidth = 0;
                int activityWidth = (int)activity.activityWidthPx;

                try
                {
                    // The tag is read as a number and a unit separated by one space, such as "30
                    // mm" or "1.5 in". A value without a space makes dims[1] throw, and the empty
                    // catch below then skips the rest of this block, including SetContainerStyles.
                    if (voucherBarCode.Tags != null && voucherBarCode.Tags.ContainsKey("Style.Barcode.MaximumPhysicalDimension"))
                    {
                        var barCodeMaximumPhysicalDimension = voucherBarCode.Tags["Style.Barcode.MaximumPhysicalDimension"];


                        var dims = barCodeMaximumPhysicalDimension.Split(' ');
                        var physicalDim = dims[0];
                        var physicalUnit = dims[1];

                        DisplayMetrics metrics = new DisplayMetrics();
                        Activity.WindowManager.DefaultDisplay.GetMetrics(metrics);


                        if (physicalUnit == "in")
                        {
                            var dpi = (int)metrics.Xdpi;
                            // Inches times horizontal dots per inch gives pixels: "1.5 in" at an
                            // Xdpi of 320 gives 1.5 × 320 = 480.
                            barCodeMaxWidth = (int)(float.Parse(physicalDim, CultureInfo.InvariantCulture) * dpi);
                        }
                        else if (physicalUnit == "mm")
                        {
                            // 0.0393 is inches per millimetre, which turns dots per inch into dots
                            // per millimetre: "30 mm" at an Xdpi of 400 gives 400 × 0.0393 =
                            // 15.72, and 30 × 15.72 = 471.6, truncated to 471.
                            var dpmm = metrics.Xdpi * 0.0393;
                            barCodeMaxWidth = (int)(float.Parse(physicalDim, CultureInfo.InvariantCulture) * dpmm);
                        }

                        // The physical size is only a cap; it is never allowed past the activity's
                        // width in pixels.
                        if(barCodeMaxWidth > activityWidth)
                        {
                            barCodeMaxWidth = activityWidth;
                        }

                        // Only horizontal padding is kept. Positions 0 and 2 of a four-value
                        // string survive and the others become 0, so "10 5 20 5" becomes "10 0 20
                        // 0". One or two values put the first value on both sides, so "8" becomes
                        // "8 0 8 0". Non-numeric values throw into the empty catch.
                        var cellPaddingArray = cellStyle.strStyleCellPadding.Split(' ');
                        int cpl = 0;
                        int cpr = 0;

                        if (cellPaddingArray.Count() == 2)
                        {
                            cpl = int.Parse(cellPaddingArray[0]);
                            cpr = int.Parse(cellPaddingArray[0]);
                        }
                        else if (cellPaddingArray.Count() == 1)
                        {
                            cpl = int.Parse(cellPaddingArray[0]);
                            cpr = int.Parse(cellPaddingArray[0]);
                        }
                        else
                        {
                            cpl = int.Parse(cellPaddingArray[0]);
                            cpr = int.Parse(cellPaddingArray[2]);
                        }
                        cellStyle.strStyleCellPadding = cpl.ToString() + " 0 " + cpr.ToString() + " 0";

                        BrowserViewHelper.SetContainerStyles(activity, cellStyle, fragmentView, node.ID);
                    }
                    else
                    {
                        // Without the tag, the barcode fills the width left after margins and
                        // padding, with Item1 and Item3 summed as horizontal space. For example, a
                        // 1080 px width with margins 16 + 16 and paddings 8 + 8 gives 1080 − 48 =
                        // 1032.
                        BrowserViewHelper.SetContainerStyles(activity, cellStyle, fragmentView, node.ID);

                        var cellMargins = BrowserViewHelper.HandsetSpacingSet(activity.activityWidthPx, cellStyle.strStyleCellMargin);
                        var cellPaddings = BrowserViewHelper.HandsetSpacingSet(activity.activityWidthPx, cellStyle.strStyleCellPadding);
                        int cellMarginWidth = 0;
                        int cellPaddingsWidth = 0;
                        if (cellMargins != null)
                        {
                            cellMarginWidth = cellMargins.Item1 + cellMargins.Item3;
                        }
                        if (cellPaddings != null)
                        {
                            cellPaddingsWidth = cellPaddings.Item1 + cellPaddings.Item3;
                        }

                        int barWidth = cellMarginWidth + cellPaddingsWidth;
                        barCodeMaxWidth = activityWidth - barWidth;
                    }                    
                }
                catch (Exception)
                { }
                               

                imgVoucherCode = fragmentView.FindViewById(Resource.Id.imgVoucherCode) as ImageView;
                // Applied after the try, so the width found, or 0 if none was, is used even when
                // the sizing block failed.
                imgVoucherCode.LayoutParameters.Width = barCodeMaxWidth;

                layoutVoucherImageHost = fragmentView.FindViewById(Resource.Id.layoutVoucherImageHost) as RelativeLayout;
                layoutExpired = fragmentView.FindViewById(Resource.Id.layoutExpired) as FrameLayout;

                txtExpiredAR = fragmentView.FindViewById<AutoResizeTextView>(Resource.Id.txtExpired);

                string expiredTextColor = string.Empty;

                if(!string.IsNullOrEmpty(activity.styleBodyForegroundColor))
                {
                    expiredTextColor = activity.styleBodyForegroundColor;
                }
                // A cell foreground colour wins over the activity's body colour; with neither, the
                // expired text keeps its layout colour.
                if(!string.IsNullOrEmpty(cellStyle.strStyleCellForegroundColor))
                {
                    expiredTextColor = cellStyle.strStyleCellForegroundColor;
                }

                if(!string.IsNullOrEmpty(expiredTextColor))
                {
                    var expiredTextColorParse = Utilities.GetColorFromHexString(expiredTextColor);
                    txtExpiredAR.SetTextColor(expiredTextColorParse);
                }

                
                


                if (activity.voucherCodeRows == null)
                {
                    activity.voucherCodeRows = new System.Collections.Generic.List<Tuple<INode, View, int>>();
                }
                // Registered before any bitmap is made, because GetVoucherCode looks the width up
                // in this list by node ID during RunBarCodeLogicAndRender. The list lives on the
                // activity, so rows from every barcode fragment share it.
                activity.voucherCodeRows.Add(new Tuple<INode, View, int>(voucherBarCode, fragmentView, barCodeMaxWidth));

                // Before activation, the Logic string itself is encoded and cached under that
                // string; a null bitmap leaves the image view as laid out.
                if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.none)
                {
                    Bitmap passBitmap = Utilities.GenerateBarCodeBitmap(voucherBarCode, voucherBarCode.Logic, barCodeMaxWidth);
                    activity.BitmapCache[voucherBarCode.Logic] = passBitmap;

                    if (passBitmap != null)
                    {
                        imgVoucherCode.SetImageBitmap(passBitmap);
                        imgVoucherCode.LayoutParameters.Width = passBitmap.Width;
                        imgVoucherCode.LayoutParameters.Height = passBitmap.Height;
                        imgVoucherCode.Invalidate();
                    }
                }

                // Runs for every status, so the expired texts are filled in even while the barcode
                // is shown.
                ConfigureExpiredTextView();

                // Active and expired statuses skip the bitmap above: active encodes the script
                // result instead, and expired hides the image host.
                if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active)
                {
                    RunBarCodeLogicAndRender();
                }
                else if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired)
                {
                    ShowExpiredView();
                }

                var viewTag = new FragmentViewTag(node, tagName);
                fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(viewTag);
            }
            return fragmentView;
        }

        void ConfigureExpiredTextView()
        {
            // The upper-case label is set whether or not a voucher was found; the longer expiry
            // line in txtExpiredAR needs both the voucher and ShowVoucherLargeExpiry.
            var txtExpired = fragmentView.FindViewById<AutoResizeTextView>(Resource.Id.txtExpiredText);
            txtExpired.Text = app.Localisation.GetStringWithKey("Expired").ToUpperInvariant();

            if (voucherNode != null)
            {

                voucherExpiry = voucherNode.Expiry;

                try
                {
                    if (app.ShowVoucherLargeExpiry)
                    {
                        bool hasExpiryRoundDown = false;
                        bool displayRoundDownExpiryTime = false;
                        if (app.ShowVoucherRoundDownExpiry && voucherNode.Tags != null)
                        {
                            string ticketRoundExpiryDownToTime = string.Empty;

                            // A later tag with the same key overwrites an earlier one. Round-down
                            // counts only when Ticket.RoundExpiryDownToTime has a non-empty value,
                            // and DisplayRoundDownExpiryTime must be exactly "1".
                            foreach (var tag in voucherNode.GetAllTags())
                            {
                                if (tag.Key == "Ticket.RoundExpiryDownToTime")
                                {
                                    ticketRoundExpiryDownToTime = tag.Value;
                                }
                                if (tag.Key == "DisplayRoundDownExpiryTime" && tag.Value == "1")
                                {
                                    displayRoundDownExpiryTime = true;
                                }
                            }
                            hasExpiryRoundDown = (string.IsNullOrEmpty(ticketRoundExpiryDownToTime)) ? false : true;
                        }

                        // Converted to local time before formatting. The text reads "Expired",
                        // then the day and date, then "At", then a 24-hour time, each formatted in
                        // the current thread culture.
                        var expDateTime = voucherExpiry.ToLocalTime();

                        txtExpiredAR.Text = app.Localisation.GetStringWithKey("Expired") + " " + expDateTime.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture) + " " + app.Localisation.GetStringWithKey("At") + " " + expDateTime.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);

                        // With round-down, the date may move back one day, but the text is
                        // rewritten (without the time) only when DisplayRoundDownExpiryTime is not
                        // "1". Otherwise the line built above, with the original date and time,
                        // stays.
                        if (hasExpiryRoundDown)
                        {
                            if (app.VoucherRoundDownToPreviousDay)
                            {
                                expDateTime = expDateTime.AddDays(-1);
                            }

                            if (!displayRoundDownExpiryTime)
                            {
                                txtExpiredAR.Text = app.Localisation.GetStringWithKey("Expired") + " " + expDateTime.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
                            }
                        }

                    }
                }
                catch (Exception _ex)
                {
                    // A failure is logged and leaves whatever text was already set.
                    Utilities.ConsoleLog(_ex);
                }
            }
        }

        public void RunBarCodeLogicAndRender()
        {
            if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active)
            {
                CoreApplication app = (CoreApplication)Activity.Application;
                string jsVarResult = voucherBarCode.Logic;

                // The Logic string is run as script, and its completion value, turned into a
                // string, is the code that gets encoded.
                var barCodePass = app.jsEngine.Execute(jsVarResult).GetCompletionValue().ToString();

                Bitmap passBitmap = GetVoucherCode(activity, barCodePass, voucherBarCode.ID);
                // Cached under the generated code, not under the Logic string used for status
                // none.
                activity.BitmapCache[barCodePass] = passBitmap;

                if (passBitmap != null)
                {
                    imgVoucherCode.SetImageBitmap(passBitmap);
                    imgVoucherCode.LayoutParameters.Width = passBitmap.Width;
                    imgVoucherCode.LayoutParameters.Height = passBitmap.Height;
                    imgVoucherCode.Invalidate();
                }
                else
                {
                    AlertDialog.Builder alert = new AlertDialog.Builder(activity);
                    alert.SetTitle(app.Localisation.GetStringWithKey("Sorry"));
                    alert.SetMessage(app.Localisation.GetStringWithKey("ErrorCreatingVoucherCode"));
                    alert.SetPositiveButton(app.Localisation.GetStringWithKey("OK"), delegate(object btn, DialogClickEventArgs e) { ((AlertDialog)btn).Dismiss(); });
                    alert.Show();
                }
            }
        }

        /// <summary>
        /// Needs a row for nodeID in voucherCodeRows, added by OnCreateView; with none,
        /// FirstOrDefault returns null and reading Item1 throws. With several rows for the same ID,
        /// the earliest added is used. Item3 is the maximum width from OnCreateView, passed as the
        /// third argument just as OnCreateView passes barCodeMaxWidth.
        /// </summary>
        internal static Bitmap GetVoucherCode(ABS_Browser_Activity _activity, string code, string nodeID)
        {
                var ccVaVm = _activity.voucherCodeRows.FirstOrDefault(v => v.Item1.ID == nodeID);
                var vc = ccVaVm.Item1 as Node.Voucher.BarCode;
                int barCodePadding = 0;
                barCodePadding = ccVaVm.Item3;
                var passBitmap = Utilities.GenerateBarCodeBitmap(vc, code, barCodePadding);
                return passBitmap;
        }

        /// <summary>
        /// Looks up the nodes and view tag again for a new node, then on the UI thread switches to
        /// the expired view only when the status is expired. The barcode image is not redrawn here,
        /// and exceptions are swallowed.
        /// </summary>
        public override void UpdateContent(INode _node)
        {
            try
            {
                node = _node;
                voucherNode = ((CoreApplication)Activity.Application).NodeStore.NodeWithID(node.ParentID) as Node.Voucher;
                voucherBarCode = node as Node.Voucher.BarCode;

                var viewTag = new FragmentViewTag(node, tagName);
                fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(viewTag);

               
                Activity.RunOnUiThread(() =>
                {
                    if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired)
                    {
                        ShowExpiredView();
                    }
                });
            }
            catch { }
        }

        public void ShowExpiredView()
        {
            // Hides the barcode and shows the expired notice, then refreshes its text from the
            // current voucher.
            layoutVoucherImageHost.Visibility = ViewStates.Gone;
            layoutExpired.Visibility = ViewStates.Visible;

            ConfigureExpiredTextView();
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
        }

        public override void OnCreateContextMenu(IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
        {
            base.OnCreateContextMenu(menu, view, menuInfo);
        }

        public override void OnPause()
        {
            base.OnPause();
        }

        public override void OnResume()
        {
            base.OnResume();
        }
        public override void OnDestroy()
        {
            base.OnDestroy();
            // Brings the brightness back down after the base teardown, matching IncreaseBrightness
            // in OnAttach.
            activity.RestoreBrightness();
        }
    }
}
