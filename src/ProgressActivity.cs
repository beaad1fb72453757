/*
 * Shows a transparent, portrait-only screen holding a cancelable progress dialog, and acts as the
 * landing point for notification taps. OnCreate cancels the notification named in the intent. When
 * a PartUri extra is present and the device is online, it resolves the extra to a node ID through
 * NavigationProcessor, opens ABS_Browser_Activity with that ID and finishes; offline it shows a
 * toast and finishes. While open, the activity is registered in app.ActivityReferenceTracker and
 * as app.CurrentActivity, which OnDestroy and OnResume keep up to date. The ICoreActivity
 * callbacks reuse the single ProgressDialog built in OnCreate, and many of them do nothing here.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Widget;
using Android.Net;
using Android.Util;
using Android.Webkit;
using Android.Views.InputMethods;
using Android.Views;

using Android.Runtime;
using Android.Locations;


namespace Core
{
    [Activity (ScreenOrientation = ScreenOrientation.Portrait)]               
    public class ProgressActivity : Base_ActionBarActivity, ICoreActivity
    {
        public CoreApplication app;
        /// <summary>
        /// Created once in OnCreate and reused by every ShowProgress and HideProgress call, so
        /// those calls must not run before OnCreate.
        /// </summary>
        ProgressDialog pd = null;
        /// <summary>
        /// Stops this instance from being added to the tracker twice.
        /// </summary>
        bool _activityCreated = false;
        bool _activityIsPaused = false;

        public NodeStore NodeStore
        {
            get
            {
                return ((CoreApplication)this.Application).NodeStore;
            }
        }

        /// <summary>
        /// Always null, because this screen keeps no bitmap cache.
        /// </summary>
        public IDictionary<string, Bitmap> BitmapCache 
        { 
            get
            {
                return null;
            }
        }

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

        public string activityRefTrackingID { get; set; }

        protected override void OnCreate(Bundle bundle)
        {
            app = (CoreApplication)this.Application;
            // The transparent theme is applied before base.OnCreate so that it is in effect when
            // the window is set up; the window background is also made transparent further down.
            this.SetTheme(Resource.Style.Theme_Transparent);
            base.OnCreate (bundle);

            app = (CoreApplication)this.Application;
            app.CurrentActivity = this;

            pd = new ProgressDialog(this);
            pd.SetMessage(app.Localisation.GetStringWithKey("PleaseWait"));
            // Only the back key can cancel, not a touch outside. Cancelling runs
            // ProgressDialogCancel, which finishes the activity.
            pd.SetCancelable(true);
            pd.SetCanceledOnTouchOutside(false);
            pd.SetOnCancelListener(new ProgressDialogCancel(this, this));
            pd.Show();

            GetMetrics();

            var decor = this.Window;
            decor.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
            SetContentView(Resource.Layout.ProgressDialog);

            if(!activityCreated)
                app.ActivityReferenceTracker.Add(this);

            activityCreated = true;

            // Every ProgressActivity instance uses "pd" as its tracking ID. OnDestroy finds this
            // entry in the tracker by reference, so several tracked activities may carry it.
            activityRefTrackingID = "pd";

            var strNotificationID = this.Intent.GetStringExtra("NotificationID");

            if(!string.IsNullOrEmpty(strNotificationID))
            {
                // The extra must be a decimal integer string, or int.Parse throws FormatException;
                // for example, "42" cancels notification 42.
                var notificationID = int.Parse(strNotificationID);

                var notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);

                //cancel this notification
                notificationManager.Cancel(notificationID);
            }


            // Without a PartUri extra the activity stays open behind the progress dialog until the
            // dialog is cancelled or the activity is finished elsewhere.
            var query = this.Intent.GetStringExtra("PartUri");
            if(!string.IsNullOrEmpty(query))
            {
                if(Utilities.DeviceIsConnected(this) == Utilities.DeviceConnectionStatus.Connected)
                {
                    Dictionary<string, string> newInitiator = new Dictionary<string, string>();
                    newInitiator.Add("InitType", "Query");
                    newInitiator.Add("Query", query);

                    // The callback receives the resolved node ID. The browser launch is posted to
                    // the UI thread, and this activity finishes right after posting so the spinner
                    // screen is not left behind.
                    NavigationProcessor.GetNodeIDForNavAction(newInitiator, this, (strNodeID) =>
                    {
                        this.RunOnUiThread(() =>
                        {
                            var strActivity = new Intent();
                            strActivity.SetClass(this, typeof(ABS_Browser_Activity));
                            strActivity.PutExtra("NodeID", strNodeID);
                            strActivity.AddFlags(ActivityFlags.NewTask);
                            StartActivity(strActivity);
                        });
                        this.Finish();
                    });
                }
                else
                {
                    ShowToast(app.Localisation.GetStringWithKey("NetworkNotConnected"));
                    this.Finish();
                }
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        /// <summary>
        /// Does nothing once the activity is finishing. OK dismisses the dialog and, when finish is
        /// true, also closes this activity.
        /// </summary>
        public void ShowDialog(string title, string msg, bool finish = false)
        {
            if(!this.IsFinishing)
            {
                RunOnUiThread(() => 
                    {
                        // Setup alert dialog
                        var builder = new Android.Support.V7.App.AlertDialog.Builder(this);
                        builder.SetTitle(title);
                        builder.SetMessage(msg);
                        builder.SetNeutralButton(
                            app.Localisation.GetStringWithKey("OK"), 
                            new EventHandler<DialogClickEventArgs>( 
                                (object sender, DialogClickEventArgs e) => 
                                { 
                                    var dialog = (Android.Support.V7.App.AlertDialog)sender;
                                    dialog.Dismiss();
                                    if(finish)
                                    {
                                        this.Finish();
                                    }
                                }
                            )
                        );
                        builder.Show();
                    }
                );
            }
        }

        public void ShowToast(string msg)
        {
            this.RunOnUiThread(()=>
                {
                    Toast.MakeText(this, msg, ToastLength.Long).Show();
                }
            );
        }

        /// <summary>
        /// The shorter overloads pass the localised PleaseWait text as Title and delegate. Each
        /// call resets the shared dialog to an indeterminate spinner and shows it again.
        /// </summary>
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
            RunOnUiThread(() => 
            {
                pd.SetMessage(Message);
                pd.Indeterminate = true;
                pd.SetProgressStyle(ProgressDialogStyle.Spinner);
                pd.Show();
            });
        }

        /// <summary>
        /// The cancelable setting stays for the rest of the dialog's life and also covers touching
        /// outside, which OnCreate had turned off.
        /// </summary>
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

        /// <summary>
        /// Hide keeps the dialog instance, so a later ShowProgress can show it again.
        /// </summary>
        public void HideProgress()
        {
            RunOnUiThread(() => 
            {
                pd.Hide();
            });
        }

        public void SessionReset()
        {
        }

        public void ShowSessionReset(bool emptySessionResetDisplayMsg)
        {
            // The message is read before posting, so clearing it below, which can happen before
            // the posted code runs, does not blank the dialog. The dialog has no buttons.
            var msg = app.ClientActions.SessionDisplayMsg;
            RunOnUiThread(() =>
            {
                // Setup alert dialog
                var builder = new Android.Support.V7.App.AlertDialog.Builder(this);
                builder.SetTitle(app.Localisation.GetStringWithKey("Sorry"));
                builder.SetMessage(msg);
                builder.Show();
            });

            if(emptySessionResetDisplayMsg)
                app.ClientActions.SessionDisplayMsg = string.Empty;
        }

        /// <summary>
        /// These ICoreActivity members do nothing on this screen.
        /// </summary>
        public void SessionResetVouchers() {}

        public void SessionExpireVouchers(string voucherIDs){}

        public void ShowBlockingDialog(string msg){}

        public void HideBlockingDialog(){}

        public void ShowBlockWarningDialog(string msg){}

        public void RefreshView(){}

        protected override void OnSaveInstanceState(Bundle savedInstanceState)
        {
            base.OnSaveInstanceState(savedInstanceState);
        }

        protected override void OnDestroy()
        {
            pd.Dismiss();
            base.OnDestroy ();
            try
            {
                // Skipped while the app is exiting or when this is the only tracked activity, so
                // this method never removes the tracker's last entry. Any exception from the
                // lookup is swallowed.
                if(!app.AppIsExitting && app.ActivityReferenceTracker.Count > 1)
                {
                    var thisActivity = app.ActivityReferenceTracker.SingleOrDefault(a => ReferenceEquals(a, this));

                    if(thisActivity != null)
                    {
                        app.ActivityReferenceTracker.Remove(thisActivity);
                    }
                }
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Makes this the current activity again and shows a pending session message once;
        /// ShowSessionReset(true) clears the message, so later resumes do not repeat it.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            app.CurrentActivity = this;

            if(!string.IsNullOrEmpty(app.ClientActions.SessionDisplayMsg))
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

        /// <summary>
        /// Converts the display size to density-independent pixels, taking the size from
        /// DefaultDisplay and the density from the resources. Example: 1080 × 1920 px at density
        /// 3.0 gives 360 dp wide and 640 dp high. The width is also kept in raw pixels.
        /// </summary>
        public void GetMetrics()
        {
            var window = WindowManager;
            var display = window.DefaultDisplay;
            DisplayMetrics m =new DisplayMetrics();
            display.GetMetrics(m);
            activityDensity = this.Resources.DisplayMetrics.Density;
            activityHeightDp = m.HeightPixels / activityDensity;
            activityWidthDp = m.WidthPixels / activityDensity;
            activityWidthPx = m.WidthPixels;
        }

        /// <summary>
        /// Subclasses Java.Lang.Object so it can serve as the Android cancel listener. Cancelling
        /// the progress dialog finishes the activity passed in.
        /// </summary>
        public class ProgressDialogCancel : Java.Lang.Object, IDialogInterfaceOnCancelListener
        {
            private Context _context;
            readonly Activity _activity;

            public ProgressDialogCancel(Context context, Activity activity)
            {
                _context = context;
                _activity = activity;
            }

            public void OnCancel(IDialogInterface dialog)
            {
                _activity.Finish();
            }
        }
    }
}
