/*
 * Shared base screens for the app. Base_ActionBarActivity builds a Google API client in OnCreate
 * for fused location and pay-readiness, connects it in OnStart, starts location updates once
 * OnConnected fires, and disconnects in OnStop. Runtime permission requests for location, camera,
 * storage and SMS go out through ActivityCompat, and their outcomes come back through
 * OnRequestPermissionsResult, keyed by the request-code constants. Most state, such as
 * coordinates, form values, capabilities and pending camera actions, lives on the CoreApplication
 * instance, so OnCreate must run before any other member. Base_Activity repeats only the resume
 * and pause hooks that drive the background check-in and the transition timer.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.Gms.Common;
using Android.Gms.Common.Apis;
using Android.Gms.Location;
using Android.Gms.Wallet;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V7.App;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;

using AlertDialog = Android.Support.V7.App.AlertDialog;
#endregion

namespace Core
{
	/// <summary>
	/// Base screen for AppCompat activities; it implements the location, connection and result
	/// callback interfaces so the activity itself receives location fixes, client connection events
	/// and the pay-readiness result.
	/// </summary>
	[Activity(Label = "Base_Activity")]
	public class Base_ActionBarActivity : AppCompatActivity, ICoreActivity, Android.Gms.Location.ILocationListener, GoogleApiClient.IConnectionCallbacks, GoogleApiClient.IOnConnectionFailedListener, IResultCallback
	{
		/// <summary>
		/// Assigned in OnCreate from the Application object; nearly every member dereferences it,
		/// so they depend on OnCreate having run.
		/// </summary>
		CoreApplication app;
		public INode nodeRoot;
		public IEnumerable<INode> listChildren;
		private LocationRequest mLocationRequest;
		public GoogleApiClient mGoogleApiClient;
		/// <summary>
		/// Defaults in milliseconds for the location request (30000 ms is 30 s, 5000 ms is 5 s);
		/// OnCreate replaces each one with the application's value when that value is nonzero.
		/// </summary>
		int INTERVAL = 30000;
		int FASTEST_INTERVAL = 5000;
		int PRIORITY = LocationRequest.PriorityBalancedPowerAccuracy;
		/// <summary>
		/// Request codes passed to ActivityCompat.RequestPermissions and matched in the
		/// OnRequestPermissionsResult switch; RequestSmsId has no case there, so an SMS result is
		/// ignored.
		/// </summary>
		public const int RequestLocationId = 0;
		public const int RequestCameraId = 1;
		public const int RequestStorageId = 2;
		public const int RequestSmsId = 3;
		/// <summary>
		/// Permission groups requested together; the result handler inspects only the first entry
		/// of each grant array.
		/// </summary>
		public readonly string[] PERMISSIONS_SMS = new string[]{
			Android.Manifest.Permission.ReadSms,
			Android.Manifest.Permission.ReceiveSms
		};
		public readonly string[] PERMISSIONS_LOCATION = new string[]{
			Android.Manifest.Permission.AccessCoarseLocation,
			Android.Manifest.Permission.AccessFineLocation
		};
		public readonly string[] PERMISSIONS_STORAGE = new string[]{
			Android.Manifest.Permission.ReadExternalStorage,
			Android.Manifest.Permission.WriteExternalStorage
		};
		public List<TabNodeGroup> listTabNodeGroups;
		public ProgressDialog pd;

		public bool activityIsRoot = false;
		bool _activityIsPaused = false;
		public bool activityIsVoucher = false;
		public bool activityUpdatingDisabled = false;
		public bool activityHasIteratedNodesToRefresh = false;
		public bool activityHasTabContainer = false;
		bool _activityCreated = false;
		/// <summary>
		/// Filled in by the card-picker caller before a card scan starts; OnActivityResult reads
		/// both and then resets them to empty.
		/// </summary>
		public string PaymentCardPickerID = string.Empty;
		public string PaymentCardPickerTargetUri = string.Empty;
		public Dictionary<string, ListFragment_v2> dictActivityTabListFragments = new Dictionary<string, ListFragment_v2>();
		static Action<string> ash;


		public bool activityIsPaused
		{
			get
			{
				return _activityIsPaused;
			}
			set
			{
				_activityIsPaused = value;
			}
		}

		public NodeStore NodeStore
		{
			get
			{
				return app.NodeStore;
			}
		}

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			// Must run before anything else here, because every later step and most other members
			// read this field.
			app = (CoreApplication)this.Application;

			// Zero is treated as "not configured", so the field defaults above stay in force for
			// that setting.
			if (app.LocationInterval != 0)
			{
				INTERVAL = app.LocationInterval;
			}

			if (app.LocationFastestInterval != 0)
			{
				FASTEST_INTERVAL = app.LocationFastestInterval;
			}

			if (app.LocationPriority != 0)
			{
				PRIORITY = app.LocationPriority;
			}

			// Built once per activity instance and reused by every RequestLocationUpdates call in
			// this class.
			mLocationRequest = new LocationRequest();
			mLocationRequest.SetInterval(INTERVAL);
			mLocationRequest.SetFastestInterval(FASTEST_INTERVAL);
			mLocationRequest.SetPriority(PRIORITY);

			// Registers this activity for both connection callbacks; the wallet API is set to the
			// production environment with the light holo theme.
			mGoogleApiClient = new GoogleApiClient.Builder(this)
				.AddApi(LocationServices.API)
				.AddApi(WalletClass.API, new WalletClass.WalletOptions.Builder()
					.SetEnvironment(WalletConstants.EnvironmentProduction)
					.SetTheme(WalletConstants.ThemeHoloLight)
					.Build())
				.AddConnectionCallbacks(this)
				.AddOnConnectionFailedListener(this)
				.Build();

			// Analytics starts only when a key is configured; the user is identified by the saved
			// UserID and Email settings, or as a guest when no UserID is stored. Any exception is
			// swallowed so that analytics cannot stop the activity from being created.
			if (!String.IsNullOrEmpty(app.XamarinInsightsAPIKey))
			{
				try
				{
					Xamarin.Insights.Initialize(app.XamarinInsightsAPIKey, this.ApplicationContext, false);
					if (!String.IsNullOrEmpty(Settings.GetSetting(Android.App.Application.Context, "UserID")))
					{
						Xamarin.Insights.Identify("User", new Dictionary<String, String> { { "description", Settings.GetSetting(Android.App.Application.Context, "UserID") }, { "email", Settings.GetSetting(Android.App.Application.Context, "Email") } });
					}
					else
					{
						Xamarin.Insights.Identify("User", new Dictionary<String, String> { { "name", "Guest User" } });
					}
				}
				catch
				{
				}
			}

			// The readiness check runs only while the capability string lacks "androidpay"; once
			// OnResult appends it, activities created later skip the query.
			if (app != null && !app.SupportedCapabilities.Contains("androidpay"))
			{
				WalletClass.Payments.IsReadyToPay(mGoogleApiClient).SetResultCallback(this);
			}
		}

		/// <summary>
		/// Receives the IsReadyToPay result. SupportedCapabilities is a comma-separated string, so
		/// on success "a,b" becomes "a,b,androidpay"; a failed or false result leaves it unchanged.
		/// </summary>
		public void OnResult(Java.Lang.Object raw)
		{
			Android.Gms.Common.Apis.BooleanResult result = raw.JavaCast<Android.Gms.Common.Apis.BooleanResult>();
			if (result.Status.IsSuccess && result.Value)
			{
				app.SupportedCapabilities += ",androidpay";
			}
		}

		/// <summary>
		/// Connection completes asynchronously; location work waits for OnConnected rather than
		/// starting here.
		/// </summary>
		protected override void OnStart()
		{
			base.OnStart();
			mGoogleApiClient.Connect();
		}

		protected override void OnStop()
		{
			base.OnStop();
			mGoogleApiClient.Disconnect();
		}

		/// <summary>
		/// If the app was in the background, a background check-in is started.
		/// StopActivityTransitionTimer pairs with the StartActivityTransitionTimer call in OnPause,
		/// bracketing the gap between one screen pausing and the next resuming.
		/// </summary>
		protected override void OnResume()
		{
			base.OnResume();
			try
			{
				var appc = (CoreApplication)this.Application;
				if (appc.WasInBackground)
				{
					Communications.CheckInAsync(this, launchCheck: false, backgroundCheck: true);
				}
				appc.StopActivityTransitionTimer();
			}
			catch
			{
			}

			// A deferred internal action runs only once some activity reaches the foreground.
			if (!String.IsNullOrEmpty(app.PendingInternalAction))
			{
				app.ProcessPendingInternalAction();
			}
		}

		protected override void OnPause()
		{
			base.OnPause();
			try
			{
				var appc = (CoreApplication)this.Application;
				appc.StartActivityTransitionTimer();
			}
			catch
			{
			}
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
		}

		/// <summary>
		/// On API 23 and above, updates are requested only by root activities other than
		/// SplashActivity, so other screens do nothing here. If fine location is not yet granted,
		/// the permission is requested and the method returns; updates then start in the
		/// RequestLocationId result case. Below API 23, permissions are granted at install time, so
		/// updates are requested directly.
		/// </summary>
		protected void StartLocationUpdates()
		{
			if ((int)Android.OS.Build.VERSION.SdkInt >= 23)
			{
				if ((this.GetType() != typeof(SplashActivity)) && activityIsRoot)
				{
					if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessFineLocation) != Android.Content.PM.Permission.Granted)
					{
						RequestGelocationPermission();
						return;
					}
					else
					{
						LocationServices.FusedLocationApi.RequestLocationUpdates(mGoogleApiClient, mLocationRequest, this);
					}
				}
			}
			else
			{
				LocationServices.FusedLocationApi.RequestLocationUpdates(mGoogleApiClient, mLocationRequest, this);
			}
		}

		/// <summary>
		/// Removes this activity as the listener registered by StartLocationUpdates.
		/// </summary>
		protected void StopLocationUpdates()
		{
			LocationServices.FusedLocationApi.RemoveLocationUpdates(mGoogleApiClient, this);
		}

		/// <summary>
		/// The method is async void so that it can await the pending location-update request; that
		/// await is wrapped in try, so its failures are swallowed.
		/// </summary>
		public override async void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
		{
			switch (requestCode)
			{
				case RequestLocationId:
					{
						// An empty grant array means the request was interrupted, and that case is
						// treated as a denial.
						if (grantResults.Length > 0
							&& grantResults[0] == Android.Content.PM.Permission.Granted)
						{
							try
							{
								await LocationServices.FusedLocationApi.RequestLocationUpdates(mGoogleApiClient, mLocationRequest, this);
							}
							catch
							{

							}
						}
						else
						{
							// The denial toast appears only when the app has location services
							// enabled.
							if (app != null && app.EnableLocationServices)
								Toast.MakeText(this, app.Localisation.GetStringWithKey("LocationPermissionDenied"), ToastLength.Long).Show();
						}
					}
					break;

				case RequestCameraId:
					{
						// Received permission result for camera permission.
						// Check if the only required permission has been granted
						if (grantResults.Length > 0
							&& grantResults[0] == Permission.Granted)
						{
							// Both pending camera actions run if both are set: the cached barcode
							// picker opens the scanner, and the stored image-picker callback is
							// invoked.
							if (app.nodeBarcodePickerToOpen != null)
							{
								OpenBarcodeScanningActivity(app.CurrentActivity, app.nodeBarcodePickerToOpen);
							}
							if (app.OpenImagePickerAction != null)
							{
								app.OpenImagePickerAction();
							}
						}
						else
						{
							Toast.MakeText(this, app.Localisation.GetStringWithKey("CameraPermissionDenied"), ToastLength.Long).Show();
						}
					}
					break;

				case RequestStorageId:
					{
						// A storage denial starts a shutdown sequence. The advice flag is
						// recorded, the node store is cached, a dialog that cannot be dismissed is
						// shown, and a timer ends the process.
						if (grantResults.Length > 0)
						{
							if (grantResults[0] == Android.Content.PM.Permission.Granted)
							{
								return;
							}

							string permission = permissions[0];
							// After a denial, a false rationale result means the system will no
							// longer show the request dialog. The flag set from it makes
							// RequestStoragePermission add the previous-choice advice next time.
							var rationale = ActivityCompat.ShouldShowRequestPermissionRationale(this, permission);

							if (rationale == false)
							{
								app.AddStorageDeniedSettingsAdvice = true;
							}
							else
							{
								app.AddStorageDeniedSettingsAdvice = false;
							}
							// The node cache is saved before the process is killed so the data is
							// not lost.
							app.NodeStore.SaveToCache();

							// The dialog is skipped while the activity is finishing, but the
							// shutdown timer below is still started.
							if (!this.IsFinishing)
							{
								var alert = new AlertDialog.Builder(this);
								alert.SetTitle(app.Localisation.GetStringWithKey("Information"));
								string strMsg = app.Localisation.GetStringWithKey("StoragePermissionDenied");
								alert.SetMessage(strMsg);
								alert.SetCancelable(false);

								alert.Show();
							}

							// Set a timer to shut the app after 10 seconds
							var aTimer = new System.Timers.Timer();
							// The interval is 10000 ms, or 10 s. Elapsed runs on a thread-pool
							// thread, not the UI thread.
							aTimer.Interval = 10000;
							aTimer.Start();
							aTimer.Elapsed += new System.Timers.ElapsedEventHandler(aso);
						}
					}
					break;
			}
		}

		/// <summary>
		/// Elapsed handler for the storage-denial timer; it ends the app and its process.
		/// </summary>
		void aso(object tsender, System.Timers.ElapsedEventArgs te)
		{
			app.KillAppAndProcess();
		}

		/// <summary>
		/// Runs once the client connects, and only when location services are enabled. The last
		/// known fix is copied to the app only when both stored coordinates are already nonzero;
		/// StartLocationUpdates then applies the version and permission checks. Exceptions are
		/// swallowed.
		/// </summary>
		public void OnConnected(Bundle bundle)
		{
			if (mGoogleApiClient.IsConnected && app != null && app.EnableLocationServices)
			{
				try
				{
					if (app.LocationLatitude != 0 && app.LocationLongitude != 0)
					{
						var lastLocation = LocationServices.FusedLocationApi.GetLastLocation(mGoogleApiClient);
						if (lastLocation != null)
						{
							app.LocationLatitude = lastLocation.Latitude;
							app.LocationLongitude = lastLocation.Longitude;
						}
					}
					StartLocationUpdates();
				}
				catch
				{
				}
			}
		}

		public void OnConnectionSuspended(int i)
		{
		}

		public void OnConnectionFailed(ConnectionResult connectionResult)
		{
		}

		/// <summary>
		/// Each fix overwrites the shared coordinates on the application object.
		/// </summary>
		public void OnLocationChanged(Location location)
		{
			app.LocationLatitude = location.Latitude;
			app.LocationLongitude = location.Longitude;
		}

		/// <summary>
		/// When a rationale should be shown, an indefinite snackbar waits for the user to tap OK
		/// before the request is issued; otherwise the request is issued at once. The outcome
		/// arrives in the RequestLocationId case.
		/// </summary>
		public void RequestGelocationPermission()
		{
			try
			{
				var layout = Window.DecorView.RootView;
				if (ActivityCompat.ShouldShowRequestPermissionRationale(this, Android.Manifest.Permission.AccessFineLocation))
				{
					Snackbar.Make(layout, app.Localisation.GetStringWithKey("LocationPermissionRationale"), Snackbar.LengthIndefinite).SetAction(app.Localisation.GetStringWithKey("OK"), obj =>
					{
						ActivityCompat.RequestPermissions(this, PERMISSIONS_LOCATION, RequestLocationId);
					}).Show();
				}
				else
				{
					ActivityCompat.RequestPermissions(this, PERMISSIONS_LOCATION, RequestLocationId);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// An explanation dialog is always shown first on the UI thread. It cannot be cancelled, so
		/// its OK button, which issues the request and dismisses the dialog, is the only way on.
		/// </summary>
		public void RequestStoragePermission()
		{
			var layout = Window.DecorView.RootView;

			// We need to show the rationale first, as if the user repeatedly refuses to enable this permission it stops the dialog from being shown
			// https://developer.android.com/reference/android/support/v4/app/ActivityCompat.html#requestPermissions(android.app.Activity,%20java.lang.String[],%20int)
			RunOnUiThread(delegate
			{
				if (!this.IsFinishing)
				{
					var builder = new AlertDialog.Builder(this);
					builder.SetTitle(app.Localisation.GetStringWithKey("Information"));
					// The message is built as base text, a blank line, the optional
					// previous-choice text, then the continue prompt. With the flag false, this
					// gives "AppRequiresStorage\n\nPressOKToContinue" (as localised strings).
					string strMsg = app.Localisation.GetStringWithKey("AppRequiresStorage");
					// if this is not the first on startup, check if it was denied before, and show the message
					if (app.AddStorageDeniedSettingsAdvice)
					{
						strMsg += "\n\n" + app.Localisation.GetStringWithKey("PreviousChoiceStoragePermission");
					}
					else
					{
						strMsg += "\n\n";
					}
					// add a paragraph to say press ok to continue, as the user could get stuck in a loop here otherwise
					strMsg += app.Localisation.GetStringWithKey("PressOKToContinue");
					builder.SetMessage(strMsg);
					builder.SetNeutralButton(app.Localisation.GetStringWithKey("OK"), (sender, e) =>
					{
						ActivityCompat.RequestPermissions(this, PERMISSIONS_STORAGE, RequestStorageId);
						((AlertDialog)sender).Dismiss();
					});
					builder.SetCancelable(false);
					builder.Show();
				}
			});
		}

		/// <summary>
		/// The picker is cached on the app so the camera-grant case can open the scanner later. If
		/// the cast of CurrentActivity to ABS_Browser_Activity throws, the catch swallows it and no
		/// permission request is made.
		/// </summary>
		public void RequestBarcodeScanningCameraPermission(Node.FormControls.BarcodePicker nodeBarcodePicker)
		{
			// Cache the node
			// This is so we know where to go if we return and the user hasn't pressed on another popup.
			try
			{
				app.nodeBarcodePickerToOpen = nodeBarcodePicker;

				var thisActivity = (ABS_Browser_Activity)app.CurrentActivity;

				// Any progress dialog on the current screen is dismissed so it does not cover the
				// rationale snackbar or the system prompt.
				if (thisActivity.pd.IsShowing)
				{
					thisActivity.pd.Dismiss();
				}

				var layout = Window.DecorView.RootView;

				if (ActivityCompat.ShouldShowRequestPermissionRationale(this, Android.Manifest.Permission.Camera))
				{
					Snackbar.Make(layout, app.Localisation.GetStringWithKey("BarcodeScanningCameraPermissionRationale"), Snackbar.LengthIndefinite).SetAction(app.Localisation.GetStringWithKey("OK"), obj =>
					{
						ActivityCompat.RequestPermissions(this, new string[] { Android.Manifest.Permission.Camera }, RequestCameraId);
					}).Show();
				}
				else
				{
					ActivityCompat.RequestPermissions(this, new string[] { Android.Manifest.Permission.Camera }, RequestCameraId);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// The pending picker is cleared first so a later camera grant does not reopen the scanner.
		/// NoHistory keeps the scanner out of the back stack, and the picker's ID, target URI and
		/// formats travel as extras.
		/// </summary>
		public void OpenBarcodeScanningActivity(Android.App.Activity activity, Node.FormControls.BarcodePicker nodeBarcodePicker)
		{
			app.nodeBarcodePickerToOpen = null;
			var intent = new Intent();
			intent.SetClass(activity, typeof(BarcodeScanActivity));
			intent.AddFlags(ActivityFlags.NoHistory);
			intent.PutExtra("ContextNodeID", nodeBarcodePicker.ID);
			intent.PutExtra("TargetUri", nodeBarcodePicker.TargetUri);
			intent.PutExtra("Formats", nodeBarcodePicker.Formats);
			// Scan instructions are added only when the picker has a subtitle.
			if (!String.IsNullOrEmpty(nodeBarcodePicker.Subtitle))
			{
				intent.PutExtra("ScanInstructionMessage", nodeBarcodePicker.Subtitle);
			}
			activity.StartActivity(intent);
		}

		/// <summary>
		/// Uses the same rationale-then-request pattern as location; result code RequestSmsId has
		/// no case in the result handler.
		/// </summary>
		public void RequestSMSPermission()
		{
			try
			{
				var layout = Window.DecorView.RootView;
				if (ActivityCompat.ShouldShowRequestPermissionRationale(this, Android.Manifest.Permission.ReceiveSms))
				{
					Snackbar.Make(layout, app.Localisation.GetStringWithKey("SmsPermissionRationale"), Snackbar.LengthIndefinite).SetAction(app.Localisation.GetStringWithKey("OK"), obj =>
					{
						ActivityCompat.RequestPermissions(this, PERMISSIONS_SMS, RequestSmsId);
					}).Show();
				}
				else
				{
					ActivityCompat.RequestPermissions(this, PERMISSIONS_SMS, RequestSmsId);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// The message is read before the UI-thread dispatch, so clearing it afterwards does not
		/// blank the dialog text, which may be shown later.
		/// </summary>
		public void ShowSessionReset(bool emptySessionDisplayMsg)
		{
			try
			{
				var msg = app.ClientActions.SessionDisplayMsg;
				RunOnUiThread(delegate
				{
					var alert = new AlertDialog.Builder(this);
					alert.SetTitle(app.Localisation.GetStringWithKey("Sorry"));
					alert.SetMessage(msg);
					alert.Show();
				});
				if (emptySessionDisplayMsg)
				{
					app.ClientActions.SessionDisplayMsg = string.Empty;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Toast form of ShowSessionReset, with the same capture-then-clear order for the message.
		/// </summary>
		public void ShowSessionResetToast(bool emptySessionDisplayMsg)
		{
			try
			{
				var msg = app.ClientActions.SessionDisplayMsg;
				RunOnUiThread(delegate
				{
					Toast.MakeText(this, msg, ToastLength.Long).Show();
				});
				if (emptySessionDisplayMsg)
				{
					app.ClientActions.SessionDisplayMsg = string.Empty;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Shows the reset dialog and clears its message, then expires vouchers. The IDs are
		/// pipe-separated and may be wrapped in double quotes, so "\"a|b\"" becomes "a|b" and then
		/// ["a","b"]. IDs with no node are skipped.
		/// </summary>
		public void SessionExpireVouchers(string voucherIDs)
		{
			ShowSessionReset(true);
			if (!String.IsNullOrEmpty(voucherIDs))
			{
				voucherIDs = voucherIDs.TrimStart(new char[] { '\"' }).TrimEnd(new char[] { '\"' });
				string[] arrIDs = voucherIDs.Split('|');
				foreach (string strVoucherID in arrIDs)
				{
					// The direct cast throws if the node exists but is not a Node.Voucher, and
					// nothing here catches it.
					Node.Voucher nodeVoucher = (Node.Voucher)NodeStore.NodeWithID(strVoucherID);
					if (nodeVoucher != null)
					{
						Utilities.ActivateClientTicket(this, nodeVoucher, new Dictionary<string, string>(), true);
					}
				}
			}
			else
			{
				// With no IDs, every ticket in the store is expired. Each one is tagged with the
				// reason "Remote expiry" and saved before activation.
				IEnumerable<INode> listActiveVouchers = NodeStore.Tickets();

				foreach (Node.Voucher nodeVoucher in listActiveVouchers)
				{
					if (nodeVoucher != null)
					{
						var dict = new Dictionary<string, string>();
						dict.Add("Ticket_ExpiryReason", "Remote expiry");
						nodeVoucher.SetTag("Ticket.ExpiryReason", "Remote expiry");
						NodeStore.Update(nodeVoucher);
						Utilities.ActivateClientTicket(this, nodeVoucher, dict, true);
					}
				}
			}
		}

		/// <summary>
		/// Handles a card-scan result. When data is present, a card was scanned, and a picker is
		/// pending, the card fields go into the form values and a navigation request is issued.
		/// Both picker fields are then cleared on every call.
		/// </summary>
		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);

			if (data != null)
			{
				Card.IO.CreditCard scanResult = data.GetParcelableExtra(Card.IO.CardIOActivity.ExtraScanResult).JavaCast<Card.IO.CreditCard>();
				if (scanResult != null && (!String.IsNullOrEmpty(PaymentCardPickerID)) && (!String.IsNullOrEmpty(PaymentCardPickerTargetUri)))
				{
					// Keys combine the picker ID with the field name, so picker "pc1" produces
					// "pc1_CardNo", "pc1_CardExpiryMonth" and so on.
					app.FormValues[PaymentCardPickerID + "_" + "CardNo"] = scanResult.CardNumber;
					app.FormValues[PaymentCardPickerID + "_" + "CardExpiryMonth"] = scanResult.ExpiryMonth.ToString();
					app.FormValues[PaymentCardPickerID + "_" + "CardExpiryYear"] = scanResult.ExpiryYear.ToString();
					app.FormValues[PaymentCardPickerID + "_" + "CardType"] = scanResult.CardType.ToString();

					Dictionary<string, string> dictParams = new Dictionary<string, string>()
					{
						{ "InitType", "PaymentCardPicker" },
						{ "TargetUri", PaymentCardPickerTargetUri},
						{ "PaymentCardPickerID", PaymentCardPickerID },
						{ "ProgressCaption", "Processing payment card" },
					};
					// The navigation callback is empty, so the returned node ID is not used here.
					NavigationProcessor.GetNodeIDForNavAction(dictParams, this, delegate (string strNodeID)
					{
					});
				}
			}
			PaymentCardPickerID = string.Empty;
			PaymentCardPickerTargetUri = string.Empty;
		}

		/// <summary>
		/// On API 17 and above, soft keys are assumed when the real screen size exceeds the usable
		/// size. For example, a real height of 1920 with a usable height of 1794 leaves 126 px,
		/// which returns true. Older versions report soft keys only when the device has neither a
		/// permanent menu key nor a back key.
		/// </summary>
		public bool HasSoftKeys()
		{
			bool hasSoftKeys = true;

			if ((int)Android.OS.Build.VERSION.SdkInt >= 17)
			{
				Display d = WindowManager.DefaultDisplay;

				DisplayMetrics realDisplayMetrics = new DisplayMetrics();
				d.GetRealMetrics(realDisplayMetrics);

				int realHeight = realDisplayMetrics.HeightPixels;
				int realWidth = realDisplayMetrics.WidthPixels;

				DisplayMetrics displayMetrics = new DisplayMetrics();
				d.GetMetrics(displayMetrics);

				int displayHeight = displayMetrics.HeightPixels;
				int displayWidth = displayMetrics.WidthPixels;

				hasSoftKeys = (realWidth - displayWidth) > 0 || (realHeight - displayHeight) > 0;
			}
			else
			{
				bool hasMenuKey = ViewConfiguration.Get(this).HasPermanentMenuKey;
				bool hasBackKey = KeyCharacterMap.DeviceHasKey(Keycode.Back);

				hasSoftKeys = !hasMenuKey && !hasBackKey;
			}
			return hasSoftKeys;
		}

		/// <summary>
		/// The first node supplies the dialog title and message; the remaining nodes are ordered by
		/// SortOrder. Text boxes write into FormValues under their ID as the user types. Links fill
		/// the positive, neutral and negative buttons in that order, and any link after the third
		/// gets no button.
		/// </summary>
		public void ShowSimpleRequest(IEnumerable<INode> listNodes)
		{
			// These flags are captured by the UI-thread delegate and record which button slots are
			// already taken.
			bool usedPostiveButton = false;
			bool usedNeutralButton = false;
			bool usedNegativeButton = false;

			RunOnUiThread(delegate
			{
				var alert = new AlertDialog.Builder(this);
				alert.SetTitle(listNodes.FirstOrDefault().Name);
				alert.SetMessage(listNodes.FirstOrDefault().Subtitle);

				foreach (var child in listNodes.Skip(1).OrderBy(n => n.SortOrder))
				{
					if (child.Type == "Node.FormControls.TextBox")
					{
						EditText editText = new EditText(this);
						editText.SetCursorVisible(false);
						editText.Hint = child.Name;
						if (app.FormValues.ContainsKey(child.ID))
						{
							editText.Text = app.FormValues[child.ID];
						}

						editText.Click += delegate
						{
							editText.SetCursorVisible(true);
						};
						editText.AfterTextChanged += delegate
						{
							app.FormValues[child.ID] = editText.Text;
						};

						// 20 dp is converted to pixels for the side padding; at a density of 3
						// this is 60 px.
						int px = (int)(20 * this.Resources.DisplayMetrics.Density);
						alert.SetView(editText, px, 0, px, 0);
					}
					else if (child.Type == "Node.Link")
					{
						Node.Link link = (Node.Link)child;
						Dictionary<string, string> dictParams = new Dictionary<string, string>()
						{
							{ "InitType", "Query" },
							{ "Query", link.Uri},
						};
						if (!usedPostiveButton)
						{
							alert.SetPositiveButton(child.Name, (object btn, DialogClickEventArgs e) =>
							{
								if (link.Uri == String.Empty || link.Uri == "internal://null")
								{
									((AlertDialog)btn).Dismiss();
								}
								else
								{
									// The link's query is resolved to a node ID, and a browser
									// screen opens only when the returned ID is non-empty.
									NavigationProcessor.GetNodeIDForNavAction(dictParams, this, delegate (string strNodeID)
									{
										if (!String.IsNullOrEmpty(strNodeID))
										{
											OpenBrowserActivity(strNodeID);
										}
									});
								}
							});
							usedPostiveButton = true;
						}
						else if ((usedPostiveButton) && (!usedNeutralButton))
						{
							alert.SetNeutralButton(child.Name, (object btn, DialogClickEventArgs e) =>
							{
								if (link.Uri == "internal://null")
								{
									((AlertDialog)btn).Dismiss();
								}
								else
								{
									NavigationProcessor.GetNodeIDForNavAction(dictParams, this, delegate (string strNodeID)
									{
										if (!String.IsNullOrEmpty(strNodeID))
										{
											OpenBrowserActivity(strNodeID);
										}
									});
								}
							});
							usedNeutralButton = true;
						}
						else if ((usedPostiveButton) && (usedNeutralButton) && (!usedNegativeButton))
						{
							alert.SetNegativeButton(child.Name, (object btn, DialogClickEventArgs e) =>
							{
								if (link.Uri == "internal://null")
								{
									((AlertDialog)btn).Dismiss();
								}
								else
								{
									NavigationProcessor.GetNodeIDForNavAction(dictParams, this, delegate (string strNodeID)
									{
										if (!String.IsNullOrEmpty(strNodeID))
										{
											OpenBrowserActivity(strNodeID);
										}
									});
								}
							});
							usedNegativeButton = true;
						}
					}
				}

				alert.Show();
			});
		}

		/// <summary>
		/// Opens ABS_Browser_Activity for the given node, passed as the "NodeID" extra.
		/// </summary>
		public void OpenBrowserActivity(string nodeID)
		{
			var intent = new Intent();
			intent.SetClass(this, typeof(ABS_Browser_Activity));
			intent.PutExtra("NodeID", nodeID);
			this.StartActivity(intent);
		}

		public bool activityCreated
		{
			get
			{
				return _activityCreated;
			}
			set
			{
				_activityCreated = value;
			}
		}
		public string activityRefTrackingID { get; set; }
		public float activityDensity { get; set; }
		public float activityWidthDp { get; set; }
		public float activityHeightDp { get; set; }
		public float activityWidthPx { get; set; }
		public float activityHeightPx { get; set; }

		/// <summary>
		/// These ICoreActivity members have empty bodies in this class, so calling them has no
		/// effect.
		/// </summary>
		public void ShowBlockingDialog(string msg)
		{
		}

		public void ShowDialog(string title, string msg, bool finish = false)
		{
		}

		public void ShowToast(string title)
		{
		}

		/// <summary>
		/// Explicit interface implementation that forwards to the platform's resource string
		/// lookup.
		/// </summary>
		string ICoreActivity.GetString(int ResId)
		{
			return base.GetString(ResId);
		}

		public void HideProgress()
		{
		}

		public void ShowProgress(string Message)
		{
		}

		public void ShowProgress(string Message, bool IsCancelable)
		{
		}

		public void ShowProgress(string Message, string Title)
		{
		}

		public void ShowProgress(string Message, string Title, bool IsCancelable)
		{
		}

		public void FinishActivity()
		{
		}

		public void SessionReset()
		{
		}

		public void SessionResetVouchers()
		{
		}

		public void ShowBlockWarningDialog(string msg)
		{
		}

		public void HideBlockingDialog()
		{
		}

		public void GetMetrics()
		{
		}

		public void RefreshView()
		{
		}
	}

	/// <summary>
	/// Plain Activity base that carries only the resume check-in and the transition-timer pairing,
	/// with no location or permission handling.
	/// </summary>
	[Activity(Label = "Base_Activity")]
	public class Base_Activity : Activity
	{
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
		}

		/// <summary>
		/// Same check-in and timer stop as Base_ActionBarActivity.OnResume; exceptions are
		/// swallowed.
		/// </summary>
		protected override void OnResume()
		{
			base.OnResume();
			try
			{
				var appc = (CoreApplication)this.Application;
				if (appc.WasInBackground)
				{
					Communications.CheckInAsync(this, launchCheck: false, backgroundCheck: true);
				}
				appc.StopActivityTransitionTimer();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Starts the transition timer that the next screen's OnResume stops.
		/// </summary>
		protected override void OnPause()
		{
			base.OnPause();
			try
			{
				var appc = (CoreApplication)this.Application;
				appc.StartActivityTransitionTimer();
			}
			catch
			{
			}
		}
	}
}
