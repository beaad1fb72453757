/*
 * Runs a camera barcode scan screen and routes its single result. OnCreate reads the launch
 * intent's extras, builds a ZXing scanner with an inflated overlay whose button toggles the torch,
 * and starts the scan. A completed scan vibrates and goes to HandleScanResult. If the application
 * holds a BarcodeScanSemaphore, the result text is stored on the application and the semaphore is
 * released for the waiting caller. Otherwise the text goes to NavigationProcessor as a
 * barcode-picker or app-link action. The other members meet ICoreActivity and keep the
 * application's CurrentActivity, pause flag and idle timer in step with this screen.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using ZXing.Mobile;
using Android.Media;
using Android.Database;
using Android.Views;
using Android.Content.PM;
using System.Collections.Generic;
using System.IO;
using Android;
using System.Linq;
using Android.Graphics;
using Android.Provider;
using ProcessImage;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Text;
using Android.Net;
using Android.Text;
using Android.Widget;

namespace Core
{
	/// <summary>
	/// Declaring orientation, screen size and keyboard changes as handled means Android does not
	/// recreate the activity on rotation, so the scan started once in OnCreate keeps running.
	/// </summary>
	[Activity (Label = "ZXing.Mobile", ConfigurationChanges=(Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.KeyboardHidden))]
	public class BarcodeScanActivity : Base_Activity, ICoreActivity
	{
		MobileBarcodeScanner scanner;
		string strLaunchActivityNodeID;
		string strContextNodeID;
		string strTargetUri;
		string strFormats;
		public CoreApplication app;

		ProgressDialog pd = null;

		bool _activityIsPaused = false;

		public BarcodeScanActivity ()
		{
		}

		public bool activityIsPaused {
			get {
				return _activityIsPaused;
			}

			set {
				_activityIsPaused = value;
			}
		}

		public NodeStore NodeStore {
			get {
				return (this.Application as CoreApplication).NodeStore;
			}
		}

		public IDictionary<string, Android.Graphics.Bitmap> BitmapCache {
			get {
				return null;
			}
		}

		bool _activityCreated = false;
		public bool activityCreated {
			get {
				return _activityCreated;
			}

			set {
				_activityCreated = value;
			}
		}
			
		public string activityRefTrackingID {
			get;
			set;
		}

		public float activityWidthPx {
			get;
			set;
		}

		public float activityDensity {
			get;
			set;
		}

		public float activityWidthDp {
			get;
			set;
		}

		public float activityHeightDp {
			get;
			set;
		}

		static Action<string> ars;
		static Action<string> art;

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);
			app = this.Application as CoreApplication;

			// Created here so that OnPause and HideProgress can always test IsShowing without a
			// null check.
			pd = new ProgressDialog (this);

			GetMetrics ();

			SetContentView (Resource.Layout.barcode_scan);

			// Any of these extras may be absent and then stay null; HandleScanResult only takes
			// the barcode-picker route when both ContextNodeID and TargetUri are non-empty.
			strLaunchActivityNodeID = Intent.GetStringExtra ("LaunchActivityNodeID");
			strContextNodeID = Intent.GetStringExtra ("ContextNodeID");
			strTargetUri = Intent.GetStringExtra ("TargetUri");
			strFormats = Intent.GetStringExtra ("Formats");

			scanner = new MobileBarcodeScanner (this);

			scanner.UseCustomOverlay = true;

			//Inflate our custom overlay from a resource layout
			var customOverlay = LayoutInflater.FromContext(this).Inflate(Resource.Layout.ZxingOverlay, null);

			//Find the button from our resource layout and wire up the click event
			var flashButton = customOverlay.FindViewById<Button> (Resource.Id.buttonFlash);

			// The button label names the action the next tap performs, so it reads TorchOn while
			// the torch is off.
			flashButton.Text = app.Localisation.GetStringWithKey ("TorchOn");
			flashButton.Click += delegate {
				try{
					// The label is set from IsTorchOn after toggling rather than flipped blindly,
					// so it follows the scanner's real state. Any exception from the camera shows
					// a toast and leaves the label unchanged.
					scanner.ToggleTorch();
					if(!scanner.IsTorchOn){
						flashButton.Text = app.Localisation.GetStringWithKey("TorchOn");
					}else{
						flashButton.Text = app.Localisation.GetStringWithKey("TorchOff");
					}
				}catch{
					RunOnUiThread (() => {
						Toast.MakeText (this, app.Localisation.GetStringWithKey("UnableToActivateCameraTorch"), ToastLength.Short).Show ();
					});

				}
			};

			//Set our custom overlay
			scanner.CustomOverlay = customOverlay;

			TextView labelInstruction = customOverlay.FindViewById<TextView> (Resource.Id.labelInstruction);
			TextView labelScanTitle = customOverlay.FindViewById<TextView> (Resource.Id.labelScanTitle);
			labelInstruction.Text = app.Localisation.GetStringWithKey ("HoldTheCameraAdvice");
			labelScanTitle.Text = app.Localisation.GetStringWithKey ("WaitToScan");

			// A caller-supplied instruction replaces the localised default set just above.
			if(Intent.HasExtra("ScanInstructionMessage")){
				labelInstruction.Text = Intent.GetStringExtra ("ScanInstructionMessage");
			}
			//Start scanning
			scanner.Scan().ContinueWith(t => {
				//Vibrate when capture
				if(t.Status == TaskStatus.RanToCompletion){
					var vibrator = (Vibrator)GetSystemService(Context.VibratorService);
					vibrator.Vibrate(500);
					HandleScanResult (t.Result);
				}
		    });

			// Registering here lets application-level code such as ShowProgress reach this screen;
			// OnResume registers it again after another activity has taken over.
			app.CurrentActivity = this;

			activityCreated = true;
		}

		public void OnNodeStoreBound ()
		{

		}

		/// <summary>
		/// Takes one of two exclusive routes, chosen by whether a caller is waiting on the
		/// application's BarcodeScanSemaphore.
		/// </summary>
		public void HandleScanResult(ZXing.Result result){
			if (app.BarcodeScanSemaphore != null) {
				
				// The sound plays only in normal ringer mode, so silent and vibrate modes stay
				// quiet. Audio failures are caught so that they never stop the result from being
				// delivered.
				if(app.PlayVoucherActivationSound){
					try{
						AudioManager audioManager = (AudioManager)GetSystemService(Context.AudioService);
						//Check if device is in silent mode
						if(audioManager.RingerMode == RingerMode.Normal){
							MediaPlayer mp = MediaPlayer.Create(this, Resource.Raw.voucher_activation);
							if((mp != null) && mp.IsPlaying)
							{
								mp.Stop();
								mp.Reset();
							}
							mp.Start();
						}
					}catch(Exception e){
					}
				}
				
				// LastBarcodeString is written before Release so the waiting caller reads this
				// scan's text as soon as it wakes. The semaphore is then cleared so a later scan
				// without a waiter takes the navigation route. A null result is delivered as an
				// empty string.
				this.Finish ();
				string resultText = result == null ? "" : result.Text;
				app.LastBarcodeString = resultText;
				app.BarcodeScanSemaphore.Release ();
				app.BarcodeScanSemaphore = null;
			} else {

				try{
					if(result != null && !string.IsNullOrEmpty(result.Text)){
						if (Utilities.DeviceIsConnected (this) == Utilities.DeviceConnectionStatus.Connected) {

							this.Finish ();
							// Example: with ContextNodeID "n1" and TargetUri "t", a scan of "123"
							// stores FormValues["n1"] = "123" and navigates as a BarcodePicker.
							// Without both values, "123" is sent as the URL of an AppLink action.
							if(!String.IsNullOrEmpty (strContextNodeID) && !String.IsNullOrEmpty (strTargetUri)){
								Core.Utilities.ConsoleLog (result.Text);
								app.FormValues [strContextNodeID] = result.Text;
								Dictionary<string, string> nd = new Dictionary<string, string>
								{
									{ "InitType", "BarcodePicker" },
									{ "TargetUri", strTargetUri },
									{ "BarCodePickerID", strContextNodeID},
									{ "BarcodeResult", result.Text },
									{ "ProgressCaption", "Processing barcode"}
								};
								NavigationProcessor.GetNodeIDForNavAction (nd, this, strNodeID => {
								});
							}else{
								Dictionary<string, string> nd = new Dictionary<string, string>
								{
									{ "InitType", "AppLink" },
									{ "URL", result.Text },
									{ "ContextNodeID", strContextNodeID },
									{ "ProgressCaption", "Processing barcode"}

								};
								NavigationProcessor.GetNodeIDForNavAction (nd, this, strNodeID => {
								});
							}
						} else {
							this.RunOnUiThread (() => Toast.MakeText (this, app.Localisation.GetStringWithKey("UnableToContactServer"), ToastLength.Short).Show ());
							this.Finish ();
						}
					}else{
						// An empty or null result is treated as a cancelled scan; this branch
						// shows a toast but does not finish the activity.
						this.RunOnUiThread (() => Toast.MakeText (this, app.Localisation.GetStringWithKey("ScanningCancelled"), ToastLength.Short).Show ());
					}
				}catch(Exception e){
					Utilities.ConsoleLog (e);
				}
			}
		}

		protected override void OnPause ()
		{
			base.OnPause ();
			activityIsPaused = true;
			// Hides any progress dialog so it is not left attached while the activity is in the
			// background.
			if (pd.IsShowing) {
				pd.Hide ();
			}
		}

		protected override void OnDestroy ()
		{
			base.OnDestroy ();
			pd.Dismiss ();
		}

		protected override void OnResume ()
		{
			base.OnResume ();
			CoreApplication app = (this.Application as CoreApplication);
			app.CurrentActivity = this;
			activityIsPaused = false;
			// The idle counter is reset only when the application has an idle timeout configured.
			int? intAppIdleTimeout = app.AppIdleTimeout;
			if (intAppIdleTimeout != null) {
				app.ResetAppIdleCount ();
			}
		}
			
		public void ShowDialog(String title, String msg, bool finish = true){
	
			// A finishing activity cannot host a dialog, so the call does nothing in that state.
			if (!this.IsFinishing) {
				RunOnUiThread (() => {

					Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder (this);

					alert.SetTitle (title);

					alert.SetMessage (msg);

					alert.SetNeutralButton (app.Localisation.GetStringWithKey ("OK"), (sender, e) => {
						((Android.App.AlertDialog)sender).Dismiss ();
						// With the default finish = true, pressing OK also closes this screen.
						if (finish == true) {
							this.Finish();
						}
					});

					alert.Show ();
				});
			}

		}

		public void ShowToast(String msg){
			RunOnUiThread (() => {
				Toast.MakeText (this, msg, ToastLength.Long).Show ();
			});
		}

		public void ShowProgress(string Message){
			this.ShowProgress (Message, app.Localisation.GetStringWithKey ("PleaseWait"));
		}

		public void ShowProgress(string Message, 
			bool IsCancelable){
			this.ShowProgress (Message, app.Localisation.GetStringWithKey ("PleaseWait"),  IsCancelable);
		}

		public void ShowProgress(string Message, 
			String Title){
			this.ShowProgress (Message, Title, true);
		}

		public void ShowProgress(string Message, 
			String Title,
			bool IsCancelable){
			
			// The dialog shown belongs to the application's current activity, cast to
			// ABS_Browser_Activity, not to this activity's own pd. Any exception, including a
			// failed cast, is logged and no dialog appears.
			this.RunOnUiThread (() => {
				try{
					CoreApplication app = (this.Application as CoreApplication);
					ABS_Browser_Activity currentActivity = (ABS_Browser_Activity)app.CurrentActivity;
					currentActivity.pd.SetMessage (app.Localisation.GetStringWithKey ("LoadingServices"));
					currentActivity.pd.Indeterminate = true;
					currentActivity.pd.SetCancelable (IsCancelable);
					currentActivity.pd.SetCanceledOnTouchOutside (IsCancelable);
					currentActivity.pd.Show ();
				}catch(Exception e){
					Utilities.ConsoleLog(e);
				}
			});
		}

		public void HideProgress(){
			RunOnUiThread(() => {
				if(pd.IsShowing){
					pd.Hide();
				}
			});
		}

		public void SessionReset(){
		}

		public void ShowSessionReset(bool emptySessionResetDisplayMsg){
		}

		public void SessionResetVouchers(){
		}

		public void SessionExpireVouchers(string voucherIDs){
		}

		public void ShowBlockingDialog(string msg){
		}

		public void HideBlockingDialog(){
		}

		public void ShowBlockWarningDialog(string msg){
		}

		public void FinishActivity(){
			this.Finish ();
		}

		public void RefreshView(){
		}

		public void GetMetrics(){
			Display disp = base.WindowManager.DefaultDisplay;
			Android.Util.DisplayMetrics dm = new DisplayMetrics ();
			disp.GetMetrics (dm);
			this.activityDensity = this.Resources.DisplayMetrics.Density;
			// Converts pixels to density-independent units. Example: 1080 px wide at density 3.0
			// gives 360 dp.
			this.activityHeightDp = dm.HeightPixels / activityDensity;
			this.activityWidthDp = dm.WidthPixels / activityDensity;
			this.activityWidthPx = dm.WidthPixels;
		}

		/// <summary>
		/// Explicit interface implementation that forwards ICoreActivity callers to Android's own
		/// resource string lookup.
		/// </summary>
		string ICoreActivity.GetString (int ResId)
		{
			return this.GetString (ResId);
		}
	}
}
