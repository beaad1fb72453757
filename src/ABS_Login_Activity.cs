/*
 * Login screen with two action-bar tabs that swap a login fragment and a signup fragment into one
 * container. OnCreate applies the theme before the base call, blocks screenshots, creates the
 * single reusable progress dialog and registers the activity in the application's
 * ActivityReferenceTracker under the ID "login". OnDestroy uses that ID to remove the entry.
 * Dialog, toast and progress helpers post to the UI thread, so background code can call them. A
 * pending session message kept on app.ClientActions is shown on resume and then cleared.
 */
using System;
using System.Runtime;
using System.Collections;
using Android.Content;
using Android.App;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net;
using Android.Webkit;
using Android.Widget;
using Android.OS;
using Android.Text;
using Android.Util;
using System.Collections.Generic;
using Android.Views.InputMethods;
using Android.Support.V4.Widget;
using Android.Support.V4;
using Android.Support.V4.View;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using ActionBar = Android.Support.V7.App.ActionBar;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Gcm.Client;
using ActionBarDrawerToggle = Android.Support.V7.App.ActionBarDrawerToggle;
using Android.Media;
using Android.Views;
using Android.Runtime;
using Android.Provider;
using Android.Locations;
using System.Linq;
using Android.Gms.Maps;

namespace Core
{
    [Activity(Label = "Metro Bus", Icon = "@drawable/icon", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    internal class ABS_Login_Activity : Base_ActionBarActivity, ActionBar.ITabListener, ICoreActivity
    {
        #region Activity & Page Members
        /// <summary>
        /// Created once in OnCreate and reused by every ShowProgress overload and HideProgress, so
        /// those must not be called before OnCreate.
        /// </summary>
        ProgressDialog pd = null;
        CoreLoginFragment loginFragment;
        CoreSignupFragment signupFragment;
        /// <summary>
        /// The order must match the order in which tabs are added, because OnTabSelected indexes
        /// this array by tab position: 0 is login and 1 is signup.
        /// </summary>
        Android.Support.V4.App.Fragment[] fragments;
        public CoreApplication app;

        public NodeStore NodeStore
        {
            get
            {
                return ((CoreApplication)Application).NodeStore;
            }
        }

        /// <summary>
        /// Always null here, so callers get no cache from this screen.
        /// </summary>
        public IDictionary<string, Bitmap> BitmapCache { get { return null; } }

        /// <summary>
        /// Set once OnCreate has run, which keeps the activity from being added to the tracker
        /// twice.
        /// </summary>
        bool _activityCreated = false;
        bool _activityIsPaused = false;

        #region ICoreActivity Implementation Members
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

        public string activityRefTrackingID
        {
            get;
            set;
        }

        public float activityWidthPx { get; set; }

        public float activityDensity { get; set; }

        public float activityWidthDp { get; set; }

        public float activityHeightDp { get; set; }
        #endregion

        #endregion

        protected override void OnCreate(Bundle bundle)
        {
            app = (CoreApplication)Application;

            // Relies on app being assigned just above. It must run before base.OnCreate so the
            // theme is in place before any view is inflated.
            SelectTheme();

            base.OnCreate(bundle);

            #region
            // The secure flag hides the window from screenshots and from recent-app previews, and
            // it is applied only on API 11 and later.
            if ((int)Build.VERSION.SdkInt >= 11)
            {
                Window.AddFlags(WindowManagerFlags.Secure);
            }
            #endregion

            app = ((CoreApplication)Application);

            // Lets application-level code route UI calls to this screen. OnResume sets it again
            // after another activity has taken it.
            app.CurrentActivity = this;

            pd = new ProgressDialog(this);

            GetMetrics();
            
            SupportActionBar.SetDisplayShowTitleEnabled(true);
            SupportActionBar.Title = app.Localisation.GetStringWithKey("Welcome");

            SetContentView(Resource.Layout.LoginViewPager);

            #region - Tabs -
            // Set Up the Fragments for the Tabs
            fragments = new Android.Support.V4.App.Fragment[] {
                new CoreLoginFragment(),
                new CoreSignupFragment()
            };

            // Initialize Action Bar Tabs
            SupportActionBar.NavigationMode = ActionBar.NavigationModeTabs;

            string loginLocStr = app.Localisation.GetStringWithKey("Login");
            string signupLocStr = app.Localisation.GetStringWithKey("NewUserSignup");

            // Create New Tabs
            Android.Support.V7.App.ActionBar.Tab loginTab = SupportActionBar.NewTab();
                loginTab.SetTag("login");
                loginTab.SetText(loginLocStr);	// Tab Title
                // With this activity as listener, selecting a tab calls OnTabSelected, which swaps
                // in the matching fragment.
                loginTab.SetTabListener(this);	// This Activity

            Android.Support.V7.App.ActionBar.Tab signupTab = SupportActionBar.NewTab();
                signupTab.SetTag("signup");
                signupTab.SetText(signupLocStr);	// Tab Title
                signupTab.SetTabListener(this);		// This Activity

            // Add Each Tab to The ActionBar
            SupportActionBar.AddTab(loginTab);
            SupportActionBar.AddTab(signupTab);

            // Select the First Tab
            SupportActionBar.SetSelectedNavigationItem(0);
            #endregion

            // A second OnCreate on the same instance does not register it again.
            if (!activityCreated)
            {
                app.ActivityReferenceTracker.Add(this);
            }

            activityCreated = true;
            // OnDestroy looks up the tracker entry by this ID, so it has to match the value used
            // there.
            activityRefTrackingID = "login";
        }

        public void SelectTheme()
        {
            // A light theme with a dark action bar gets QuariTo_Light. A dark theme gets QuariTo
            // whatever the action bar is. Any other light combination gets QuariTo_Light_Solid,
            // and other values keep the manifest theme.
            if (app.DefaultTheme == CoreApplication.StyleTheme.Light && app.DefaultActionBarTheme == CoreApplication.StyleTheme.Dark)
            {
                SetTheme(Resource.Style.QuariTo_Light);
            }
            else if(app.DefaultTheme == CoreApplication.StyleTheme.Dark)
            {
                SetTheme(Resource.Style.QuariTo);
            }
            else if(app.DefaultTheme == CoreApplication.StyleTheme.Light)
            {
                SetTheme(Resource.Style.QuariTo_Light_Solid);
            }
        }

        #region Activity & Fragment Events

        public void OnTabSelected(ActionBar.Tab tab, Android.Support.V4.App.FragmentTransaction ft)
        {
            Android.Support.V4.App.Fragment fragment = fragments[tab.Position];
            // The same fragment instances are reused on every switch, so their fields persist
            // across tab changes. The action bar commits ft itself.
            ft.Replace(Resource.Id.fragmentContainer, fragment);
        }

        public void OnTabReselected(ActionBar.Tab tab, Android.Support.V4.App.FragmentTransaction ft) { }
        public void OnTabUnselected(ActionBar.Tab tab, Android.Support.V4.App.FragmentTransaction ft) { }

        protected override void OnStop()
        {
            base.OnStop();

        }
        #endregion

        #region Utility & MISC Functions
        /// <summary>
        /// Does nothing once the activity is finishing. Otherwise it builds the dialog on the UI
        /// thread.
        /// </summary>
        public void ShowDialog(string title, string msg, bool finish = false)
        {
            if(!IsFinishing)
            {
                RunOnUiThread(() => {
                    Android.Support.V7.App.AlertDialog.Builder alertDiag = new Android.Support.V7.App.AlertDialog.Builder(this);
                    alertDiag.SetTitle(title);
                    alertDiag.SetMessage(msg);

                    alertDiag.SetNeutralButton(app.Localisation.GetStringWithKey("OK"), (sender, e) =>
                     {
                         ((Dialog)sender).Dismiss();
                         // When finish is true, the screen closes only after the user presses OK.
                         if(finish)
                         {
                             this.Finish();
                         }
                     });

                    alertDiag.Show();
                });
            }
        }

        public void ShowToast(string msg)
        {
            RunOnUiThread(() => {
                Toast.MakeText(this, msg, ToastLength.Long).Show();
            });
        }

        public void ShowProgress(string Message)
        {
            // The title defaults to the localised "PleaseWait" text.
            ShowProgress(Message, app.Localisation.GetStringWithKey("PleaseWait"));
        }

        public void ShowProgress(string Message, bool IsCancelable)
        {
            ShowProgress(Message, app.Localisation.GetStringWithKey("PleaseWait"), IsCancelable);
        }

        public void ShowProgress(string Message, string Title)
        {
            RunOnUiThread(() => {
                pd.SetMessage(Message);
                pd.Indeterminate = true;
                pd.SetProgressStyle(ProgressDialogStyle.Spinner);
                pd.Show();
            });
        }

        public void ShowProgress(string Message, string Title, bool IsCancelable)
        {
            RunOnUiThread(() => {
                pd.SetMessage(Message);
                pd.Indeterminate = true;
                pd.SetProgressStyle(ProgressDialogStyle.Spinner);
                pd.SetCancelable(IsCancelable);
                // One flag controls both back-button cancelling and touch-outside cancelling.
                pd.SetCanceledOnTouchOutside(IsCancelable);
                pd.Show();
            });
        }

        public void HideProgress()
        {
            RunOnUiThread(() =>
            {
                // The dialog is hidden rather than recreated, so the same pd can be shown again.
                pd.Hide();
            });
        }

        public void SessionReset()
        {

        }

        public void ShowSessionReset(bool emptySessionResetDisplayMsg)
        {
            // The message is read before posting to the UI thread, so clearing it below cannot
            // blank the dialog. The dialog has a title and text but no buttons.
            var msg = app.ClientActions.SessionDisplayMsg;

            RunOnUiThread(() =>
            {
                Android.Support.V7.App.AlertDialog.Builder alertDiag = new Android.Support.V7.App.AlertDialog.Builder(this);
                alertDiag.SetTitle(app.Localisation.GetStringWithKey("Sorry"));
                alertDiag.SetMessage(msg);
                alertDiag.Show();
            });

            // Clearing it stops OnResume from showing the same message again.
            if (emptySessionResetDisplayMsg)
            {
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
        { }
        #endregion

        protected override void OnSaveInstanceState(Bundle savedInstanceState)
        {
            base.OnSaveInstanceState(savedInstanceState);
        }

        protected override void OnDestroy()
        {
            if (pd != null)
            {
                pd.Dismiss();
            }

            base.OnDestroy();

            try
            {
                // Removes the entry only while the app is not exiting and more than one activity
                // is tracked, so a sole entry stays. If two entries share the ID "login",
                // SingleOrDefault throws and the catch leaves both in place.
                if (!app.AppIsExitting && app.ActivityReferenceTracker.Count > 1)
                {
                    ICoreActivity existingActivity = app.ActivityReferenceTracker.SingleOrDefault(a => a.activityRefTrackingID == activityRefTrackingID);

                    if (existingActivity != null)
                    {
                        app.ActivityReferenceTracker.Remove(existingActivity);
                    }
                }
            }
            catch (Exception)
            { }
        }

        protected override void OnResume()
        {
            base.OnResume();

            app.CurrentActivity = this;

            // A session message left by other code is shown when this screen returns, and passing
            // true clears it.
            if (!string.IsNullOrEmpty(app.ClientActions.SessionDisplayMsg))
            {
                ShowSessionReset(true);
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        public void FinishActivity()
        {
            Finish();
        }

        #region Utility Functions
        public void GetMetrics()
        {
            var display = WindowManager.DefaultDisplay;

            var metrics = new DisplayMetrics();

            display.GetMetrics(metrics);

            // Density comes from the resources while pixel sizes come from the default display.
            // For example, 1080x1920 px at density 3.0 gives 360 dp by 640 dp.
            activityDensity = this.Resources.DisplayMetrics.Density;

            activityHeightDp = metrics.HeightPixels / activityDensity;

            activityWidthDp = metrics.WidthPixels / activityDensity;

            // The width is also kept in raw pixels for callers that need px rather than dp.
            activityWidthPx = metrics.WidthPixels;
        }
        #endregion
    }
}
