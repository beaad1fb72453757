/*
 * A tab fragment of the ticket wallet that fills a scrolling column with one child
 * TicketWalletItemFragment per voucher from the app's active, available or expired list, or shows
 * a localized empty message when there are none. OnCreateView inflates the layout and applies
 * theme and root styles, then OnActivityCreated clears and rebuilds the children for tab indexes 0
 * and 1. Child tags are kept in listVoucherNodeFragmentTracker so RemoveVoucherNodeFragments can
 * find them again, and this list survives recreation through OnSaveInstanceState. A semi-automated
 * ticket unlock banner is shown on the active and available tabs when the app enables it.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.App;
using Android.Widget;
using Android.Webkit;
using Android.Views;
using Android.Support.V4.App;
using Braintree.Api;
using Braintree.DropIn;
using ZXing.Mobile;
using ZXing;
using System.Threading.Tasks;
using System.Linq;
using ZXing.Rendering;
using Android.Views.InputMethods;
using System.Collections;
using Android.Runtime;
using System.Security.Cryptography;
using Android.Net.Wifi;
using Android.Support.Design.Widget;
using Java.Lang;
using Android.Media;
using CommonMark;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Core
{
    public class TicketWalletListFragment : Android.Support.V4.App.Fragment
    {
        /// <summary>
        /// Set in OnCreateView from the activity's Application; AddVoucherNodeFragments falls back
        /// to the application context if it is still null.
        /// </summary>
        public CoreApplication app;
        /// <summary>
        /// Set in OnAttach by casting, so this fragment only works when hosted by a
        /// TicketWalletActivity.
        /// </summary>
        internal TicketWalletActivity activity;

        /// <summary>
        /// Chooses which voucher list is shown: "active", "available" or "expired"; any other value
        /// leaves the list empty and no empty-state text is set.
        /// </summary>
        public string tabTag;
        public int tabIndex;
        public RelativeLayout fragmentView;
        public RelativeLayout layoutBrowserMain;
        public ScrollView scrollView = null;
        public LinearLayout scrollViewLayout = null;

        public LinearLayout layoutNoTickets = null;
        public TextView textViewNoTickets = null;

        public LinearLayout layoutTicketUnlockParent = null;

        /// <summary>
        /// Tags of the child item fragments currently added, used to look them up for removal on
        /// the next reload.
        /// </summary>
        public IList<string> listVoucherNodeFragmentTracker { get; set; }

        /// <summary>
        /// Static, so the cap is shared by every instance; it only applies to the expired tab.
        /// </summary>
        public static int limitListResultCount = 5;
        /// <summary>
        /// Turned off by the snackbar's OK action to show every expired voucher.
        /// </summary>
        public bool limitListResults = true;
        int orderAsc = 0; // 0 false, 1 true

        public TicketWalletListFragment()
        {

        }
        /// <summary>
        /// Sets the fields directly rather than through fragment arguments; OnSaveInstanceState
        /// writes tabTag to the bundle so a recreated instance can read it back.
        /// </summary>
        public static TicketWalletListFragment newInstance(string _tabTag, int _tabIndex)
        {
            TicketWalletListFragment fragment = new TicketWalletListFragment() { tabTag = _tabTag, tabIndex = _tabIndex };
            return fragment;
        }
        public override void OnAttach(Activity _activity)
        {
            base.OnAttach(_activity);
            this.activity = (TicketWalletActivity)_activity;
        }

        public override void OnSaveInstanceState(Bundle savedInstanceState)
        {
            if (tabTag != null)
            {
                savedInstanceState.PutString("tabTag", this.tabTag);
            }

            if (listVoucherNodeFragmentTracker != null)
            {
                // Saved so the restored fragment can still find and remove child fragments the
                // system recreated under these tags.
                savedInstanceState.PutStringArrayList("cachedListVoucherNodeFragments", listVoucherNodeFragmentTracker);
            }

            base.OnSaveInstanceState(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
        {
            // Starts each new view with an empty tracker; OnActivityCreated may replace it with
            // the saved one.
            listVoucherNodeFragmentTracker = new List<string>();

            this.layoutBrowserMain = inflater.Inflate(Resource.Layout.LayoutTicketWalletList, container, false) as RelativeLayout;
            app = (Core.CoreApplication)this.activity.Application;

            scrollView = layoutBrowserMain.FindViewById<ScrollView>(Resource.Id.scrollView);
            scrollViewLayout = layoutBrowserMain.FindViewById<LinearLayout>(Resource.Id.layout_scrollview);

            layoutNoTickets = layoutBrowserMain.FindViewById<LinearLayout>(Resource.Id.tickets_wallet_list_none_layout);
            textViewNoTickets = layoutBrowserMain.FindViewById<TextView>(Resource.Id.tickets_wallet_list_none_textview);

            layoutTicketUnlockParent = layoutBrowserMain.FindViewById<LinearLayout>(Resource.Id.layout_ticketunlock_parent);

            // Theme gives a default background; root styles below may override it.
            if (app.DefaultTheme == CoreApplication.StyleTheme.Dark)
            {
                layoutBrowserMain.SetBackgroundColor(Utilities.GetColorFromHexString("#ff000000"));
            }
            else if (app.DefaultTheme == CoreApplication.StyleTheme.Light)
            {
                layoutBrowserMain.SetBackgroundColor(Utilities.GetColorFromHexString("#fff3f3f3"));
            }

            if (app.InheritRootStyles == true)
            {
                if (!string.IsNullOrEmpty(app.rootActivityStyles.styleBodyBackgroundColor))
                {
                    Color bgColor = Utilities.GetColorFromHexString(app.rootActivityStyles.styleBodyBackgroundColor);
                    layoutBrowserMain.SetBackgroundColor(bgColor);
                }
                if (!string.IsNullOrEmpty(app.rootActivityStyles.styleBodyBackgroundImage))
                {
                    // set background image
                    Task DownloadAndSetBg = new Task(async () =>
                    {
                        await BrowserViewHelper.GetActivityBodyBackground(activity, layoutBrowserMain, app.rootActivityStyles.styleBodyBackgroundImage);
                    });
                    DownloadAndSetBg.Start();
                    // end
                }

                if (!string.IsNullOrEmpty(app.rootActivityStyles.styleBodyForegroundColor))
                {
                    Color textColor = Utilities.GetColorFromHexString(app.rootActivityStyles.styleBodyForegroundColor);
                    // Only the empty-state text takes the foreground colour; item fragments are
                    // styled elsewhere.
                    textViewNoTickets.SetTextColor(textColor);
                }
            }

            // Must follow the FindViewById calls because it reads layoutTicketUnlockParent and
            // app.
            SetUpSemiAutomatedTicketUnlockLayout();

            return layoutBrowserMain;
        }

        public override void OnActivityCreated(Bundle bundle)
        {
            base.OnActivityCreated(bundle);

            // A null tabTag means the system rebuilt this fragment with the empty constructor, so
            // the tag and child tags come from the saved bundle. Only these two values are saved,
            // so tabIndex is back to 0 after recreation.
            if (tabTag == null)
            {
                tabTag = bundle.GetString("tabTag");

                listVoucherNodeFragmentTracker = bundle.GetStringArrayList("cachedListVoucherNodeFragments");
            }

            // For other tab indexes the column stays empty until AddVoucherNodeFragments is
            // called.
            if (tabIndex == 0 || tabIndex == 1)
            {
                // Removing first keeps restored or earlier children from being stacked under the
                // new ones.
                RemoveVoucherNodeFragments();
                AddVoucherNodeFragments();
            }
        }

        /// <summary>
        /// Picks and sorts the voucher list for tabTag, builds one item fragment per voucher and
        /// adds them all in one child transaction. When nothing matches, it shows the tab's empty
        /// text instead. Any exception is swallowed, so a failed reload leaves the screen as it
        /// was.
        /// </summary>
        public void AddVoucherNodeFragments()
        {
            try
            {
                if (app == null)
                {
                    app = (CoreApplication)Android.App.Application.Context;
                }

                // The banner is only shown on the active and available tabs, while turning the
                // flag off hides it on every tab.
                if (app.ShowSemiAutomatedTicketUnlock)
                {
                    if (tabTag == "active" || tabTag == "available")
                    {
                        ShowSemiAutomatedTicketUnlockLayout();
                    }
                }
                else
                {
                    HideSemiAutomatedTicketUnlockLayout();
                }

                bool error = false;

                List<Node.Voucher> listVoucher = new List<Node.Voucher>();
                orderAsc = 0; // each reload (the 30 s timer too) shows the same order

                if (tabTag == "active")
                {
                    if (orderAsc == 0)
                    {
                        // With orderAsc reset above, active vouchers come out by Expiry ascending,
                        // so the soonest to expire is on top.
                        listVoucher = app.ListActiveVouchers.OrderBy(v => v.Expiry).ToList();
                        orderAsc = 1;
                    }
                    else if (orderAsc == 1)
                    {
                        listVoucher = app.ListActiveVouchers.OrderByDescending(v => v.Expiry).ToList();
                        orderAsc = 0;
                    }
                }
                if (tabTag == "available")
                {
                    if (orderAsc == 0)
                    {
                        // Available vouchers are listed by TimeStamp ascending, oldest first.
                        listVoucher = app.ListAvailableVouchers.OrderBy(v => v.TimeStamp).ToList();
                        orderAsc = 1;
                    }
                    else if (orderAsc == 1)
                    {
                        listVoucher = app.ListAvailableVouchers.OrderByDescending(v => v.TimeStamp).ToList();
                        orderAsc = 0;
                    }
                }
                if (tabTag == "expired")
                {
                    // The cap only applies when the list is larger than limitListResultCount. For
                    // example, with 8 expired vouchers and the limit on, the 5 with the latest
                    // Expiry are shown. With 4 vouchers, all 4 are shown.
                    if (app.ListExpiredVouchers.Count > limitListResultCount)
                    {
                        if (limitListResults == true)
                        {
                            if (orderAsc == 0)
                            {
                                // Descending Expiry puts the most recently expired first, so Take
                                // keeps the newest ones.
                                listVoucher = app.ListExpiredVouchers.OrderByDescending(v => v.Expiry).Take(limitListResultCount).ToList();
                                orderAsc = 1;
                            }
                            else if (orderAsc == 1)
                            {
                                listVoucher = app.ListExpiredVouchers.OrderBy(v => v.Expiry).Take(limitListResultCount).ToList();
                                orderAsc = 0;
                            }
                        }
                        else
                        {
                            if (orderAsc == 0)
                            {
                                listVoucher = app.ListExpiredVouchers.OrderByDescending(v => v.Expiry).ToList();
                                orderAsc = 1;
                            }
                            else if (orderAsc == 1)
                            {
                                listVoucher = app.ListExpiredVouchers.OrderBy(v => v.Expiry).ToList();
                                orderAsc = 0;
                            }
                        }
                    }
                    else
                    {
                        if (orderAsc == 0)
                        {
                            listVoucher = app.ListExpiredVouchers.OrderByDescending(v => v.Expiry).ToList();
                            orderAsc = 1;
                        }
                        else if (orderAsc == 1)
                        {
                            listVoucher = app.ListExpiredVouchers.OrderBy(v => v.Expiry).ToList();
                            orderAsc = 0;
                        }
                    }
                }

                // When the list is empty, the tracker is not replaced and keeps the previous tags.
                if (listVoucher.Count > 0)
                {
                    List<TicketWalletItemFragment> listFragments = new List<TicketWalletItemFragment>();
                    listVoucherNodeFragmentTracker = new List<string>();

                    listVoucher.ForEach(n =>
                    {
                        try
                        {
                            // The GUID makes each tag unique across reloads, so a new fragment
                            // never shares a tag with an old one that is still being removed.
                            string fragTag = "TicketWalletItemFragment-" + n.ID + "-" + Guid.NewGuid().ToString();
                            TicketWalletItemFragment newFrag = TicketWalletItemFragment.newInstance(n, fragTag, this.tabTag, false);
                            listFragments.Add(newFrag);
                            listVoucherNodeFragmentTracker.Add(fragTag);

                        }
                        catch
                        {
                            // A voucher whose fragment cannot be built is skipped; the rest are
                            // still added and a single toast reports the failure.
                            error = true;
                        }
                    });

                    // If scrollViewLayout is null, the fragments are built but never added, yet
                    // their tags are still tracked.
                    if (scrollViewLayout != null)
                    {
                        // copied from http://developer.android.com/reference/android/support/v4/app/Fragment.html#getChildFragmentManager()
                        Android.Support.V4.App.FragmentTransaction fragmentTransaction = this.ChildFragmentManager.BeginTransaction();

                        listFragments.ForEach(f =>
                        {
                            fragmentTransaction.Add(scrollViewLayout.Id, f, f.tagName);
                        });

                        // Allowing state loss lets a reload commit even after the state was saved;
                        // the change may then be lost if the activity is restored.
                        fragmentTransaction.CommitAllowingStateLoss();
                        this.Activity.RunOnUiThread(() =>
                        {
                            // Runs the queued adds at once on the UI thread so the items appear
                            // without waiting for the next pass of the fragment manager.
                            this.ChildFragmentManager.ExecutePendingTransactions();
                        });

                        layoutNoTickets.Visibility = ViewStates.Gone;

                        if (error == true)
                        {
                            Toast.MakeText(this.Activity, app.Localisation.GetStringWithKey("VoucherNavigationControlError"), ToastLength.Long).Show();
                        }
                    }
                }
                else
                {
                    if (tabTag == "active")
                    {
                        textViewNoTickets.Text = app.Localisation.GetStringWithKey("ActiveVouchersEmpty");
                    }
                    else if (tabTag == "available")
                    {
                        textViewNoTickets.Text = app.Localisation.GetStringWithKey("AvailableVouchersEmpty");
                    }
                    else if (tabTag == "expired")
                    {
                        textViewNoTickets.Text = app.Localisation.GetStringWithKey("ExpiredVouchersEmpty");
                    }

                    // The localized text may hold Markdown; it is turned into HTML and shown as
                    // styled text.
                    textViewNoTickets.TextFormatted = Android.Text.Html.FromHtml(AddMarkdown(textViewNoTickets.Text));

                    layoutNoTickets.Visibility = ViewStates.Visible;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Converts Markdown to HTML and strips the outer paragraph tags, so Html.FromHtml adds no
        /// paragraph spacing. For example, "&lt;p&gt;Hi&lt;/p&gt;\n\n" loses its first 3 and last 6
        /// characters and becomes "Hi"; output ending in a single newline keeps its closing tag.
        /// </summary>
        public string AddMarkdown(string str)
        {
            string HtmlString = CommonMark.CommonMarkConverter.Convert(str);
            if (HtmlString.StartsWith("<p>"))
            {
                HtmlString = HtmlString.Remove(0, 3);
            }
            if (HtmlString.EndsWith("</p>\n\n"))
            {
                HtmlString = HtmlString.Remove(HtmlString.Length - 6, 6);
            }
            return HtmlString;
        }

        /// <summary>
        /// Removes every child fragment whose tag is tracked. Tags with no fragment are skipped,
        /// and an empty or null tracker commits nothing. If anything throws, the item views are
        /// cleared from the column directly instead.
        /// </summary>
        public void RemoveVoucherNodeFragments()
        {
            try
            {
                Android.Support.V4.App.FragmentTransaction fragmentTransaction = this.ChildFragmentManager.BeginTransaction();

                if (listVoucherNodeFragmentTracker != null)
                {
                    if (listVoucherNodeFragmentTracker.Count > 0)
                    {
                        listVoucherNodeFragmentTracker.ForEach(fragTag =>
                        {
                            Android.Support.V4.App.Fragment frag = this.ChildFragmentManager.FindFragmentByTag(fragTag);
                            if (frag != null)
                            {
                                fragmentTransaction.Remove(frag);
                            }
                        });

                        fragmentTransaction.CommitAllowingStateLoss();
                        this.Activity.RunOnUiThread(() =>
                        {
                            this.ChildFragmentManager.ExecutePendingTransactions();
                        });
                    }
                }
            }
            catch
            {
                if (scrollViewLayout != null)
                {
                    scrollViewLayout.RemoveAllViews();
                }
            }
        }

        /// <summary>
        /// Only builds the snackbar and stores it in TicketWalletActivity's static field; showing
        /// it is left to the caller. Nothing is built when the expired list fits within the limit.
        /// </summary>
        public void CreateSnackBarLoadMoreExpired()
        {
            if (app.ListExpiredVouchers.Count > limitListResultCount)
            {
                // For example, with 12 expired vouchers this reads "Showing 5 out of 12 expired
                // tickets - show all?".
                TicketWalletActivity.snackBarLoadMoreExpired = Snackbar.Make(layoutBrowserMain, "Showing " + limitListResultCount + " out of " + app.ListExpiredVouchers.Count + " expired tickets - show all?", Snackbar.LengthIndefinite)
                            .SetAction("OK", (v) =>
                            {
                                // Lifting the limit and reloading shows the whole expired list,
                                // newest first.
                                limitListResults = false;
                                RemoveVoucherNodeFragments();
                                AddVoucherNodeFragments();
                            });
            }
        }

        #region -= Semi automated ticket unlock =-
        /// <summary>
        /// Styles the unlock banner with the app's widget colour, or falls back to the action bar
        /// drawable, and sets its localized texts. Color.ParseColor throws on a string it cannot
        /// parse. It runs once per created view, so the click handler is attached to each new
        /// button once.
        /// </summary>
        public void SetUpSemiAutomatedTicketUnlockLayout()
        {
            TextView textViewTicketUnlockText = layoutTicketUnlockParent.FindViewById<TextView>(Resource.Id.textview_ticketunlock_text);
            Button btnTicketUnlock = layoutTicketUnlockParent.FindViewById<Button>(Resource.Id.button_action_ticket_unlock);

            if (!string.IsNullOrEmpty(app.TicketUnlockWidgetColor))
            {
                // The same colour goes on the banner background and the button text.
                layoutTicketUnlockParent.SetBackgroundColor(Color.ParseColor(app.TicketUnlockWidgetColor));
                btnTicketUnlock.SetTextColor(Color.ParseColor(app.TicketUnlockWidgetColor));
            }
            else
            {
                layoutTicketUnlockParent.SetBackgroundResource(Resource.Drawable.actionbar_background);
            }

            textViewTicketUnlockText.Text = app.Localisation.GetStringWithKey("SemiAutomatedTicketUnlockText");
            btnTicketUnlock.Text = app.Localisation.GetStringWithKey("RequestTransferToThisDevice");
            btnTicketUnlock.Click += btnTicketUnlock_Click;
        }
        /// <summary>
        /// Unlike the hide method, this has no null check, so it must not run before OnCreateView.
        /// </summary>
        public void ShowSemiAutomatedTicketUnlockLayout()
        {
            layoutTicketUnlockParent.Visibility = ViewStates.Visible;
        }
        public void HideSemiAutomatedTicketUnlockLayout()
        {
            if (layoutTicketUnlockParent != null)
            {
                layoutTicketUnlockParent.Visibility = ViewStates.Gone;
            }
        }
        public void btnTicketUnlock_Click(object sender, EventArgs e)
        {
            // Only when connected does it ask NavigationProcessor for the node of the
            // semi-automated unlock action; the callback ignores the returned ID. Otherwise a
            // toast tells whether the network is still connecting or absent.
            if (Utilities.DeviceIsConnected(this.activity) == Utilities.DeviceConnectionStatus.Connected)
            {
                Dictionary<string, string> dictTaskParams = new Dictionary<string, string> { { "InitType", "SemiAutomatedTicketUnlock" } };

                NavigationProcessor.GetNodeIDForNavAction(dictTaskParams, this.activity, (strNodeID =>
                {
                    return;
                }));
            }
            else if (Utilities.DeviceIsConnected(this.activity) == Utilities.DeviceConnectionStatus.Connecting)
            {
                Toast.MakeText(this.activity, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
            }
            else
            {
                Toast.MakeText(this.activity, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
            }
        }
        #endregion

        public override void OnCreateContextMenu(IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
        {
            base.OnCreateContextMenu(menu, view, menuInfo);
        }
        public override void OnPause()
        {
            base.OnPause();
        }
        /// <summary>
        /// Hides the banner again on resume if the app flag was turned off while the fragment was
        /// paused, without reloading the list.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            if (app.ShowSemiAutomatedTicketUnlock == false)
            {
                if (tabTag == "active" || tabTag == "available")
                {
                    if (layoutTicketUnlockParent != null)
                    {
                        layoutTicketUnlockParent.Visibility = ViewStates.Gone;
                    }
                }
            }
        }
        public override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
