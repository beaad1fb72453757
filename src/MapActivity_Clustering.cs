/*
 * Portrait activity that shows one node's geotags through a clustering map fragment. OnCreate
 * applies the app theme before base.OnCreate, marks the window secure, registers itself as the
 * application's current activity, styles the toolbar from the parent node's Style.Header tags,
 * shows the node's name and adds the map fragment. Through ICoreActivity the application can show
 * dialogs, toasts and one shared progress spinner here, and several members are deliberately
 * empty. OnResume shows any pending session message, and OnDestroy removes this activity from the
 * application's reference tracker using its tracking id.
 */
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Android.Gms.Maps;
using Android.Gms.Common;
using Android.Gms.Maps.Model;
using Android.Util;
using Android.Support.V4.App;
using Android.Locations;
using Android.Provider;
using Android.Net;
using Android.Graphics;
using Android.Graphics.Drawables;

using Java.Lang;
using AltBeaconOrg.BoundBeacon;
using Newtonsoft.Json;

using System.Timers;
using Android.Views;
using SupportFragmentManager = Android.Support.V4.App.FragmentManager;

namespace Core
{
    [Activity(Label = "Core"
       , ScreenOrientation = ScreenOrientation.Portrait
       , Icon = "@drawable/icon")]
    public class MapActivity_Clustering : Base_ActionBarActivity, ICoreActivity
    {
        public CoreApplication app;
        /// <summary>
        /// Created once in OnCreate and shared by every ShowProgress overload and HideProgress.
        /// </summary>
        ProgressDialog pd = null;
        bool _activityCreated = false;
        bool _activityIsPaused = false;
        public Android.Support.V7.Widget.Toolbar toolbar;

        public MapActivity_Clustering()
        {
        }

        public NodeStore NodeStore
        {
            get { return ((CoreApplication)this.Application).NodeStore; }
        }

        /// <summary>
        /// Always null, so callers get no bitmap cache from this activity.
        /// </summary>
        public System.Collections.Generic.IDictionary<string, Android.Graphics.Bitmap> BitmapCache
        {
            get { return null; }
        }

        /// <summary>
        /// These four metrics are filled by GetMetrics during OnCreate.
        /// </summary>
        public float activityWidthPx { get; set; }

        public float activityDensity { get; set; }

        public float activityWidthDp { get; set; }

        public float activityHeightDp { get; set; }

        /// <summary>
        /// Set to "activitymap" in OnCreate; OnDestroy uses it to find this activity's tracker
        /// entry.
        /// </summary>
        public string activityRefTrackingID { get; set; }

        public bool activityCreated
        {
            get { return _activityCreated; }
            set { _activityCreated = value; }
        }

        public bool activityIsPaused
        {
            get { return _activityIsPaused; }
            set { _activityIsPaused = value; }
        }
        protected override void OnCreate(Bundle bundle)
        {
            // app must be set before SelectTheme, which reads it, and the theme must be set before
            // base.OnCreate inflates anything.
            app = (CoreApplication)this.Application;
            SelectTheme();

            base.OnCreate(bundle);

            if ((int)Android.OS.Build.VERSION.SdkInt >= 11)
            {
                // The secure flag blocks screenshots and display on non-secure screens for this
                // window.
                Window.AddFlags(WindowManagerFlags.Secure);
            }

            app = (CoreApplication)this.Application;
            app.CurrentActivity = this;

            pd = new Android.App.ProgressDialog(this);

            GetMetrics();

            SetContentView(Core.Resource.Layout.map_clustering_layout);

            toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Core.Resource.Id.my_awesome_toolbar);

            TextView titleTextView = FindViewById<TextView>(Core.Resource.Id.toolbar_title);

            SetSupportActionBar(toolbar);

            this.activityRefTrackingID = "activitymap";

            string nodeID = this.Intent.GetStringExtra("nodeID");
            // The launching intent must carry a nodeID that NodeStore resolves. The styling below
            // survives a failure, but the title assignment after the try does not.
            INode n = NodeStore.NodeWithID(nodeID);

