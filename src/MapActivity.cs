/*
 * Portrait activity that shows a map fragment for one node, whose ID arrives in the intent's
 * nodeID extra, and titles the toolbar with that node's name. It also implements the ICoreActivity
 * members: OK dialogs, toasts, and a single reusable ProgressDialog that is shown, hidden and
 * finally dismissed across the lifecycle. On each resume it shows any pending session-reset
 * message. It registers itself as app.CurrentActivity on create and resume, and on destroy removes
 * its entry from the application's activity tracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.App;
using Android.Runtime;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using global::Core;

using System.ArrayExtensions;

namespace Core
{
	[Activity(Label = "Core", 
		Icon="@drawable/icon", 
		ScreenOrientation= Android.Content.PM.ScreenOrientation.Portrait)]
	public class MapActivity : Base_ActionBarActivity, ICoreActivity
	{
		// MARK : ICoreActivity
		// these delegates need to exist to stop object cascade failures when resources are being unloaded, but an action exists outside of that activity.
		public NodeStore NodeStore => ((CoreApplication)Application).NodeStore;
		/// <summary>
		/// This activity keeps no bitmap cache.
		/// </summary>
		public IDictionary<String, Bitmap> BitmapCache => null;
		public float activityWidthPx { get; set; }
		public float activityDensity { get; set; }
		public float activityWidthDp { get; set; }
		public float activityHeightDp { get; set; }

		private Boolean _activityCreated = false;
		private Boolean _activityIsPaused = false;

		public String activityRefTrackingID { get; set;}
		public Boolean activityCreated { get { return _activityCreated; } set { _activityCreated = value; } }
		public Boolean activityIsPaused { get { return _activityIsPaused; } set { _activityIsPaused = value; } }

		public CoreApplication app;
		/// <summary>
		/// One dialog per activity, reused by every ShowProgress overload; it is hidden rather than
		/// dismissed until OnDestroy.
		/// </summary>
		private ProgressDialog pd = null;
		public Android.Support.V7.Widget.Toolbar toolbar;

		protected override void OnCreate(Bundle bundle)
		{
			app = (CoreApplication)Application;
			// The theme is chosen before base.OnCreate and SetContentView so the layout is
			// inflated with it.
			this.SelectTheme ();
			base.OnCreate (bundle);
			// The secure flag keeps the window out of screenshots and non-secure displays; the
			// check applies it only from API level 11.
			if ((int)Build.VERSION.SdkInt >= 11)
				Window.AddFlags (WindowManagerFlags.Secure);

			app = (CoreApplication)this.Application;
			app.CurrentActivity = this;
			pd = new ProgressDialog (this);
			this.GetMetrics ();

			SetContentView(Resource.Layout.SAActivityMap);
			toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
			SetSupportActionBar(toolbar);

			// OnDestroy uses this identifier to find this activity's entry in the activity
			// tracker.
			activityRefTrackingID = "activitymap";

			// The intent must carry a nodeID that NodeStore resolves, since the node's Name is
			// read straight away for the title.
			string nodeID = this.Intent.GetStringExtra ("nodeID");
			INode selectedNode = NodeStore.NodeWithID (nodeID);

			this.SupportActionBar.Title = selectedNode.Name;
			this.SupportActionBar.SetHomeButtonEnabled (true);
			this.SupportActionBar.SetDisplayHomeAsUpEnabled (true);

			toolbar.SetTitleTextColor (global::Android.Graphics.Color.White);

			var mapLayout = FindViewById<FrameLayout>(Resource.Id.SAActivity_Map_FrameLayout);
			// The fragment is added under its own tagName so the fragment manager can find it by
			// that tag.
			Browser_GeoTagMap_Fragment mapFragment = Browser_GeoTagMap_Fragment.newInstance(selectedNode, "activitymapfragment", 0, null);
			Android.Support.V4.App.FragmentTransaction transaction = this.SupportFragmentManager.BeginTransaction();
			transaction.Add(mapLayout.Id, mapFragment, mapFragment.tagName);
			transaction.Commit();
		}

		public void SelectTheme() {
			// Light with a light action bar picks AppTheme_Light. Dark picks AppTheme whatever the
			// action bar. Light with any other action bar picks AppTheme_Light_DarkActionBar. Any
			// other theme value leaves the theme unchanged.
			if (app.DefaultTheme == CoreApplication.StyleTheme.Light && app.DefaultActionBarTheme == CoreApplication.StyleTheme.Light) {
				this.SetTheme(Resource.Style.AppTheme_Light);
			}
			else if (app.DefaultTheme == CoreApplication.StyleTheme.Dark) {
				this.SetTheme(Resource.Style.AppTheme);
			}
			else if (app.DefaultTheme == CoreApplication.StyleTheme.Light) {
				this.SetTheme (Resource.Style.AppTheme_Light_DarkActionBar);
			}
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId)
			{
			// The toolbar's up arrow closes this activity rather than navigating to a parent.
			case global::Android.Resource.Id.Home:
				this.Finish();
				break;
			}
			return base.OnOptionsItemSelected(item);
		}

		protected override void OnStop ()
		{
			base.OnStop ();
		}

		/// <summary>
		/// run a dialog with a single neutral (OK) button
		/// </summary>
		/// <param name="title">Title.</param>
		/// <param name="msg">Message.</param>
		public void ShowDialog(String title, String msg, Boolean finish = false) {
			// Skipped while finishing, since the dialog would need a window that is going away.
			// With finish set to true, tapping OK also closes the activity.
			if (!this.IsFinishing) {
				this.RunOnUiThread(() => {
					Android.Support.V7.App.AlertDialog.Builder builder = new Android.Support.V7.App.AlertDialog.Builder(this);
					builder.SetTitle(title);
					builder.SetMessage (msg);
					builder.SetNeutralButton(app.Localisation.GetStringWithKey("OK"), delegate (object sender, DialogClickEventArgs e) {
						((Android.Support.V7.App.AlertDialog)sender).Dismiss();
						if (finish) {
							this.Finish();
						}
					});
					builder.Show();
				});
			}
		}

		public void ShowToast(string msg) {
			this.RunOnUiThread(() => {  
				Toast.MakeText(this, msg, ToastLength.Long).Show();
			});
		}

		/// <summary>
		/// Activity show a progress spinner with a message.
		/// </summary>
		/// <param name="Message">Message.</param>
		public void ShowProgress(String Message) {
			// Passes the localised PleaseWait string as the second argument.
			this.ShowProgress (Message, app.Localisation.GetStringWithKey("PleaseWait"));
		}

		/// <summary>
		/// Activity show a progress spinner with a message.
		/// </summary>
		/// <param name="Message">Message.</param>
		public void ShowProgress(String Message, bool IsCancelable) {
			this.ShowProgress (Message, app.Localisation.GetStringWithKey("PleaseWait"), IsCancelable);
		}

		public void ShowProgress(String Message, String Title) {
			this.RunOnUiThread (() => {
				pd.SetMessage(Message); 
				pd.Indeterminate = true;
				pd.SetProgressStyle(ProgressDialogStyle.Spinner); 
				pd.Show(); 
			});
		}
		public void ShowProgress(String Message, String Title, Boolean IsCancelable) {
			this.RunOnUiThread (() => {
				pd.SetMessage(Message); 
				pd.Indeterminate = true;
				pd.SetProgressStyle(ProgressDialogStyle.Spinner); 
				// Back-key cancellation and touch-outside cancellation both follow IsCancelable.
				pd.SetCancelable(IsCancelable);
				pd.SetCanceledOnTouchOutside(IsCancelable);
				pd.Show(); 
			});
		}

		/// <summary>
		/// Hides current progress spinner.
		/// </summary>
		public void HideProgress ()
		{
			RunOnUiThread (() => {
				// Hide keeps the dialog instance reusable; it is only dismissed in OnDestroy.
				pd.Hide();
			});
		}	

		public void SessionReset() {
		}

		public void ShowSessionReset(Boolean emptySessionResetDisplayMsg) {
			// The message is read before the UI-thread post, so clearing it below does not blank
			// the dialog about to be shown.
			string msg = app.ClientActions.SessionDisplayMsg;
			this.RunOnUiThread(()=>{
				Android.Support.V7.App.AlertDialog.Builder builder = new Android.Support.V7.App.AlertDialog.Builder(this);
				builder.SetTitle(app.Localisation.GetStringWithKey("Sorry"));
				builder.SetMessage (msg);
				builder.Show();
			});
			if (emptySessionResetDisplayMsg)
				app.ClientActions.SessionDisplayMsg = ""; //only clear the message if we pass TRUE.
		}

		public void SessionResetVouchers() {
		}

		public void SessionExpireVouchers(string voucherIDs) {
		}

		/// <summary>
		/// Shows the blocking dialog.
		/// </summary>
		/// <param name="msg">Message.</param>
		public void ShowBlockingDialog(String msg) {
		}

		/// <summary>
		/// Hides the blocking window.
		/// </summary>
		public void HideBlockingDialog() {
		}
		public void ShowBlockWarningDialog(string msg) {
		}

		public void RefreshView() {
		}

		protected override void OnSaveInstanceState (Bundle savedInstanceState)
		{
			base.OnSaveInstanceState (savedInstanceState);
		}

		protected override void OnDestroy ()
		{
			base.OnDestroy ();

			if (pd != null) {
				pd.Dismiss ();
			}

			try
			{
				// Skipped while the app is exiting, and while the tracker holds one entry or none,
				// so the last entry is never removed here. SingleOrDefault throws if several
				// entries share this tracking ID; the catch below absorbs that and leaves the
				// tracker unchanged.
				if (!app.AppIsExitting)
				{
					if (app.ActivityReferenceTracker.Count > 1)
					{
						ICoreActivity ca = app.ActivityReferenceTracker.SingleOrDefault(a => a.activityRefTrackingID == activityRefTrackingID);
						if (ca != null)
						{
							app.ActivityReferenceTracker.Remove(ca);
						}
					}
				}
			}
			catch (Exception)
			{
				// eat up exceptions.
			}
		}

		protected override void OnResume ()
		{
			base.OnResume ();
			app.CurrentActivity = this;
			// Display messages from OnReceive event ClientSessionReset (on every activity, so session reset can not be loose.)
			if (!String.IsNullOrEmpty(app.ClientActions.SessionDisplayMsg)) {
				// Passing true clears the message once shown, so it does not reappear on the next
				// resume.
				this.ShowSessionReset (true);
			}
		}

		protected override void OnPause ()
		{
			base.OnPause ();

			// Hidden on pause so the spinner is not left showing while the activity is in the
			// background.
			if (pd.IsShowing) {
				pd.Hide ();
			}
		}

		public void FinishActivity ()
		{
			this.Finish ();
		}

		public void GetMetrics() {
			// Gets a screens metrics (ie the screen size). Used commonly by activities to dynamically size areas which may not have previously available when the activity was created.
			Display d = WindowManager.DefaultDisplay;
			Android.Util.DisplayMetrics m = new Android.Util.DisplayMetrics();
			d.GetMetrics (m);
			// Can use DisplayMetrics.Density class to convert between DP and PX
			this.activityDensity = this.Resources.DisplayMetrics.Density;
			// Pixels divided by density give dp: a 1080×1920 px display at density 3.0 is 360×640
			// dp.
			this.activityHeightDp = m.HeightPixels / this.activityDensity;
			this.activityWidthDp = m.WidthPixels / this.activityDensity;
			this.activityWidthPx = m.WidthPixels;
		}
	}
}