            // One try covers all styling, so the first failure, such as a colour string that
            // ParseColor rejects, silently skips the remaining tags.
            try
            {
                var parent = app.NodeStore.NodeWithID(n.ParentID);

                if (parent != null && parent.HasTags())
                {
                    if (parent.Tags.ContainsKey("Style.Header.BackgroundColor"))
                    {
                        toolbar.SetBackgroundColor(Android.Graphics.Color.ParseColor(parent.Tags["Style.Header.BackgroundColor"]));
                    }

                    if (parent.Tags.ContainsKey("Style.Header.FontName"))
                    {
                        try
                        {
                            // The font file name is the tag value plus ".ttf"; for example, a tag
                            // "Header" loads "Header.ttf".
                            Typeface typeFace = app.GetTypeFace(this, parent.Tags["Style.Header.FontName"] + ".ttf");
                            if (typeFace != null)
                            {
                                titleTextView.SetTypeface(typeFace, TypefaceStyle.Normal);
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (parent.Tags.ContainsKey("Style.Header.BackgroundImage"))
                    {
                        // The Task wraps an async lambda, so t completes at the first await and
                        // nothing here waits for the image or sees its errors.
                        Task t = new Task(async () =>
                        {
                            await BrowserViewHelper.GetActionBarBackgroundImage(this, parent.Tags["Style.Header.BackgroundImage"]);
                        });
                        t.Start();

                        // The built-in title is cleared and a placeholder logo is set in its
                        // place.
                        SupportActionBar.Title = string.Empty;

                        Drawable myLogo = this.Resources.GetDrawable(Core.Resource.Drawable.default_backdrop_and_icon_placeholder);
                        SupportActionBar.SetLogo(myLogo);
                    }

                    if (parent.Tags.ContainsKey("Style.Header.FontSize"))
                    {
                        titleTextView.SetTextSize(Android.Util.ComplexUnitType.Sp, BrowserViewHelper.SetFontSizeInSp(parent.Tags["Style.Header.FontSize"]));
                    }
                }
            }
            catch
            {
            }

            // The name goes into the custom title view; the built-in action bar title is blanked
            // below so the two do not overlap.
            titleTextView.Text = n.Name;
            titleTextView.Visibility = ViewStates.Visible;

            titleTextView.SetTextColor(Color.ParseColor("#FFFFFF"));

            SupportActionBar.Title = "";
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            toolbar.SetTitleTextColor(Android.Graphics.Color.White);

            FrameLayout frameLayout = FindViewById<FrameLayout>(Core.Resource.Id.map_fragment_container);

            // The fragment is given the node, its own tag name and 0.
            Browser_GeoTagMap_Fragment_Clustering browserMapFragment = Browser_GeoTagMap_Fragment_Clustering.newInstance(n, "activitymapfragment", 0);

            Android.Support.V4.App.FragmentTransaction fragmentTx = SupportFragmentManager.BeginTransaction();

            fragmentTx.Add(frameLayout.Id, browserMapFragment, browserMapFragment.tagName);

            fragmentTx.Commit();
        }

        public void SelectTheme()
        {
            // Light with a light action bar gives white content. Dark gives dark content whatever
            // the action bar theme. Light with any other action bar gives white nav with dark
            // content. Any other DefaultTheme keeps the manifest theme.
            if (app.DefaultTheme == CoreApplication.StyleTheme.Light &&
                app.DefaultActionBarTheme == CoreApplication.StyleTheme.Light)
            {
                this.SetTheme(Core.Resource.Style.Theme_white_nav_light_content);
            }
            else if (app.DefaultTheme == CoreApplication.StyleTheme.Dark)
            {
                this.SetTheme(Core.Resource.Style.Theme_dark_nav_dark_content);
            }
            else if (app.DefaultTheme == CoreApplication.StyleTheme.Light)
            {
                this.SetTheme(Core.Resource.Style.Theme_white_nav_dark_content);
            }
        }

        public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
        {
            int id = item.ItemId;
            if (id == Android.Resource.Id.Home)
            {
                // Home finishes the activity, and the item still goes on to the base handler.
                this.Finish();
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        #region "display messages on the phone... "

        public void ShowDialog(string title, string msg, bool finish = false)
        {
            // A dialog built for a finishing activity could not be shown, so the request is
            // dropped.
            if (!this.IsFinishing)
            {
                RunOnUiThread(() =>
                {
                    Android.Support.V7.App.AlertDialog.Builder alert = new Android.Support.V7.App.AlertDialog.Builder(this);
                    alert.SetTitle(title);
                    alert.SetMessage(msg);
                    alert.SetNeutralButton(app.Localisation.GetStringWithKey("OK"), (sender, e1) =>
                    {
                        ((Android.Support.V7.App.AlertDialog)sender).Dismiss();
                        // finish is captured by the lambda, so the activity closes only after the
                        // user presses OK.
                        if (finish)
                        {
                            this.Finish();
                        }
                    });
                    alert.Show();
                });
            }
        }

        public void ShowToast(string msg)
        {
            RunOnUiThread(() =>
            {
                Toast.MakeText(this, msg, ToastLength.Long).Show();
            });
        }

        #endregion

        #region "display progress on the phone"

        public void ShowProgress(string Message)
        {
            ShowProgress(Message, app.Localisation.GetStringWithKey("PleaseWait"));
        }

        public void ShowProgress(string Message, bool IsCancelable)
        {
            ShowProgress(Message, app.Localisation.GetStringWithKey("PleaseWait"), IsCancelable);
        }

        public void ShowProgress(string Message, string Title)
        {
            // Because pd is shared, this overload leaves cancelability as the last call to the
            // four-argument overload set it.
            RunOnUiThread(() =>
            {
                pd.SetMessage(Message);

                pd.Indeterminate = true;
                pd.SetProgressStyle(ProgressDialogStyle.Spinner);
                pd.Show();
            });
        }

        public void ShowProgress(string Message, string Title, bool IsCancelable)
        {
            RunOnUiThread(() =>
            {
                pd.SetMessage(Message);

                pd.Indeterminate = true;
                pd.SetProgressStyle(ProgressDialogStyle.Spinner);
                pd.SetCancelable(IsCancelable);
                pd.SetCanceledOnTouchOutside(IsCancelable);
                pd.Show();
            });
        }

        public void HideProgress()
        {
            RunOnUiThread(() =>
            {
                // Hide rather than Dismiss keeps the shared dialog reusable for the next
                // ShowProgress.
                pd.Hide();
            });
        }

        #endregion

        public void SessionReset()
        {
        }

        public void ShowSessionReset(bool emptySessionResetDisplayMsg)
        {
            // The message is read before posting, so clearing it below does not empty the dialog
            // already queued.
            string msg = app.ClientActions.SessionDisplayMsg;

            RunOnUiThread(() =>
            {
                Android.Support.V7.App.AlertDialog.Builder alert = new Android.Support.V7.App.AlertDialog.Builder(this);
                alert.SetTitle(app.Localisation.GetStringWithKey("Sorry"));
                alert.SetMessage(msg);
                alert.Show();
            });

            if (emptySessionResetDisplayMsg)
            {
                // Clearing the message stops OnResume from showing it again.
                app.ClientActions.SessionDisplayMsg = string.Empty;
            }
        }

        public void SessionResetVouchers()
        {
        }

        public void SessionExpireVouchers(string voucherIDs)
        {
        }

        public void ShowBlockingDialog(string msg)
        {
        }

        public void HideBlockingDialog()
        {
        }

        public void ShowBlockWarningDialog(string msg)
        {
        }

        public void RefreshView()
        {
        }

        protected override void OnSaveInstanceState(Bundle savedInstanceState)
        {
            base.OnSaveInstanceState(savedInstanceState);

        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // pd is dismissed here because HideProgress only hides it.
            if (pd != null)
            {
                pd.Dismiss();
            }

            try
            {
                if (!app.AppIsExitting)
                {
                    // Removal happens only while the application is not exiting and the tracker
                    // holds more than one entry, so the last entry is kept.
                    if (app.ActivityReferenceTracker.Count > 1)
                    {
                        // SingleOrDefault throws if two entries share this tracking id; the catch
                        // below then leaves the tracker unchanged.
                        ICoreActivity removedActivity = app.ActivityReferenceTracker.SingleOrDefault<ICoreActivity>(a => a.activityRefTrackingID == this.activityRefTrackingID);
                        if (removedActivity != null)
                        {
                            app.ActivityReferenceTracker.Remove(removedActivity);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            app.CurrentActivity = this;

            // A session message posted while this activity was away is shown once on return and
            // then cleared.
            if (!string.IsNullOrEmpty(app.ClientActions.SessionDisplayMsg))
            {
                ShowSessionReset(true);
            }
        }

        protected override void OnPause()
        {
            base.OnPause();

            // pd is non-null here because OnCreate created it.
            if (pd.IsShowing)
            {
                pd.Hide();
            }
        }

        public void FinishActivity()
        {
            this.Finish();
        }

        public void GetMetrics()
        {
            Android.Views.Display display = this.WindowManager.DefaultDisplay;
            DisplayMetrics outMetrics = new DisplayMetrics();
            display.GetMetrics(outMetrics);

            this.activityDensity = this.Resources.DisplayMetrics.Density;
            // Sizes in dp are pixels divided by density; a display 1080 px wide at density 3.0
            // gives 360 dp.
            this.activityHeightDp = outMetrics.HeightPixels / activityDensity;
            this.activityWidthDp = outMetrics.WidthPixels / activityDensity;
            this.activityWidthPx = outMetrics.WidthPixels;
        }
    }
}
