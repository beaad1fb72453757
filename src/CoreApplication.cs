/*
 * Holds process-wide state and starts the app's background work. The constructor restores
 * persisted collections through Settings. OnCreate then starts the idle timer and the periodic
 * node refresh, builds the Jint engine with its host functions, loads config.xml into
 * Settings-backed properties, computes the capability string and, if enabled, loads beacon and
 * geofence regions. Activities hand server nodes to HandleClientActions and its sibling handlers,
 * which act on ClientAction tags by changing the buckets, form values, wallet, back stack and
 * alarms held here. Static script helpers reach this instance through getAppContext, so OnCreate
 * must set the static context first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.Linq;

using Android.App;
using Android.Runtime;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;
using Android.Support.V4.App;
using Android.Gms.Common;
using Android.Gms.Location;

using Jint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Core.SQLiteAccess;
using AltBeaconOrg.BoundBeacon;
using AltBeaconOrg.BoundBeacon.Powersave;
using AndroidAltBeaconLibrary.Sample;
using Java.Util.Concurrent.Atomic;


namespace Core
{
	/// <summary>
	/// Application subclass for the whole process. It also implements IBeaconConsumer, so
	/// AltBeacon's BeaconManager can bind to it in ConfigureBeacons and then call
	/// OnBeaconServiceConnect.
	/// </summary>
	[Application (Debuggable=false, Label="Transit Tickets")]
	public class CoreApplication : Application, IBeaconConsumer
	{
		public string XamarinInsightsAPIKey = "YOUR_XAMARIN_INSIGHTS_API_KEY";
		public bool AllowScreenCapture = false;
		public bool AppIsExitting = false;
		public bool OpenDrawerOnFirstLaunch = true;
		public bool UseTicketWalletHeaderImage = false;
		/// <summary>
		/// Each ScanBarcode call creates a fresh semaphore, and the scanning thread holds it until
		/// another party releases it. It is null until the first scan.
		/// </summary>
		public Semaphore BarcodeScanSemaphore = null;
		/// <summary>
		/// Cleared at the start of each scan and returned to the script afterwards, so the scan
		/// result must be written here before BarcodeScanSemaphore is released.
		/// </summary>
		public string LastBarcodeString = string.Empty;
		/// <summary>
		/// These three counts come from the ui section of config.xml. int.TryParse writes 0 to its
		/// out field when an element is missing or not numeric, and ReadConfigFileAsync also resets
		/// them to 0 explicitly in that case.
		/// </summary>
		public int VoucherAlternateClockInterval = 0;
		public int OrderablesToAddToBucket = 0;
		public int MaximumBucketItems = 0;
		/// <summary>
		/// Passed as the period argument to NodeStore.Start in OnCreate; OnRefreshNode receives
		/// whatever that store produces.
		/// </summary>
		public const int RefreshTimer = 5000;
		public ClientActions ClientActions;
		public string TicketUnlockWidgetColor;

		/// <summary>
		/// Null means idle shutdown is off. Otherwise it is compared with AppIdleCount, which grows
		/// by one on each AppTimer tick while the current activity is paused.
		/// </summary>
		public int? AppIdleTimeout;
		/// <summary>
		/// Idle-timer period in milliseconds. Each AppTimer tick is therefore one minute, and
		/// AppIdleTimeout effectively counts minutes.
		/// </summary>
		public const int AppIdleCheckInterval = 60000;
		public System.Timers.Timer AppTimer;

		/// <summary>
		/// Set from ApplicationContext at the start of OnCreate. The static bridge methods cast it
		/// back to CoreApplication, so it is null before OnCreate runs.
		/// </summary>
		private static Context context;
		public LocalisationService Localisation;

		/// <summary>
		/// Built on a background thread by SetupJavascriptEngineAsync. Because that method's
		/// exceptions are swallowed, it stays null until the build finishes, or for good if the
		/// build throws before the engine is created.
		/// </summary>
		public Jint.Engine jsEngine = null;
		private JSByteProcessor byteProcessor = null;
		/// <summary>
		/// Backs the script functions getStateValue and setStateValue. It lives only in memory and
		/// is recreated each time the engine is set up, so script state does not survive a restart.
		/// </summary>
		private IDictionary<string, string> dictJSState = null;
		/// <summary>
		/// The node that getTagValue and setTagValue act on. Callers set it before running a
		/// script; while it is null, those functions return an empty string or do nothing.
		/// </summary>
		public INode jsContextNode = null;

		public Node.FormControls.BarcodePicker nodeBarcodePickerToOpen;
		public Action OpenImagePickerAction;
		public SMSReceiver smsReceiver;

		/// <summary>
		/// Process-wide counter whose first getID call returns 1. AtomicInteger gives distinct
		/// values to concurrent callers, which BuildNotification relies on for notification IDs and
		/// PendingIntent request codes.
		/// </summary>
		public class AndroidAtomicIntegerSingleton
		{
			static AtomicInteger c = new AtomicInteger(0);

			public static int getID() {
				return c.IncrementAndGet();
			}
		}

		[Serializable]
		public class TimedAlert
		{
			public string stringId { get; set; }
			public int intId { get; set; }
			public string type { get; set; }
			public string title { get; set; }
			public string text { get; set; }
			public DateTime datetime { get; set; }
		}

		public Dictionary<string, string> FormValues { get; set; }
		/// <summary>
		/// Changed by the Bucket.Clear and Bucket.Populate client actions; a cleared bucket is
		/// removed from the list entirely rather than emptied.
		/// </summary>
		public IList<IBucket> Buckets { get; set; }
		public ImageDownloadQueue ImageDownloadQueue { get; set; }
		public object ModalTriggerControl { get; set; }
		/// <summary>
		/// The foreground activity. Many methods cast it to a specific activity type, so they
		/// assume it is set and of that type.
		/// </summary>
		public Activity CurrentActivity { get; set; }
		public SecureWalletItemRepository SecureWalletItemRepository { get; set; }
		public IList<LogItem> LogItems { get; set; }
		public IList<string> ServiceBookmarks { get; set; }
		public string PreviousNodeVisitedId { get; set; }
		public RootActivityStyles rootActivityStyles;
		/// <summary>
		/// Keyed by node ID. SaveNode stores field name and value pairs here when a node carries
		/// Node.PreserveFieldValues, replacing any earlier list for that ID.
		/// </summary>
		public Dictionary<string,List<KeyValuePair<string,string>>> PreservedNodeFieldValues { get; set; }
		public Dictionary<string, Dictionary<string,string>> ActivatedTickets { get; set; }
		public Dictionary<string, Dictionary<string,string>> TicketOpenDTs { get; set; }
		public Dictionary<string, Dictionary<string,string>> TicketTimeouts { get; set; }
		/// <summary>
		/// Region events kept for later sending. Each idle tick starts
		/// SendCachedRegisterRegionEventsService when this is non-empty and the device is
		/// connected.
		/// </summary>
		public Dictionary<string,string> CachedRegisterRegionEvents { get; set; }
		public Dictionary<string,string> TicketsLastDisplayed { get; set; }
		/// <summary>
		/// Persisted list of the alerts behind scheduled alarms; it is saved again whenever an
		/// alert is added or cancelled.
		/// </summary>
		public List<TimedAlert> listNotificationAlerts { get; set; }
		public List<Node.Voucher> ListActiveVouchers { get; set; }
		public List<Node.Voucher> ListAvailableVouchers { get; set; }
		public List<Node.Voucher> ListExpiredVouchers { get; set; }
		public bool RootActivityTimerSet { get; set; }
		public IList<ToolbarItem> ToolbarItems { get; set; }
		public System.Timers.Timer ActivityTransitionTimer;
		public bool WasInBackground;
		/// <summary>
		/// Two seconds. If StopActivityTransitionTimer is not called within this window after
		/// StartActivityTransitionTimer, WasInBackground is set to true.
		/// </summary>
		private const long MAX_ACTIVITY_TRANSITION_TIME_MS = 2000;
		public enum StyleTheme
		{
			Dark,
			Light
		}

		public StyleTheme DefaultTheme = StyleTheme.Light;
		public StyleTheme DefaultActionBarTheme = StyleTheme.Dark;

		/// <summary>
		/// Runs before OnCreate, so it only restores persisted state through Settings and seeds
		/// defaults; platform services, the JS engine and config.xml are set up later.
		/// FetchVouchers is forced to true on every launch, and ReadConfigFileAsync may turn it off
		/// again.
		/// </summary>
		public CoreApplication(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
			FormValues = new Dictionary<string, string>();
			Buckets = new List<IBucket>();
			ImageDownloadQueue = new ImageDownloadQueue(this);
			ToolbarItems = new List<ToolbarItem>();
			ClientActions = new ClientActions();
			// Each DeSerialize call restores a collection saved by an earlier run. The voucher
			// lists are not persisted and always start empty.
			LogItems = Settings.DeSerializeLogItem(this);
			ServiceBookmarks = Settings.DeSerializeServiceBookmarks(this);
			ActivatedTickets = Settings.DeSerializeActivatedTickets(this);
			TicketOpenDTs = Settings.DeSerializeTicketOpenDTs(this);
			TicketTimeouts = Settings.DeSerializeTicketTimeouts(this);
			listNotificationAlerts = Settings.DeSerializeAlertNotifications(this);
			TicketsLastDisplayed = Settings.DeSerializeTicketsLastDisplayed(this);
			ListActiveVouchers = new List<Node.Voucher>();
			ListAvailableVouchers = new List<Node.Voucher>();
			ListExpiredVouchers = new List<Node.Voucher>();
			CachedRegisterRegionEvents = Settings.DeSerializeCachedRegisteredRegionEvents(this);
			PreservedNodeFieldValues = new Dictionary<string, List<KeyValuePair<string, string>>>();
			VouchersTimeTampered = Settings.DeSerializeVouchersTimeTampered(this);
			RootActivityTimerSet = false;
			ActivityBrowserIDs = new List<string>();
			ActivityBrowserIDsToRemoveFromBackStack = new List<string>();
			ImagePrefetchUriHashSet = new HashSet<string>();
			ControlsToReEnableByClientAction = new List<string>();

			// Must run before anything reads RuntimeDeviceGUID, which it fills from the persisted
			// DeviceGUID.
			RenewDeviceID();

			// Restores the saved auth header for this run; an empty or missing setting leaves
			// RuntimeAuthHeader empty.
			if (!string.IsNullOrEmpty(Settings.GetSetting(Android.App.Application.Context, "AuthHeader"))) {
				RuntimeAuthHeader = Settings.GetSetting(Android.App.Application.Context, "AuthHeader");
			}

			rootActivityStyles = new RootActivityStyles();
			ActivityReferenceTracker = new List<ICoreActivity>();

			// First-launch seeding: these stored strings are written only when absent, so later
			// launches keep their values. The timestamp is UTC in the "u" universal sortable
			// format.
			if (string.IsNullOrEmpty(AppRateDialogCount)) {
				AppRateDialogCount = "0";
			}
			if (string.IsNullOrEmpty(AppFirstLaunchTimestamp)) {
				AppFirstLaunchTimestamp = DateTime.Now.ToUniversalTime().ToString("u");
			}
			if (string.IsNullOrEmpty(OfflineFailedCheckInCount)) {
				OfflineFailedCheckInCount = "0";
			}
			if (string.IsNullOrEmpty(DisableBucketSubmission)) {
				DisableBucketSubmission = string.Empty;
			}
			FetchVouchers = true;
		}

		/// <summary>
		/// The Settings-backed properties below write their value as text on every set and convert
		/// the stored text on every get, with no caching. Text that does not convert makes the
		/// getter return its fallback: false for most, true for FetchVouchers and 2 for
		/// MapPinScaleFactor.
		/// </summary>
		public bool RequireLoginAtLaunch {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "RequireLoginAtLaunch"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "RequireLoginAtLaunch", value.ToString());
			}
		}

		public bool RequireServerLoginAtLaunch {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "RequireServerLoginAtLaunch"));
				}
				catch{
					return false;
				}
			}

			set {
				Settings.SaveSetting(Android.App.Application.Context, "RequireServerLoginAtLaunch", value.ToString());
			}
		}

		public bool ResetSessionOnlyAfterLogout {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "ResetSessionOnlyAfterLogout"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "ResetSessionOnlyAfterLogout", value.ToString());
			}
		}

		public bool SuppressRelativePriceDisplay {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "SuppressRelativePriceDisplay"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "SuppressRelativePriceDisplay", value.ToString());
			}
		}

		public bool ShowVoucherLargeExpiry {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "ShowVoucherLargeExpiry"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "ShowVoucherLargeExpiry", value.ToString());
			}
		}

		public bool ShowVoucherRoundDownExpiry {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "ShowVoucherRoundDownExpiry"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "ShowVoucherRoundDownExpiry", value.ToString());
			}
		}

		public bool VoucherRoundDownToPreviousDay {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "VoucherRoundDownToPreviousDay"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "VoucherRoundDownToPreviousDay", value.ToString());
			}
		}

		public bool VoucherShowActivationTime {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "VoucherShowActivationTime"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "VoucherShowActivationTime", value.ToString());
			}
		}

		public bool VoucherTimeoutCapsExpiry {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "VoucherTimeoutCapsExpiry"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "VoucherTimeoutCapsExpiry", value.ToString());
			}
		}

		public bool ShowVoucherCountdownShort {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "ShowVoucherCountdownShort"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "ShowVoucherCountdownShort", value.ToString());
			}
		}

		public bool VoucherDisableSimilarActivations {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "VoucherDisableSimilarActivations"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "VoucherDisableSimilarActivations", value.ToString());
			}
		}

		public bool ShowVouchersDownloadedNotifications {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "ShowVouchersDownloadedNotifications"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "ShowVouchersDownloadedNotifications", value.ToString());
			}
		}

		public bool PlayVoucherActivationSound {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "PlayVoucherActivationSound"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "PlayVoucherActivationSound", value.ToString());
			}
		}

		public bool InheritRootStyles {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "InheritRootStyles"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "InheritRootStyles", value.ToString());
			}
		}

		public bool ShowDevMenu {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "ShowDevMenu"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "ShowDevMenu", value.ToString());
			}
		}

		public bool FetchVouchers {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "FetchVouchers"));
				}
				catch{
					return true;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "FetchVouchers", value.ToString());
			}
		}

		public int MapPinScaleFactor {
			get {
				try{
					return Convert.ToInt32(Settings.GetSetting(Android.App.Application.Context, "MapPinScaleFactor"));
				}
				catch{
					return 2;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "MapPinScaleFactor", value.ToString());
			}
		}

		public bool HideBucketWhenEmpty {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "HideBucketWhenEmpty"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "HideBucketWhenEmpty", value.ToString());
			}
		}

		/// <summary>
		/// The storage key starts with a lower-case h, unlike the property name. Changing the key
		/// would orphan values that are already saved.
		/// </summary>
		public bool HideBuiltInBucketBar {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "hideBuiltInBucketBar"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "hideBuiltInBucketBar", value.ToString());
			}
		}

		public bool AddToBasketNavigateBack {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "AddToBasketNavigateBack"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "AddToBasketNavigateBack", value.ToString());
			}
		}

		public bool AddToBasketVibrate {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "AddToBasketVibrate"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "AddToBasketVibrate", value.ToString());
			}
		}

		public bool ShowSemiAutomatedTicketUnlock {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "ShowSemiAutomatedTicketUnlock"));
				}
				catch{
					return false;
				}
			}
			set {
				Settings.SaveSetting(Android.App.Application.Context, "ShowSemiAutomatedTicketUnlock", value.ToString());
			}
		}

		public string AddToBucketBtn_BgColor { get; set; }
		public string AddToBucketBtn_TextColor { get; set; }
		public IList<string> VouchersTimeTampered { get; set; }
		public string NumericFlashPassColor { get; set; }
		/// <summary>
		/// HandleClientActions indexes this list from its end when it copies IDs into
		/// ActivityBrowserIDsToRemoveFromBackStack.
		/// </summary>
		public IList<string> ActivityBrowserIDs { get; set; }
		public IList<string> ActivityBrowserIDsToRemoveFromBackStack { get; set; }
		public HashSet<string> ImagePrefetchUriHashSet { get; set; }

		/// <summary>
		/// New_HandleClientActions finishes and removes entries from the end of this list. On older
		/// Android versions KillAppAndProcess finishes all of them.
		/// </summary>
		public IList<ICoreActivity> ActivityReferenceTracker { get; set; }
		public IList<ICoreActivity> ServerLaunchLoginActivityTracker { get; set; }
		public bool ServerLaunchLogin = false;
		/// <summary>
		/// Holds the last value handed out by GenerateViewId. It starts at 1, so the first
		/// generated ID is 2.
		/// </summary>
		public int NextGeneratedViewId = 1;
		public bool ResetTicketsOnResume = false;

		public double LocationLatitude = 0;
		public double LocationLongitude = 0;
		/// <summary>
		/// Filled from the geolocation section of config.xml only when the element is non-empty. A
		/// non-numeric value sets 0, because int.TryParse writes its out field on failure.
		/// </summary>
		public int LocationInterval = 0;
		public int LocationFastestInterval = 0;
		public int LocationPriority = 0;
		public bool EnableLocationServices = true;
		/// <summary>
		/// Comma-joined capability list built by SetUpCapabilitiesAsync; it stays empty until that
		/// background step finishes.
		/// </summary>
		public string SupportedCapabilities = string.Empty;
		public bool LanguageSupport = false;

		public string PostLoginInternalAction = string.Empty;
		public string PendingInternalAction = string.Empty;
		public string ShowDialogInfoOnActivityResume = null;
		public NodeStore NodeStore { get; set; }
		public string geoTagIDToSelectOnMap = string.Empty;
		public bool EnforceStoragePermission = true;

		public bool SendAAIDOnStartup = false;
		public string AppsFlyerKey = string.Empty;
		public bool aAIDSent = false;
		public string FormControlWithFocusID = string.Empty;
		/// <summary>
		/// Tuple order is (ID, Filter, TargetUri, ProgressCaption), as built by the
		/// ClientAction.SMSTrigger.Add handler. Removal matches on the first item.
		/// </summary>
		public List<Tuple<string, string, string, string>> listSMSTriggers = new List<Tuple<string, string, string, string>>();
		public bool closingContactPicker = false;
		public bool HideTicketWalletHomeBtn = false;
		public string NavigateBackToID = string.Empty;

		/// <summary>
		/// Persisted device identifier written by RenewDeviceID. Unlike RuntimeDeviceGUID, it
		/// survives restarts.
		/// </summary>
		public string DeviceGUID {
			get{ 
				return Settings.GetSetting(Android.App.Application.Context, "DeviceGUID");
			}
			set{ 
				Settings.SaveSetting(Android.App.Application.Context, "DeviceGUID", value.ToString());
			}
		}

		public string ShowAppReviewDialog {
			get{ 
				return Settings.GetSetting(Android.App.Application.Context, "ShowAppReviewDialog");
			}
			set{ 
				Settings.SaveSetting(Android.App.Application.Context, "ShowAppReviewDialog", value.ToString());
			}
		}

		public string AppRateDialogCount {
			get{ 
				return Settings.GetSetting(Android.App.Application.Context, "AppRateDialogCount");
			}
			set{ 
				Settings.SaveSetting(Android.App.Application.Context, "AppRateDialogCount", value.ToString());
			}
		}

		public string AppFirstLaunchTimestamp {
			get{ 
				return Settings.GetSetting(Android.App.Application.Context, "AppFirstLaunchTimestamp");
			}
			set{ 
				Settings.SaveSetting(Android.App.Application.Context, "AppFirstLaunchTimestamp", value.ToString());
			}
		}

		public string BrandRoot {
			get{ 
				return Settings.GetSetting(Android.App.Application.Context, "BrandRoot");
			}
			set{ 
				Settings.SaveSetting(Android.App.Application.Context, "BrandRoot", value.ToString());
			}
		}

		public string BrandContent {
			get{ 
				return Settings.GetSetting(Android.App.Application.Context, "BrandContent");
			}
			set{ 
				Settings.SaveSetting(Android.App.Application.Context, "BrandContent", value.ToString());
			}
		}

		public string ShowNavigationDrawerOpen {
			get{ 
				return Settings.GetSetting(Android.App.Application.Context, "ShowNavigationDrawerOpen");
			}
			set{ 
				Settings.SaveSetting(Android.App.Application.Context, "ShowNavigationDrawerOpen", value.ToString());
			}
		}

		/// <summary>
		/// Kept as a string under the key OLFCIC and seeded to "0" by the constructor; callers
		/// convert it themselves.
		/// </summary>
		public string OfflineFailedCheckInCount {
			get{ 
				return Settings.GetSetting(Android.App.Application.Context, "OLFCIC");
			}
			set{ 
				Settings.SaveSetting(Android.App.Application.Context, "OLFCIC", value.ToString());
			}
		}

		public string CheckInLastSuccessfulTimestamp {
			get{ 
				return Settings.GetSetting(Android.App.Application.Context, "CILST");
			}
			set{ 
				Settings.SaveSetting(Android.App.Application.Context, "CILST", value.ToString());
			}
		}

		public string SettingsCurrentLanguage {
			get{ 
				return Settings.GetSetting(Android.App.Application.Context, "SettingsCurrentLanguage");
			}
			set{ 
				Settings.SaveSetting(Android.App.Application.Context, "SettingsCurrentLanguage", value.ToString());
			}
		}

		public string SettingsCurrentLocale {
			get{ 
				return Settings.GetSetting(Android.App.Application.Context, "SettingsCurrentLocale");
			}
			set{ 
				Settings.SaveSetting(Android.App.Application.Context, "SettingsCurrentLocale", value.ToString());
			}
		}

		public string SettingsLastDeviceLanguageAndLocale {
			get{ 
				return Settings.GetSetting(Android.App.Application.Context, "SettingsLastDeviceLanguageAndLocale");
			}
			set{ 
				Settings.SaveSetting(Android.App.Application.Context, "SettingsLastDeviceLanguageAndLocale", value.ToString());
			}
		}
			
		/// <summary>
		/// Activity background drawables cached by key. Dispose releases every non-null entry and
		/// empties the map, so entries must not be used once the application is disposed.
		/// </summary>
		private IDictionary<string, BitmapDrawable> _dictActivityBackgroundBitmapCache = new Dictionary<string, BitmapDrawable>();
		public IDictionary<string, BitmapDrawable> ActivityBackgroundBitmapCache { 
			get{ 
				return _dictActivityBackgroundBitmapCache;
			} 
		}

		public IList<string> ControlsToReEnableByClientAction { get; set; }

		/// <summary>
		/// RenewDeviceID copies DeviceGUID into this field only when it is still empty, so a value
		/// assigned earlier is kept for the run in place of the stored one.
		/// </summary>
		public string RuntimeDeviceGUID = string.Empty;

		public string RuntimeAuthHeader = string.Empty;

		public bool ReturnToRoot = false;

		/// <summary>
		/// Set by HandleClientConfig from ClientConfig.DisableBucketActions. An empty tag value
		/// never overwrites it.
		/// </summary>
		public string DisableBucketSubmission { 
			get{ 
				return Settings.GetSetting(Android.App.Application.Context, "DisableBucketSubmission");
			}
			set{ 
				Settings.SaveSetting(Android.App.Application.Context, "DisableBucketSubmission", value.ToString());
			}
		}

		/// <summary>
		/// OnCreate reads this after ReadConfigFile has stored the geolocation setting. Every idle
		/// tick checks it again before sending cached region events.
		/// </summary>
		public bool EnableBeaconsAndRegions {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "EnableBeaconsAndRegions"));
				}
				catch{
					return false;
				}
			}

			set {
				Settings.SaveSetting(Android.App.Application.Context, "EnableBeaconsAndRegions", value.ToString());
			}
		}

		public string Capabilities { 
			get{ 
				return Settings.GetSetting(Android.App.Application.Context, "Capabilities");
			}
			set{ 
				Settings.SaveSetting(Android.App.Application.Context, "Capabilities", value.ToString());
			}
		}

		public bool AddStorageDeniedSettingsAdvice {
			get {
				try{
					return Convert.ToBoolean(Settings.GetSetting(Android.App.Application.Context, "AddStorageDeniedSettingsAdvice"));
				}
				catch{
					return false;
				}
			}

			set {
				Settings.SaveSetting(Android.App.Application.Context, "AddStorageDeniedSettingsAdvice", value.ToString());
			}
		}

		/// <summary>
		/// Returns the context captured in OnCreate; every static bridge method casts this to
		/// CoreApplication.
		/// </summary>
		public static Context getAppContext() {
			return context;
		}

		#region Override Methods
		/// <summary>
		/// Declared async void, so control returns to Android at the first await. The JS engine,
		/// config values, capabilities and region setup finish afterwards. The order of the awaits
		/// still matters: ReadConfigFile must finish before the drawer flag and
		/// EnableBeaconsAndRegions are read further down.
		/// </summary>
		public async override void OnCreate ()
		{
			base.OnCreate();

			// Set before anything else so that getAppContext and the static bridge calls have an
			// instance to use.
			CoreApplication.context = ApplicationContext;

			SecureWalletItemRepository = new SecureWalletItemRepository(this);
			NodeStore = new NodeStore();
			Localisation = new LocalisationService();

			// Runs for the life of the process. Elapsed is raised on a thread-pool thread, not the
			// UI thread, every AppIdleCheckInterval milliseconds.
			AppTimer = new System.Timers.Timer(AppIdleCheckInterval);
			AppTimer.Start();
			AppTimer.Elapsed += new System.Timers.ElapsedEventHandler(AppTimer_Tick);

			// RootActivityTimerSet is false after construction, so this guard lets NodeStore.Start
			// run only once per process.
			if (!RootActivityTimerSet) {
				NodeStore.Start(this, OnRefreshNode, RefreshTimer);
				RootActivityTimerSet = true;
			}

			// Reset on every launch; only the ClientAction.ShowTicketUnlockRequest tag turns it
			// back on.
			ShowSemiAutomatedTicketUnlock = false;

			await SetupJavascriptEngine();
			// ReadConfigFile returns the sendaaidonstartup flag from config.xml. aAIDSent guards
			// against a second send, and the send runs on its own thread so that OnCreate does not
			// wait for it.
			SendAAIDOnStartup = await ReadConfigFile();
			if (SendAAIDOnStartup && !aAIDSent) {
				Thread t = new Thread(SendAndroidAdvertisingID);
				t.Start();
			}

			await SetUpCapabilities();

			// Runs after ReadConfigFile so that OpenDrawerOnFirstLaunch reflects config.xml. When
			// the option is on, the stored flag is only seeded if it is empty, which keeps any
			// value saved by earlier launches. When it is off, the flag is forced to "false" on
			// every launch.
			if (OpenDrawerOnFirstLaunch == true) {
				if (String.IsNullOrEmpty(ShowNavigationDrawerOpen)) {
					ShowNavigationDrawerOpen = "true";
				}
			} else {
				ShowNavigationDrawerOpen = "false";
			}

			// The region collections are created only when beacons and regions are enabled. With
			// the flag off they stay null, and GenerateC3InRegionsHTTPHeader checks for null
			// before reading them.
			if (EnableBeaconsAndRegions == true) {

				// service account vars
				listMonitorRegions = new List<MonitorRegion>();

				// beacon vars
				listTrackedBeacons = new List<TrackedBeacon>();
				rangeNotifier = new RangeNotifier ();
				beaconsAndroidVersionOk = false;
				bluetoothOn = false;
				bluetoothNotAvailable = false;

				// geofence vars
				dictTrackedGeofences = new Dictionary<string, DateTime>();
				geofencingAvailable = false;

				await RetrieveRegionsToMonitor();
			}
		}

		/// <summary>
		/// Parses config.xml on a background thread and swallows any failure, including a missing
		/// asset. The return value is whatever SendAAIDOnStartup holds afterwards, which is false
		/// unless the features section set it.
		/// </summary>
		public async Task<bool> ReadConfigFile() {
			bool result;
			try {
				await Task.Run(() => ReadConfigFileAsync());
			}
			catch {
			}
			result = SendAAIDOnStartup;
			return result;
		}

		private async Task SetUpCapabilities ()
		{
			await Task.Run(() => SetUpCapabilitiesAsync());
		}

		/// <summary>
		/// Builds a token list from hardware and environment probes. Each probe has its own try, so
		/// one failing check cannot drop the others. vzero always comes first, so the list is never
		/// empty. A device with both cameras, NFC and Bluetooth on, for example, gets vzero, the
		/// two rear-camera tokens, camera-front, camera, nfc, bluetooth-enabled, location-services,
		/// inlinevouchers, bucketpopulation and then the installer JSON entry.
		/// </summary>
		private void SetUpCapabilitiesAsync ()
		{
			List<string> listCapabilties = new List<string>();
			listCapabilties.Add("vzero");

			try {
				if (context.PackageManager.HasSystemFeature("android.hardware.camera")) {
					listCapabilties.Add("camera-rear");
					listCapabilties.Add("card.io");
				}
			} catch {
			}

			try {
				if (context.PackageManager.HasSystemFeature("android.hardware.camera.front")) {
					listCapabilties.Add("camera-front");
				}
				// camera is added only when both the rear and the front camera features are
				// present.
				if (context.PackageManager.HasSystemFeature("android.hardware.camera") && context.PackageManager.HasSystemFeature("android.hardware.camera.front")) {
					listCapabilties.Add("camera");
				}
			} catch {
			}

			try {
				if (context.PackageManager.HasSystemFeature("android.hardware.nfc")) {
					listCapabilties.Add("nfc");
				}
			} catch {
			}

			try {
				// With no adapter, neither Bluetooth token is added. The enabled state is sampled
				// once at startup and never updated.
				Android.Bluetooth.BluetoothAdapter bluetoothAdapter = Android.Bluetooth.BluetoothAdapter.DefaultAdapter;
				if (bluetoothAdapter != null) {
					if (bluetoothAdapter.IsEnabled) {
						listCapabilties.Add("bluetooth-enabled");
					} else {
						listCapabilties.Add("bluetooth-disabled");
					}
				}
			} catch {
			}

			try {
				int playServicesResult = GooglePlayServicesUtil.IsGooglePlayServicesAvailable(this);
				if (playServicesResult == ConnectionResult.Success) {
					listCapabilties.Add("location-services");
				}
			} catch {
			}

			try {
				Root root = new Root();
				if (root.isDeviceRooted(ApplicationContext)) {
					listCapabilties.Add("rooted");
				}
			} catch {
			}

			listCapabilties.Add("inlinevouchers");
			listCapabilties.Add("bucketpopulation");

			try {
				// The installer package name is inserted unescaped into a one-field JSON object,
				// which becomes a single element of the comma-joined list.
				string installerPackageJson = "{\"installerpackagename\": \"" + Utilities.InstallerPackageName(this) + "\"}";
				listCapabilties.Add(installerPackageJson);
			} catch {
			}

			if (listCapabilties.Count > 0) {
				SupportedCapabilities = string.Join(",", listCapabilties.ToArray());
			}
		}

		/// <summary>
		/// Callback for the periodic NodeStore refresh. The work goes to the thread pool and then
		/// to an async task, so the caller returns at once. Sets of one node or fewer are ignored,
		/// and voucher activities or activities with updating disabled are skipped. The root is
		/// replaced only when the first refreshed node has the current root's ID. The children are
		/// then rebuilt from the nodes whose ParentID is that root, ordered by SortOrder and then
		/// Name, and de-duplicated by ID.
		/// </summary>
		public void OnRefreshNode(IEnumerable<INode> results) {
			ThreadPool.QueueUserWorkItem(_=>{
				Task.Run(async () => {
					if (results.Count() > 1)
					{
						// CurrentActivity must be a Base_ActionBarActivity here; any other type
						// makes the cast throw inside the task.
						var currentActivity = (Base_ActionBarActivity)CurrentActivity;
						if (currentActivity.activityIsVoucher) {
							return;
						}
						if (currentActivity.activityUpdatingDisabled) {
							return;
						}
						// If an activity is updating its node and for some reason loads results here, we can break it.
						// We fix this by checking the root is for the same brand.
						if (currentActivity.nodeRoot.ID == results.First().ID)
						{
							// Single requires exactly one node without a ParentID in the refreshed
							// set.
							currentActivity.nodeRoot = results.Single(n => string.IsNullOrWhiteSpace(n.ParentID));
							currentActivity.listChildren = results.Where(n => n.ParentID == currentActivity.nodeRoot.ID)
								.OrderBy(node => node.SortOrder)
								.ThenBy(node => node.Name)
								.ToList()
								.DistinctBy(n => n.ID);
						}

						try {
							// Root activities pass false and non-root activities pass true. Only
							// non-root activities also run ProcessImagesAndPrefetch.
							bool oldHandlingImagesAndPrefetch = currentActivity.activityIsRoot ? false : true;
							await currentActivity.NodeStore.Add (results, oldHandlingImagesAndPrefetch);

							// Need to process image URIs and prefetch hook from the original syncronous run as 
							// ABS_Activity_Branch.OnResume calls LoadList, which iterates over an enumerator created here.
							if (!currentActivity.activityIsRoot) {
								NavigationProcessor.ProcessImagesAndPrefetch(results, currentActivity);
							}

							// Compares exact types, so subclasses of these activities receive
							// neither UI update.
							if (currentActivity.GetType() == typeof(ABS_Browser_Activity)) {
								var browserActivity = (ABS_Browser_Activity)currentActivity;
								browserActivity.UpdateUIOnRefreshNode();
							} else if (currentActivity.GetType() == typeof(CycleHireActivity)) {
								var cycleHireActivity = (CycleHireActivity)currentActivity;
								cycleHireActivity.RefreshLists();
							}
						} catch {
						}
					}
				});
			});
		}
		#endregion

		#region JavaScript methods
		/// <summary>
		/// Base disposal runs first; then every cached background drawable is disposed and the
		/// cache is emptied.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			Utilities.ConsoleLog("Disposing of " + _dictActivityBackgroundBitmapCache.Count + " cached activity background Drawable(s)");
			_dictActivityBackgroundBitmapCache.ForEach(d => {
				if (d.Value != null) {
					d.Value.Dispose ();
				}
			});
			_dictActivityBackgroundBitmapCache.Clear ();
		}

		/// <summary>
		/// Any exception while building the engine is swallowed. jsEngine can then be null, or
		/// present but without all host functions and utilities.js, so callers check it before use.
		/// </summary>
		public async Task SetupJavascriptEngine() {
			try {
				await Task.Run(() => SetupJavascriptEngineAsync());
			}
			catch {
			}
		}

		/// <summary>
		/// Registers host functions under fixed global names and runs utilities.js last, so that
		/// script can call them while it loads. The names form the contract with scripts; renaming
		/// one breaks every script that calls it.
		/// </summary>
		private void SetupJavascriptEngineAsync() {
			jsEngine = new Jint.Engine();
			dictJSState = new Dictionary<string, string>();

			// A missing key reads as an empty string rather than undefined, so a script cannot
			// tell an unset key from one set to an empty value.
			jsEngine.SetValue("getStateValue", new Func<string, string>((string key) => {
				if (dictJSState.ContainsKey(key)) {
					return dictJSState[key];
				}
				return "";
			}));

			jsEngine.SetValue("setStateValue", new Action<string, string>((string key, string value) => {
				dictJSState[key] = value;
			}));

			jsEngine.SetValue("getTagValue", new Func<string, string>((string key) => {
				if (jsContextNode == null || !jsContextNode.HasTag(key)) {
					return "";
				}
				return jsContextNode.Tags[key];
			}));

			jsEngine.SetValue("setTagValue", new Action<string, string>((string key, string value) => {
				if (jsContextNode == null) {
					return;
				}
				jsContextNode.Tags[key] = value;
			}));

			// Looks the node up in NodeStore by ID. An unknown node or tag gives an empty string,
			// and setTagValueForNode ignores unknown nodes.
			jsEngine.SetValue("getTagValueForNode", new Func<string, string, string>((string nodeID, string key) => {
				INode node = NodeStore.NodeWithID(nodeID);
				if (node == null || !node.HasTag(key)) {
					return "";
				}
				return node.Tags[key];
			}));

			jsEngine.SetValue("setTagValueForNode", new Action<string, string, string>((string nodeID, string key, string value) => {
				INode node = NodeStore.NodeWithID(nodeID);
				if (node == null) {
					return;
				}
				node.Tags[key] = value;
			}));

			jsEngine.SetValue("log", new Action<string>((string message) => {
				Utilities.ConsoleLog(message);
			}));

			jsEngine.SetValue("alert", new Action<string>(Alert));
			jsEngine.SetValue("confirm", new Func<string, bool>(Confirm));
			jsEngine.SetValue("refresh", new Func<bool>(Refresh));

			// Returns true once the toast is queued on the UI thread, not after it is shown. The
			// cast inside requires the current activity to be an ABS_Browser_Activity.
			jsEngine.SetValue("toast", new Func<string, bool>((string message) => {
				if (CurrentActivity != null) {
					CurrentActivity.RunOnUiThread(() => {
						ABS_Browser_Activity browserActivity = (ABS_Browser_Activity)CurrentActivity;
						browserActivity.ShowToast(message);
					});
					return true;
				}
				Utilities.ConsoleLog("Error in JS toast - no current activity.");
				return false;
			}));

			// Reads the shared FormValues map, which the ClientAction.Forms.SetValue tags also
			// write; an unknown control ID gives an empty string.
			jsEngine.SetValue("getFormControlValue", new Func<string, string>((string controlID) => {
				string controlValue;
				if (FormValues.TryGetValue(controlID, out controlValue)) {
					return controlValue;
				}
				return string.Empty;
			}));

			jsEngine.SetValue("getFormControlWithFocus", new Func<string>(() => {
				return FormControlWithFocusID;
			}));

			// Exposed as a host object, so scripts call its members directly.
			byteProcessor = new JSByteProcessor(this);
			jsEngine.SetValue("byteProcessor", (object)byteProcessor);

			string utilitiesScript = Utilities.ReadTextAsset(this, "utilities.js");
			jsEngine.Execute(utilitiesScript);
		}

		/// <summary>
		/// Blocks the calling thread until the dialog's button is pressed. The semaphore starts
		/// with one free slot, the first WaitOne takes it, the dialog is shown on the UI thread,
		/// and the second WaitOne waits for Release in the button handler. The caller must not be
		/// the UI thread, because the release comes from a UI-thread handler. With no current
		/// activity the method only logs.
		/// </summary>
		public static void Alert(object obj)
		{
			Context context = getAppContext();
			CoreApplication app = (CoreApplication)context;
			if (app.CurrentActivity != null) {
				Semaphore sem = new Semaphore(1, 1);
				sem.WaitOne();
				app.CurrentActivity.RunOnUiThread(delegate {
					AlertDialog.Builder alert = new AlertDialog.Builder(app.CurrentActivity);
					alert.SetMessage(obj.ToString());
					alert.SetNeutralButton(app.Localisation.GetStringWithKey("Close"), (object btn, DialogClickEventArgs e) =>
					{
						((Android.App.AlertDialog)btn).Dismiss();
						sem.Release();
					});
					alert.Show();
				});
				sem.WaitOne();
			} else {
				Utilities.ConsoleLog("Error in JS alert - no current activity.");
			}
		}

		/// <summary>
		/// Uses the same blocking pattern as Alert. boolResult is set only by the OK handler,
		/// before Release, so Cancel or a missing current activity returns false.
		/// </summary>
		public static bool Confirm(object obj)
		{
			Context context = getAppContext();
			CoreApplication app = (CoreApplication)context;
			if (app.CurrentActivity != null) {
				Semaphore sem = new Semaphore(1, 1);
				sem.WaitOne();
				bool boolResult = false;
				app.CurrentActivity.RunOnUiThread(delegate {
					AlertDialog.Builder alert = new AlertDialog.Builder(app.CurrentActivity);
					alert.SetMessage(obj.ToString());
					alert.SetNegativeButton(app.Localisation.GetStringWithKey("Cancel"), (object btn, DialogClickEventArgs e) =>
						{
							((Android.App.AlertDialog)btn).Dismiss();
							sem.Release();
						});
					alert.SetPositiveButton(app.Localisation.GetStringWithKey("OK"), (object btn, DialogClickEventArgs e) =>
						{
							boolResult = true;
							((Android.App.AlertDialog)btn).Dismiss();
							sem.Release();
						});
					alert.Show();
				});
				sem.WaitOne();
				return boolResult;
			}
			return false;
		}

		/// <summary>
		/// Shows the outcome of Utilities.ActivateVoucherCheck for the current activity's root
		/// voucher and blocks until a button is pressed. Item1 is the title, Item2 the message and
		/// Item4 whether activation is allowed. When it is not allowed, only a negative button
		/// labelled OK appears, so the result is always false.
		/// </summary>
		public static bool ConfirmVoucherActivation ()
		{
			Context context = getAppContext();
			CoreApplication app = (CoreApplication)context;
			if (app.CurrentActivity != null) {
				ABS_Browser_Activity act = (ABS_Browser_Activity)app.CurrentActivity;
				Node.Voucher voucher = (Node.Voucher) act.nodeRoot;
				Tuple<string,string,string,bool> resultTuple = Utilities.ActivateVoucherCheck(act, voucher);
				bool allowActivation = resultTuple.Item4;
				string title = resultTuple.Item1;
				string msg = resultTuple.Item2;
				string cancelButtonTitle = (allowActivation == true) ? app.Localisation.GetStringWithKey("Cancel") : app.Localisation.GetStringWithKey("OK");
				Semaphore sem = new Semaphore(1, 1);
				sem.WaitOne();
				bool boolResult = false;
				app.CurrentActivity.RunOnUiThread(delegate {
					AlertDialog.Builder alert = new AlertDialog.Builder(app.CurrentActivity);
					alert.SetTitle(title);
					alert.SetMessage(msg);
					if (allowActivation == true) {
						alert.SetPositiveButton(app.Localisation.GetStringWithKey("OK"), (object btn, DialogClickEventArgs e) =>
							{
								boolResult = true;
								((Android.App.AlertDialog)btn).Dismiss();
								sem.Release();
							});
					}
					alert.SetNegativeButton(cancelButtonTitle, (object btn, DialogClickEventArgs e) =>
						{
							((Android.App.AlertDialog)btn).Dismiss();
							sem.Release();
						});
					alert.Show();
				});
				sem.WaitOne();
				return boolResult;
			}
			return false;
		}

		/// <summary>
		/// Starts BarcodeScanActivity and blocks the script thread until another party releases
		/// BarcodeScanSemaphore. The semaphore is replaced on every call, so only one scan may be
		/// pending at a time.
		/// </summary>
		public static string ScanBarcode(object obj) {

			Context context = getAppContext();
			CoreApplication app = (CoreApplication)context;
			if (app.CurrentActivity != null) {

				app.BarcodeScanSemaphore = new Semaphore(1, 1);
				app.BarcodeScanSemaphore.WaitOne();
				app.LastBarcodeString = string.Empty;

				app.CurrentActivity.RunOnUiThread(delegate {
					Toast.MakeText(context, app.Localisation.GetStringWithKey("LaunchingBarcodeScanner"), ToastLength.Short).Show();
					Intent intent = new Intent();
					intent.SetClass(app, typeof(BarcodeScanActivity));
					// NoHistory keeps the scanner out of the back stack once the user leaves it.
					intent.AddFlags(ActivityFlags.NoHistory);
					intent.PutExtra("ScanInstructionMessage", obj.ToString());
					app.CurrentActivity.StartActivity(intent);
				});
				app.BarcodeScanSemaphore.WaitOne();

				// wait upto 500ms for the activity to finish
				for (int i=0; app.CurrentActivity is BarcodeScanActivity && i<10; i++) {
					System.Threading.Thread.Sleep(50);
				}

				// The wait loop above ends early as soon as CurrentActivity stops being the
				// scanner. The value read here was cleared at the start, so a release without a
				// new value yields an empty string.
				return app.LastBarcodeString;
			}
			return string.Empty;
		}

		/// <summary>
		/// Returns the node's JSON text, or an empty string when NodeStore has no node with that
		/// ID.
		/// </summary>
		public static string GetNode(object obj) {
			Context context = getAppContext();
			CoreApplication app = (CoreApplication)context;

			INode nodeToReturn = app.NodeStore.NodeWithID(obj.ToString());
			if (nodeToReturn == null) {
				return "";
			}
				
			string jsonResult = nodeToReturn.ToJsonObject().ToString();
			return jsonResult;
		}

		/// <summary>
		/// Parses the script's JSON into a node and writes it back through NodeStore.Update. If the
		/// node has a Node.PreserveFieldValues tag, its space-separated field names are scanned and
		/// only "name", in any case, is kept. For example, "name price" stores the single pair
		/// (name, node.Name) under the node's ID. Returns false only when there is no current
		/// activity.
		/// </summary>
		public static bool SaveNode(object obj) {
			Context context = getAppContext();
			CoreApplication app = (CoreApplication)context;
			if (app.CurrentActivity != null) {
				ABS_Browser_Activity browserActivity = (ABS_Browser_Activity)app.CurrentActivity;
				INode node = NodeFactory.GetNode(JObject.Parse(obj.ToString()));
				if (node.Tags != null && node.Tags.ContainsKey("Node.PreserveFieldValues")) {
					List<KeyValuePair<string, string>> lisFieldNameValues = new List<KeyValuePair<string, string>>();			
					string strPreserveFieldNameStrings = node.Tags ["Node.PreserveFieldValues"];
					string[] arrPreserveFieldNames = strPreserveFieldNameStrings.Split (' ');
					foreach (string strPreserveFieldName in arrPreserveFieldNames) {
						if (strPreserveFieldName.ToLowerInvariant () == "name") {
							lisFieldNameValues.Add(new KeyValuePair<string, string>(strPreserveFieldName, node.Name));
						}
					}
					app.PreservedNodeFieldValues[node.ID] = lisFieldNameValues;
				}
				((CoreApplication)browserActivity.Application).NodeStore.Update(node);
				return true;
			}
			return false;
		}
			
		/// <summary>
		/// Copies the script object into a string dictionary by calling ToString on each value,
		/// then activates the current root voucher unless its Ticket.Timeout is already in the past
		/// in UTC. A timed-out voucher is only logged, yet the method still returns true; false
		/// means there was no current activity.
		/// </summary>
		public static bool ActivateVoucher(object obj)
		{
			Context context = getAppContext();
			CoreApplication app = (CoreApplication)context;
			if (app.CurrentActivity != null) {
				ABS_Browser_Activity act = (ABS_Browser_Activity)app.CurrentActivity;
				Node.Voucher voucher = (Node.Voucher) act.nodeRoot;
				// take param from js				
				Dictionary<string, string> dictParams = new Dictionary<string, string>();
				IDictionary<string, object> objects = (IDictionary<string, object>)obj;
				foreach(string key in objects.Keys)
				{
					dictParams.Add(key, objects[key].ToString ());
				}

				// check if voucher has timed out according to client clock
				bool voucherHasTimedOut = false;
				DateTime timeoutDateTime = new DateTime ();
				if (voucher.Tags != null && voucher.Tags.ContainsKey ("Ticket.Timeout")) {
					// A voucher without this tag keeps the default DateTime and is never treated
					// as timed out.
					timeoutDateTime = voucher.Tags ["Ticket.Timeout"].ToUTCDateTime().ToUniversalTime();
					if (timeoutDateTime < DateTime.UtcNow) {
						voucherHasTimedOut = true;
					}
				}

				if (!voucherHasTimedOut) {
					act.voucherStatus = ABS_Browser_Activity.VoucherStatus.active;
					Utilities.ActivateClientTicket (act, voucher, dictParams, false);
				} else {
					Utilities.ConsoleLog ("TimedOut");
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Queues UpdateListFragment on the UI thread and returns true at once, even when there is
		/// no current activity.
		/// </summary>
		public static bool Refresh()
		{

			Context context = getAppContext();
			CoreApplication app = (CoreApplication)context;
			if (app.CurrentActivity != null) {

				ABS_Browser_Activity activity = (ABS_Browser_Activity)app.CurrentActivity;
				activity.RunOnUiThread(() => {
					activity.UpdateListFragment();
				});
			}
			return true;
		}
		#endregion

		#region Configuration
		/// <summary>
		/// Each config.xml section sits in its own try block, so a bad value stops only the rest of
		/// that section. Convert.ToBoolean turns a missing element into false and throws on text
		/// other than true or false, which skips the remaining assignments in that block. Each
		/// section uses only its first matching element, except toolbaritem, which is read in full.
		/// </summary>
		private void ReadConfigFileAsync()
		{
			using (Stream configStream = Assets.Open("config.xml")) {
				using (StreamReader reader = new StreamReader(configStream)) {
					XDocument doc = XDocument.Load(reader);

					try {
						var authentication = from ele in doc.Descendants("authentication")
							where ele.NodeType != XmlNodeType.Comment
							select new {
								requireloginatlaunch = (string)ele.Element("requireloginatlaunch"),
								requireserverloginatlaunch = (string)ele.Element("requireserverloginatlaunch"),
								resetsessiononlyafterlogout = (string)ele.Element("resetsessiononlyafterlogout")
							};
						var auth = authentication.FirstOrDefault();
						// When the section is absent, FirstOrDefault gives null. Reading a field
						// from it then throws, the whole section is skipped, and the stored values
						// stay as they were.
						RequireLoginAtLaunch = Convert.ToBoolean(auth.requireloginatlaunch);
						RequireServerLoginAtLaunch = Convert.ToBoolean(auth.requireserverloginatlaunch);
						ResetSessionOnlyAfterLogout = Convert.ToBoolean(auth.resetsessiononlyafterlogout);
					} catch {
					}

					try {
						var geolocation = from ele in doc.Descendants("geolocation")
							where ele.NodeType != XmlNodeType.Comment
							select new {
								locationinterval = (string)ele.Element("locationinterval"),
								locationdistance = (string)ele.Element("locationdistance"),
								usefusedlocationprovider = (string)ele.Element("usefusedlocationprovider"),
								locationfastestinterval = (string)ele.Element("locationfastestinterval"),
								locationpriority = (string)ele.Element("locationpriority"),
								enablebeaconsandregions = (string)ele.Element("enablebeaconsandregions"),
								enablelocationservices = (string)ele.Element("enablelocationservices")
							};
						var geo = geolocation.FirstOrDefault();

						string locationInterval = geo.locationinterval;
						if (!string.IsNullOrEmpty(locationInterval)) {
							// Each parse runs only for a non-empty element. A non-numeric one
							// still sets the field to 0, because TryParse writes its out argument
							// on failure.
							int.TryParse(locationInterval, out LocationInterval);
						}
						string locationFastestInterval = geo.locationfastestinterval;
						if (!string.IsNullOrEmpty(locationFastestInterval)) {
							int.TryParse(locationFastestInterval, out LocationFastestInterval);
						}
						string locationPriority = geo.locationpriority;
						if (!string.IsNullOrEmpty(locationPriority)) {
							int.TryParse(locationPriority, out LocationPriority);
						}
						EnableBeaconsAndRegions = Convert.ToBoolean(geo.enablebeaconsandregions);
						EnableLocationServices = Convert.ToBoolean(geo.enablelocationservices);
					} catch {
					}

					try {
						var uiSettings = from ele in doc.Descendants("ui")
							where ele.NodeType != XmlNodeType.Comment
							select new {
								useNavDrawerForNavigation = (string)ele.Element("usenavdrawerfornavigation"),
								useNavDrawerForSettings = (string)ele.Element("usenavdrawerforsettings"),
								userFeedbackResult = (string)ele.Element("showappratingdialog"),
								suppressRelativePriceDisplay = (string)ele.Element("suppressrelativepricedisplay"),
								showVoucherLargeExpiry = (string)ele.Element("showvoucherlargeexpiry"),
								showVoucherRoundDownExpiry = (string)ele.Element("showvoucherrounddownexpiry"),
								voucherRoundDownToPreviousDay = (string)ele.Element("voucherrounddowntopreviousday"),
								voucherShowActivationTime = (string)ele.Element("vouchershowactivationtime"),
								voucherTimeoutCapsExpiry = (string)ele.Element("vouchertimeoutcapsexpiry"),
								playVoucherActivationSound = (string)ele.Element("playvoucheractivationsound"),
								showVoucherCountdownShort = (string)ele.Element("showvouchercountdownshort"),
								voucherDisableSimilarActivations = (string)ele.Element("voucherdisablesimilaractivations"),
								showVouchersDownloadedNotifications = (string)ele.Element("showvouchersdownloadednotifications"),
								voucherAlternateClockInterval = (string)ele.Element("voucheralternateclockinterval"),
								numericFlashPassColor = (string)ele.Element("numericflashpasscolor"),
								orderablesToAddToBucket = (string)ele.Element("orderablestoaddtobucket"),
								appidleTimeout = (string)ele.Element("appidletimeout"),
								defaultTheme = (string)ele.Element("defaulttheme"),
								defaultActionBarTheme = (string)ele.Element("defaultactionbartheme"),
								allowScreenCapture = (string)ele.Element("asc"),
								addToBucketBtn_BgColor = (string)ele.Element("addtobucketbtn_bgcolor"),
								addToBucketBtn_TextColor = (string)ele.Element("addtobucketbtn_textcolor"),
								inheritRootStyles = (string)ele.Element("inheritrootstyles"),
								openDrawerOnFirstLaunch = (string)ele.Element("opendraweronfirstlaunch"),
								mapPinScaleFactor = (string)ele.Element("mappinscalefactor"),
								hideBucketWhenEmpty = (string)ele.Element("hidebucketwhenempty"),
								addToBasketNavigateBack = (string)ele.Element("addtobasketnavigateback"),
								addToBasketVibrate = (string)ele.Element("addtobasketvibrate"),
								hideBuiltInBucketBar = (string)ele.Element("hidebuiltinbucketbar"),
								useTicketWalletHeaderImage = (string)ele.Element("useticketwalletheaderimage"),
								maximumBucketItems = (string)ele.Element("maximumbucketitems"),
								ticketUnlockWidgetColor = (string)ele.Element("ticketunlockwidgetcolor"),
								enforceStoragePermission = (string)ele.Element("esp"),
								hideTicketWalletHomeBtn = (string)ele.Element("hideticketwallethomebtn")
							};
						var ui = uiSettings.FirstOrDefault();

						// Stored as raw text, and null when the element is missing.
						ShowAppReviewDialog = ui.userFeedbackResult;
						SuppressRelativePriceDisplay = Convert.ToBoolean(ui.suppressRelativePriceDisplay);
						ShowVoucherLargeExpiry = Convert.ToBoolean(ui.showVoucherLargeExpiry);
						ShowVoucherRoundDownExpiry = Convert.ToBoolean(ui.showVoucherRoundDownExpiry);
						VoucherRoundDownToPreviousDay = Convert.ToBoolean(ui.voucherRoundDownToPreviousDay);
						VoucherShowActivationTime = Convert.ToBoolean(ui.voucherShowActivationTime);
						VoucherTimeoutCapsExpiry = Convert.ToBoolean(ui.voucherTimeoutCapsExpiry);
						ShowVoucherCountdownShort = Convert.ToBoolean(ui.showVoucherCountdownShort);
						VoucherDisableSimilarActivations = Convert.ToBoolean(ui.voucherDisableSimilarActivations);
						ShowVouchersDownloadedNotifications = Convert.ToBoolean(ui.showVouchersDownloadedNotifications);
						PlayVoucherActivationSound = Convert.ToBoolean(ui.playVoucherActivationSound);
						AllowScreenCapture = Convert.ToBoolean(ui.allowScreenCapture);
						AddToBucketBtn_BgColor = ui.addToBucketBtn_BgColor;
						AddToBucketBtn_TextColor = ui.addToBucketBtn_TextColor;
						InheritRootStyles = Convert.ToBoolean(ui.inheritRootStyles);
						OpenDrawerOnFirstLaunch = Convert.ToBoolean(ui.openDrawerOnFirstLaunch);
						HideBucketWhenEmpty = Convert.ToBoolean(ui.hideBucketWhenEmpty);
						AddToBasketNavigateBack = Convert.ToBoolean(ui.addToBasketNavigateBack);
						AddToBasketVibrate = Convert.ToBoolean(ui.addToBasketVibrate);
						HideBuiltInBucketBar = Convert.ToBoolean(ui.hideBuiltInBucketBar);
						UseTicketWalletHeaderImage = Convert.ToBoolean(ui.useTicketWalletHeaderImage);
						TicketUnlockWidgetColor = ui.ticketUnlockWidgetColor;
						EnforceStoragePermission = Convert.ToBoolean(ui.enforceStoragePermission);
						HideTicketWalletHomeBtn = Convert.ToBoolean(ui.hideTicketWalletHomeBtn);

						if (!int.TryParse(ui.voucherAlternateClockInterval, out VoucherAlternateClockInterval)) {
							VoucherAlternateClockInterval = 0;
						}

						NumericFlashPassColor = ui.numericFlashPassColor;

						if (!int.TryParse(ui.orderablesToAddToBucket, out OrderablesToAddToBucket)) {
							OrderablesToAddToBucket = 0;
						}

						if (!int.TryParse(ui.maximumBucketItems, out MaximumBucketItems)) {
							MaximumBucketItems = 0;
						}

						// Whether this result has a value decides whether AppTimer_Tick enforces
						// idle shutdown at all.
						AppIdleTimeout = Utilities.ToNullableInt32(ui.appidleTimeout);

						string mapPinScaleFactor = ui.mapPinScaleFactor;
						// An empty element keeps the stored MapPinScaleFactor; a non-numeric one
						// falls back to 2.
						if (!string.IsNullOrEmpty(mapPinScaleFactor)) {
							try {
								MapPinScaleFactor = int.Parse(mapPinScaleFactor);
							} catch {
								MapPinScaleFactor = 2;
							}
						}

						// Compared case-insensitively, and any other text selects Dark. These
						// checks come last in the section, so a missing theme element throws only
						// after every setting above has been stored.
						if (ui.defaultTheme.ToLowerInvariant() == "light") {
							DefaultTheme = StyleTheme.Light;
						} else {
							DefaultTheme = StyleTheme.Dark;
						}

						if (ui.defaultActionBarTheme.ToLowerInvariant() == "light") {
							DefaultActionBarTheme = StyleTheme.Light;
						} else {
							DefaultActionBarTheme = StyleTheme.Dark;
						}
					} catch {
					}

					try {
						var regional = from ele in doc.Descendants("regional")
							where ele.NodeType != XmlNodeType.Comment
							select new {
								languagesupport = (string)ele.Element("languagesupport")
							};
						LanguageSupport = Convert.ToBoolean(regional.FirstOrDefault().languagesupport);
					} catch {
					}

					try {
						try {
							// The list is emptied before reading so that a repeated read does not
							// duplicate toolbar entries.
							if (ToolbarItems != null && ToolbarItems.Count > 0) {
								ToolbarItems.Clear();
							}
						} catch {
						}

						var toolbarItems = from ele in doc.Descendants("toolbaritem")
							where ele.NodeType != XmlNodeType.Comment
							select new {
								title = (string)ele.Element("title"),
								icon = (string)ele.Element("icon"),
								url = (string)ele.Element("url")
							};
						foreach (var item in toolbarItems) {
							ToolbarItem toolbarItem = new ToolbarItem(item.title, item.icon, item.url);
							ToolbarItems.Add(toolbarItem);
						}
					} catch {
					}

					try {
						var features = from ele in doc.Descendants("features")
							where ele.NodeType != XmlNodeType.Comment
							select new {
								fetchVouchers = (string)ele.Element("fetchvouchers"),
								showDevMenu = (string)ele.Element("showdevmenu"),
								sendAAIDOnStart = (string)ele.Element("sendaaidonstartup"),
								appsFlyerKey = (string)ele.Element("appsflyerkey")
							};
						var feature = features.FirstOrDefault();
						FetchVouchers = Convert.ToBoolean(feature.fetchVouchers);
						ShowDevMenu = Convert.ToBoolean(feature.showDevMenu);
						// The last two elements are applied only when present, so their defaults
						// survive a config without them. fetchvouchers and showdevmenu, by
						// contrast, become false when missing.
						if (feature.sendAAIDOnStart != null) {
							SendAAIDOnStartup = Convert.ToBoolean(feature.sendAAIDOnStart);
						}
						if (feature.appsFlyerKey != null) {
							AppsFlyerKey = feature.appsFlyerKey;
						}
					} catch {
					}
				}
			}
		}

		private void SendAndroidAdvertisingID()
		{
			Communications.SendAndroidAdvertisingID(this);
		}
		#endregion

		/// <summary>
		/// Finishes and untracks activities from the end of ActivityReferenceTracker, newest first;
		/// a value of 2 finishes the last two. count is compared after each removal, so a value of
		/// 0 or less never matches and every tracked activity is finished. A non-numeric value
		/// throws before anything is finished.
		/// </summary>
		public void New_HandleClientActions(INode nodeRoot)
		{
			if (nodeRoot.Tags.ContainsKey("ClientAction.Navigate.PopBackStack"))
			{
				try {
					int backStep = Convert.ToInt16(nodeRoot.Tags["ClientAction.Navigate.PopBackStack"]);
					int count = 1;
					for (int i=ActivityReferenceTracker.Count - 1; i >= 0; i--) {
						ICoreActivity activity = ActivityReferenceTracker[i];
						activity.FinishActivity();
						ActivityReferenceTracker.Remove(activity);
						if (count == backStep) {
							break;
						}
						count++;
					}
				}
				catch {
					// invalid arg, ignore request
				}
			}
		}



		#region Client Actions
		/// <summary>
		/// Handles the two alert tags on a node. SetAlert carries a JSON array of TimedAlert; each
		/// timed entry is appended, the whole list is saved again so alarms can be restored after a
		/// restart, and an RTC wakeup alarm is set. CancelAlert carries a stringId; only the first
		/// matching timed alert is cancelled and removed.
		/// </summary>
		public void ProcessSystemAlerts (INode nodeRoot) {

			if (nodeRoot.HasTags() && nodeRoot.Tags.ContainsKey("Notification.SetAlert")) {
				var setAlertTags = nodeRoot.Tags["Notification.SetAlert"];

				// Malformed JSON makes DeserializeObject throw, and the exception leaves this
				// method.
				List<TimedAlert> timedAlertsToAdd = JsonConvert.DeserializeObject<List<TimedAlert>>(setAlertTags);

				timedAlertsToAdd.ForEach(alert => {
					if (alert.type == "timed") {
						listNotificationAlerts.Add(alert);

						Core.Settings.SerializeAlertNotifications(this, listNotificationAlerts);

						int intBroadcastRequestCode = alert.intId;

						AlarmManager alarmManager = (AlarmManager) GetSystemService(AlarmService);

						Intent notificationIntent = new Intent("android.media.action.DISPLAY_NOTIFICATION");
						notificationIntent.PutExtra("broadcastRequestCode", intBroadcastRequestCode);
						notificationIntent.AddCategory("android.intent.category.DEFAULT");
						// The request code is the alert's intId. Cancelling later rebuilds an
						// intent with the same action, category and request code, which lets
						// Android find the same PendingIntent; UpdateCurrent refreshes the extras
						// if one already exists.
						PendingIntent broadcast = PendingIntent.GetBroadcast(this, intBroadcastRequestCode, notificationIntent, PendingIntentFlags.UpdateCurrent);
						alarmManager.Set(AlarmType.RtcWakeup, AlertNotificationService.AlarmTimeInMills(alert.datetime), broadcast);
					}
				});				
			}

			// expected tag value is a stringId for the alert
			if (nodeRoot.HasTags() && nodeRoot.Tags.ContainsKey("Notification.CancelAlert")) {

				// Diagnostic console output only; it does not affect the cancel.
				Console.WriteLine("Interating listNotificationAlerts: ");
				listNotificationAlerts.ForEach(alert => {
					Console.WriteLine(alert.stringId);
				});

				Console.WriteLine(nodeRoot.Tags["Notification.CancelAlert"]);
				try
				{
					TimedAlert firstTimedAlert = listNotificationAlerts.Where(a => a.stringId == nodeRoot.Tags["Notification.CancelAlert"]).FirstOrDefault();

					if (firstTimedAlert != null && firstTimedAlert.type == "timed") {

						int intBroadcastRequestCode = firstTimedAlert.intId;

						AlarmManager alarmManager = (AlarmManager)GetSystemService(AlarmService);

						Intent notificationIntent = new Intent("android.media.action.DISPLAY_NOTIFICATION");
						notificationIntent.PutExtra("broadcastRequestCode", intBroadcastRequestCode);
						notificationIntent.AddCategory("android.intent.category.DEFAULT");
						PendingIntent broadcast = PendingIntent.GetBroadcast(this, intBroadcastRequestCode, notificationIntent, PendingIntentFlags.UpdateCurrent);
						alarmManager.Cancel(broadcast);

						// remove alert and serialise - this will ensure they are not set after application restart
						listNotificationAlerts.Remove(firstTimedAlert);
						Core.Settings.SerializeAlertNotifications(this, listNotificationAlerts);
					}
				}
				catch(System.Exception ex)
				{
					Console.WriteLine(ex.ToString());
				}
			}
		}

		/// <summary>
		/// Applies every ClientAction tag present on a node in the fixed order below, so several
		/// actions can arrive together and later ones see the effects of earlier ones.
		/// CurrentActivity must implement ICoreActivity, and several branches cast it further to
		/// specific activity types. Most values may arrive wrapped in quotes, which are trimmed
		/// before comparing.
		/// </summary>
		public void HandleClientActions(INode nodeRoot, bool navBackFromPreviousNode = false, bool calledByActivityOnCreate = false)
		{
			ICoreActivity activity = (ICoreActivity)CurrentActivity;


			// Used by VoucherSelect message to go back to root in case the Root is something different.
			if (nodeRoot.Tags.ContainsKey("ClientAction.Navigate.Back.ToID"))
			{
				// Execution carries on after Finish, so any other tags on the same node are still
				// applied.
				NavigateBackToID = nodeRoot.Tags["ClientAction.Navigate.Back.ToID"];
				ReturnToRoot = true;
				CurrentActivity.Finish();
			}



			if (nodeRoot.Tags.ContainsKey("ClientAction.Navigate.Back"))
			{
				// Marks back-stack entries for removal instead of finishing activities. With
				// ActivityBrowserIDs [A,B,C,D] and a value of 2, start 1 marks D and then C;
				// arriving from the previous node, start 2 marks C and then B. Nothing is marked
				// if the step exceeds the list. The first entry is never marked, because i must
				// stay below Count, and IDs already marked are not added twice.
				int backStep = Convert.ToInt16(nodeRoot.Tags["ClientAction.Navigate.Back"]);

				int start;
				if (navBackFromPreviousNode == false) {
					start = 1;
				} else {
					start = 2;
				}
				for (int i = start; i < backStep + start; i++) {
					if (backStep <= ActivityBrowserIDs.Count) {
						try
						{
							string strPreviousIDToRemove = ActivityBrowserIDs[ActivityBrowserIDs.Count - i];
							if (!ActivityBrowserIDsToRemoveFromBackStack.Contains(strPreviousIDToRemove)) {
								if (i < ActivityBrowserIDs.Count) {
									ActivityBrowserIDsToRemoveFromBackStack.Add(ActivityBrowserIDs[ActivityBrowserIDs.Count - i]);
								}
							}
						}
						catch{
							// Invalid argument. Ignore
						}
					}
				}
			}

			if (nodeRoot.Tags.ContainsKey("ClientAction.Bucket.Clear"))
			{
				string clearBucketID = nodeRoot.Tags["ClientAction.Bucket.Clear"];
				// Quotes are trimmed. Only the first bucket with that ID is removed, and an
				// unknown ID does nothing.
				clearBucketID = clearBucketID.TrimStart('"').TrimEnd('"');
				IBucket bucketToClear = Buckets.Where (b => b.ID == clearBucketID).FirstOrDefault();
				if (bucketToClear != null) {
					Buckets.Remove (bucketToClear);
				}
			}

			if (nodeRoot.Tags.ContainsKey("ClientAction.Forms.ClearCache"))
			{
				string formNodeFormClearCache = nodeRoot.Tags["ClientAction.Forms.ClearCache"];
				formNodeFormClearCache = formNodeFormClearCache.TrimStart('"').TrimEnd('"');
				// Only the value 1 clears the shared form values; any other value is ignored.
				if (formNodeFormClearCache == "1") {
					FormValues.Clear ();
				}
			}

			if (nodeRoot.Tags.ContainsKey("ClientAction.Wallet.Add"))
			{
				string rawWalletJson = nodeRoot.Tags["ClientAction.Wallet.Add"];

				// Every backslash is removed, not only line breaks, so the JSON must not rely on
				// escape sequences inside its strings. The cleaned text is what gets stored,
				// together with the desc and type fields.
				rawWalletJson = rawWalletJson.Replace("\r", "");
				rawWalletJson = rawWalletJson.Replace("\n", "");
				rawWalletJson = rawWalletJson.Replace("\\", "");

				var newWalletItemJContainer = JObject.Parse(rawWalletJson);
				var desc = newWalletItemJContainer["desc"];
				var description = desc.ToString().TrimStart('"').TrimEnd('"');
				var type = newWalletItemJContainer["type"];
				var strWalletItemType = type.ToString().TrimStart('"').TrimEnd('"');

				// description, type, json string
				this.SecureWalletItemRepository.AddWalletItem(description,
															strWalletItemType,
															rawWalletJson);
			}


			if (nodeRoot.Tags.ContainsKey("ClientAction.Wallet.Remove"))
			{
				string removeWalletItemUri = nodeRoot.Tags["ClientAction.Wallet.Remove"];
				this.SecureWalletItemRepository.DeleteWalletItem(removeWalletItemUri);
			}


			if (nodeRoot.Tags.ContainsKey("ClientAction.Nodes.ForceExpiry"))
			{
				string nodeForceExpiry = nodeRoot.Tags["ClientAction.Nodes.ForceExpiry"];
				nodeForceExpiry = nodeForceExpiry.TrimStart('"').TrimEnd('"');
				// Pipe-separated node IDs: "a|b" expires a and b. The current activity must be a
				// Base_ActionBarActivity.
				string[] nodesForceExpiry = nodeForceExpiry.Split('|');
				foreach (string s in nodesForceExpiry) {
					Base_ActionBarActivity act = (Base_ActionBarActivity)CurrentActivity;
					((CoreApplication)act.Application).NodeStore.ForceExpiry(s);
				}
			}

			// Explicitly called from another client action or on startup via ClientConfig.
			// ClientActions shouldn't be performing api calls, but this allows us to get the ball rolling.
			// Only do it on the launcher if called from oncreate, otherwise the vouchers screen ignores its own
			// client action.
			if (nodeRoot.Tags.ContainsKey("ClientAction.Tickets.Update")) {
				// If the client action is coming from the ActivityOnCreate method, we don't want to execute it on every activity.
				// Instead, only execute it if an activity passes the special tag 'ClientAction.Tickets.ForceUpdate' i.e. for the 3dot voucher screen row.
				if (calledByActivityOnCreate || nodeRoot.Tags.ContainsKey("ClientAction.Tickets.ForceUpdate")) {
					string ticketUpdateValue = nodeRoot.Tags["ClientAction.Tickets.Update"];
					ticketUpdateValue = ticketUpdateValue.TrimStart('"').TrimEnd('"');
					// Only 1 triggers a fetch. The fetch runs on the current activity, which must
					// be an ABS_Browser_Activity.
					if (ticketUpdateValue == "1") {
						ABS_Browser_Activity act = (ABS_Browser_Activity)CurrentActivity;
						NodeFactory.FetchAndStoreVouchers (act, ((CoreApplication)act.Application).NodeStore, act.OnTicketDownloadComplete, true, null);
					}
				}
			}

			if (nodeRoot.Tags.ContainsKey("ClientAction.Tickets.ForceExpiry"))
			{
				string ticketForceExpiry = nodeRoot.Tags["ClientAction.Tickets.ForceExpiry"];
				ticketForceExpiry = ticketForceExpiry.TrimStart('"').TrimEnd('"');
				// Pipe-separated IDs. Each one found in NodeStore is passed to
				// ActivateClientTicket with an empty parameter set and true, and unknown IDs are
				// skipped. A node that is not a Voucher makes the cast throw.
				string[] ticketsForceExpiry = ticketForceExpiry.Split('|');
				foreach (string s in ticketsForceExpiry) {
					Node.Voucher ticket = (Node.Voucher)NodeStore.NodeWithID(s);
					if (ticket != null) {
						Dictionary<string, string> dictParams = new Dictionary<string, string>();
						Utilities.ActivateClientTicket (CurrentActivity, ticket, dictParams, true);
					}
				}
			}

			if (nodeRoot.Tags.ContainsKey("ClientAction.Session.Reset"))
			{
				// The node's Name is stored in ClientActions.SessionDisplayMsg before each session
				// call, so the call can read it.
				ClientActions.SessionDisplayMsg = nodeRoot.Name;
				activity.SessionReset();
			}

			if (nodeRoot.Tags.ContainsKey("ClientAction.Session.ResetVouchers"))
			{
				ClientActions.SessionDisplayMsg = nodeRoot.Name;
				activity.SessionResetVouchers();
			}

			if (nodeRoot.Tags.ContainsKey("ClientAction.Session.ExpireVouchers"))
			{
				ClientActions.SessionDisplayMsg = nodeRoot.Name;
				activity.SessionExpireVouchers(nodeRoot.Tags["ClientAction.Session.ExpireVouchers"]);
			}

			// Clears both the in-memory header and the stored AuthToken setting.
			if (nodeRoot.Tags.ContainsKey("ClientAction.Session.Logout")){
				this.RuntimeAuthHeader = string.Empty;
				Settings.SaveSetting(this, "AuthToken", string.Empty);
			}

			if (nodeRoot.Tags.ContainsKey("ClientAction.Controls.ReEnableControl")) {
				ControlsToReEnableByClientAction.Add (nodeRoot.Tags ["ClientAction.Controls.ReEnableControl"]);
			}

			// Any form values we receive, set them in the form to make dynamic age policies possible
			foreach(KeyValuePair<string, string> kvp in nodeRoot.GetAllTags())
			{
				// Each tag named ClientAction.Forms.SetValue followed by a key writes its value
				// under the text after the last dot. For example, ClientAction.Forms.SetValue.age
				// with value 17 sets FormValues["age"] to "17", overwriting any earlier value.
				if (kvp.Key.StartsWith("ClientAction.Forms.SetValue"))
				{
					string fullstring = kvp.Key;
					int pos = fullstring.LastIndexOf('.');
					string key = fullstring.Substring(pos + 1);
					string val = kvp.Value;
					FormValues[key] = val;
				}
			}

			if (nodeRoot.Tags.ContainsKey("ClientAction.View.Refresh"))
			{
				activity.RefreshView();
			}

			if (nodeRoot.Tags.ContainsKey("ClientAction.ShowMessage.Toast"))
			{
				activity.ShowToast(nodeRoot.Tags["ClientAction.ShowMessage.Toast"]);
			}

			if (nodeRoot.Tags.ContainsKey("ClientAction.ShowMessage.Alert"))
			{
				activity.ShowDialog(Localisation.GetStringWithKey("Information"), nodeRoot.Tags["ClientAction.ShowMessage.Alert"], true);
			}

			if (nodeRoot.Tags.ContainsKey("ClientAction.ShowTicketUnlockRequest"))
			{
				var tagValue = nodeRoot.Tags["ClientAction.ShowTicketUnlockRequest"];
				// Exactly "1" turns the unlock prompt on; any other value, including a quoted "1",
				// turns it off.
				if (tagValue == "1") {
					ShowSemiAutomatedTicketUnlock = true;
				} else {
					ShowSemiAutomatedTicketUnlock = false;
				}
			}

			// The bucket ID is the text after the last dot, so ClientAction.Bucket.Populate.B1
			// fills bucket B1. The first node parsed from the value is skipped, and only the rest
			// are added.
			foreach(KeyValuePair<string, string> kvp in nodeRoot.GetAllTags()) {
				if (kvp.Key.StartsWith ("ClientAction.Bucket.Populate") && !calledByActivityOnCreate)
				{
					string fullstring = kvp.Key;
					int pos = fullstring.LastIndexOf('.');
					string bucketID = fullstring.Substring(pos + 1);
					List<INode> clientDefinedNodesToAdd = NodeFactory.FromJson (kvp.Value).ToList ();
					Bucket.PopulateBucket (this, bucketID, clientDefinedNodesToAdd.Skip(1).ToList());
					System.Console.WriteLine (clientDefinedNodesToAdd.Count);

				}
			}

			if (nodeRoot.Tags.ContainsKey("ClientAction.SMSTrigger.Add"))
			{
				string dataStr = nodeRoot.Tags["ClientAction.SMSTrigger.Add"];
				// Expects a flat JSON object. The keys ID, Filter, TargetUri and ProgressCaption
				// are read, Filter is URL-decoded, other keys are ignored, and missing ones stay
				// empty.
				Dictionary<string, string> data = JsonConvert.DeserializeObject<Dictionary<string, string>>(dataStr);
				string id = string.Empty;
				string filter = string.Empty;
				string targetUri = string.Empty;
				string progressCaption = string.Empty;
				foreach (KeyValuePair<string, string> kvp in data) {
					if (kvp.Key == "ID") {
						id = kvp.Value;
					}
					if (kvp.Key == "Filter") {
						filter = WebUtility.UrlDecode(kvp.Value);
					}
					if (kvp.Key == "TargetUri") {
						targetUri = kvp.Value;
					}
					if (kvp.Key == "ProgressCaption") {
						progressCaption = kvp.Value;
					}
				}

				// On API 23 and later the SMS permission is requested when it is missing, but the
				// trigger is stored either way. The receiver object is created once and reused.
				if (((int)Android.OS.Build.VERSION.SdkInt) >= 23) {
					Base_ActionBarActivity currentAct = (Base_ActionBarActivity)CurrentActivity;
					if (Android.Support.V4.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.ReceiveSms) != Permission.Granted) {
						currentAct.RequestSMSPermission();
					}
				}

				Tuple<string,string,string,string> tuple = new Tuple<string, string, string, string> (id, filter, targetUri, progressCaption);
				listSMSTriggers.Add (tuple);
				if (smsReceiver == null) {
					smsReceiver = new SMSReceiver ();
				}
			}
			if (nodeRoot.Tags.ContainsKey("ClientAction.SMSTrigger.Remove"))
			{
				// Removes every trigger whose ID equals the tag value.
				listSMSTriggers.RemoveAll (item => item.Item1 == nodeRoot.Tags["ClientAction.SMSTrigger.Remove"]);
			}
		}

		/// <summary>
		/// The order matters: session data is reset, all nodes are deleted, the new nodes are
		/// stored, and only then is the user logged out.
		/// </summary>
		public async void HandleClientAction_Navigate_LogOutUser(ICoreActivity _activity, IEnumerable<INode> _listNodes)
		{
			// Using Task.run here will cause a Core.SQLiteAccess.SQLiteConnectionInUseException
			ABS_Browser_Activity act = (ABS_Browser_Activity) _activity;
			await act.ResetSessionData();
			act.NodeStore.DeleteAllNodes(true);
			await _activity.NodeStore.Add (_listNodes, false, false, false, true);
			act.LogOutUser ();
		}

		/// <summary>
		/// Acts only when the first node carries ReplaceRoot with the value 1. Its ID becomes the
		/// stored BrandContent, the store is wiped and refilled with the given nodes, and
		/// ClientActions.ReplaceRoot is raised.
		/// </summary>
		public async void HandleClientAction_ReplaceRoot(ICoreActivity _activity, IEnumerable<INode> _listNodes)
		{
			INode nodeRoot = _listNodes.First ();
			if (nodeRoot.Tags.ContainsKey ("ClientAction.Navigate.ReplaceRoot")) {
				var tagValue = nodeRoot.Tags ["ClientAction.Navigate.ReplaceRoot"];
				if (tagValue == "1") {
					Core.Settings.SaveSetting(Android.App.Application.Context, "BrandContent", nodeRoot.ID);
					_activity.NodeStore.DeleteAllNodes(true);
					await _activity.NodeStore.Add(_listNodes, false, false, false, true);
					ClientActions.ReplaceRoot = true;
				}
			}
		}

		/// <summary>
		/// Replaces the stored nodes and sets both ClientActions.ReturnToRootAndRefresh and
		/// ReturnToRoot. Finishing the current activity is optional, so a caller that is already
		/// closing can skip it.
		/// </summary>
		public async void HandleClientAction_ReturnToRootAndRefresh(ICoreActivity _activity, IEnumerable<INode> _listNodes, bool finishCurrentActivity = true)
		{
			ClientActions.ReturnToRootAndRefresh = true;

			_activity.NodeStore.DeleteAllNodes(false);
			await _activity.NodeStore.Add(_listNodes, false, false, false, true);
			ReturnToRoot = true;
			if (finishCurrentActivity) {
				CurrentActivity.Finish ();
			}
		}

		/// <summary>
		/// Empty values are ignored, so they cannot clear an earlier setting.
		/// </summary>
		public void HandleClientConfig (INode nodeRoot) {
			if (nodeRoot.HasTags() && nodeRoot.Tags.ContainsKey ("ClientConfig.DisableBucketActions") && nodeRoot.Tags ["ClientConfig.DisableBucketActions"] != string.Empty) {
				DisableBucketSubmission = nodeRoot.Tags ["ClientConfig.DisableBucketActions"];
			}
		}
		#endregion

		#region Methods
		/// <summary>
		/// A stored DeviceGUID is never replaced here. Without one, the Android ID and the build
		/// serial are concatenated, each left empty if reading it throws; if both are empty, a
		/// random GUID is used instead. The result is persisted, so later launches keep it.
		/// </summary>
		public void RenewDeviceID()
		{
			if (string.IsNullOrEmpty(DeviceGUID))
			{
				string strDeviceId = string.Empty;
				string strSerialNumber = string.Empty;
				try{
					// Android ID - unreliable
					strDeviceId = Android.Provider.Settings.Secure.GetString(this.ApplicationContext.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
				}
				catch(Exception){
				}

				try{
					// Hardware ID - unreliable
					strSerialNumber = Android.OS.Build.Serial;
				}
				catch(Exception){
				}

				string unreliableGuid = strDeviceId + strSerialNumber;
				if (!string.IsNullOrEmpty (unreliableGuid)) {
					DeviceGUID = unreliableGuid;
				} else {
					DeviceGUID = System.Guid.NewGuid().ToString();
				}
				Utilities.ConsoleLog("renewed device ID: " + DeviceGUID);
			}

			// Runtime device GUID is used to spoof device ID if running from IDE on device
			if (string.IsNullOrEmpty(RuntimeDeviceGUID)) {
				RuntimeDeviceGUID = DeviceGUID;
			}
		}


		/// <summary>
		/// AppIsExitting is set first so other code can see the shutdown. From API 16 the whole
		/// task is finished with FinishAffinity and the process is killed. Older versions reset the
		/// idle count, finish each tracked activity and then kill the process. Every step swallows
		/// its own errors.
		/// </summary>
		public void KillAppAndProcess()
		{
			AppIsExitting = true;
			if ((int)Android.OS.Build.VERSION.SdkInt >= 16){
				try
				{
					CurrentActivity.FinishAffinity();
					var pid = Android.OS.Process.MyPid();
					Android.OS.Process.KillProcess(pid);
				}
				catch {
				}
			} else {
				// else close all activities
				try
				{
					ResetAppIdleCount();
					Utilities.ConsoleLog ("ActivityReferenceTracker count: " + ActivityReferenceTracker.Count);
					foreach (ICoreActivity activity in ActivityReferenceTracker) {
						if (activity != null) {
							activity.FinishActivity ();
						}
					}
					ActivityReferenceTracker.Clear ();
					Utilities.ConsoleLog ("ActivityReferenceTracker count: " + ActivityReferenceTracker.Count);
				}
				catch (Exception e) {
					Utilities.ConsoleLog ("error closing activities:" + e);
				}

				// then kill app process
				try
				{
					var pid = Android.OS.Process.MyPid();
					Android.OS.Process.KillProcess(pid);
				}
				catch (Exception e) {
					Utilities.ConsoleLog ("error killing process:" + e);
				}
			}
		}


		public void ResetAppIdleCount()
		{
			AppIdleCount = 0;
		}

		public int AppIdleCount = 0;
		public int AppCheckInCounter = 0;
		public bool CheckIn_ShowWarning = false;
		public bool CheckIn_BlockSession = false;

		/// <summary>
		/// Runs once a minute on a timer thread. While the current activity is paused, AppIdleCount
		/// is checked and then grows. With AppIdleTimeout 5, the checks see counts 0 to 5 without
		/// effect, and the seventh paused tick, seeing 6, kills the app. In the foreground the idle
		/// count resets and a check-in is sent on every 15th foreground tick; that counter is never
		/// reset.
		/// </summary>
		private void AppTimer_Tick(object sender, System.Timers.ElapsedEventArgs e)
		{
			ICoreActivity activity = (ICoreActivity)CurrentActivity;
			if (activity.activityIsPaused) {
				if (AppIdleTimeout.HasValue) {
					Utilities.ConsoleLog("Activity is paused (app backgrounded)");
					if (AppIdleTimeout.HasValue && AppIdleCount > AppIdleTimeout.Value) {
						Utilities.ConsoleLog("App idle for " + AppIdleTimeout + " minutes - closing app");
						KillAppAndProcess();
					} else {
						Utilities.ConsoleLog("App is idle - app.AppIdleCount: " + AppIdleCount + " | app.AppIdleTimeout: " + AppIdleTimeout);
					}
				}
				AppIdleCount++;
			} else {
				ResetAppIdleCount();
				AppCheckInCounter++;
				Utilities.ConsoleLog(AppCheckInCounter);
				if (AppCheckInCounter % 15 == 0) {
					Communications.CheckInAsync(CurrentActivity, false, false);
				}
			}

			// The voucher refresh runs only for a foreground ABS_Browser_Activity whose
			// activityHasIteratedNodesToRefresh is set. Other activity types fail the cast, and
			// the catch skips them.
			try {
				if (!activity.activityIsPaused) {
					ABS_Browser_Activity browserActivity = (ABS_Browser_Activity)CurrentActivity;
					if (browserActivity.activityHasIteratedNodesToRefresh) {
						NodeFactory.FetchAndStoreVouchers(browserActivity, ((CoreApplication)browserActivity.Application).NodeStore, browserActivity.OnTicketDownloadComplete, false, null);
					}
				}
			} catch {
			}

			// Starts the send service from a new thread on every tick while cached events remain
			// and the device is online.
			if (EnableBeaconsAndRegions && CachedRegisterRegionEvents.Count > 0 && Utilities.DeviceIsConnected(this) == Utilities.DeviceConnectionStatus.Connected) {
				try {
					Thread sendCachedEventsThread = new Thread(() => {
						StartService(new Intent(this, typeof(SendCachedRegisterRegionEventsService)));
					});
					sendCachedEventsThread.Start();
				} catch {
				}
			}
		}

		/// <summary>
		/// Wraps back to 1 once the value passes 256*256*256-1 = 16777215, so IDs stay between 1
		/// and 16777215 and are never 0.
		/// </summary>
		public int GenerateViewId()
		{
			NextGeneratedViewId ++;
			if (NextGeneratedViewId > (256 * 256 * 256 - 1))
			{
				NextGeneratedViewId = 1;
			}
			
			return NextGeneratedViewId;
		}

		/// <summary>
		/// Each call creates a new one-shot two-second timer. If it elapses before
		/// StopActivityTransitionTimer runs, WasInBackground becomes true.
		/// </summary>
		public void StartActivityTransitionTimer() {
			ActivityTransitionTimer = new System.Timers.Timer(MAX_ACTIVITY_TRANSITION_TIME_MS);
			ActivityTransitionTimer.AutoReset = false;
			ActivityTransitionTimer.Start();
			ActivityTransitionTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnActivityTransitionTimeout);
		}

		private void OnActivityTransitionTimeout(object sender, System.Timers.ElapsedEventArgs e) {
			WasInBackground = true;
		}

		/// <summary>
		/// Stops and disposes the current timer, and clears WasInBackground even when no timer
		/// exists.
		/// </summary>
		public void StopActivityTransitionTimer() {
			try{
				if (ActivityTransitionTimer != null){
					ActivityTransitionTimer.Stop();
					ActivityTransitionTimer.Dispose();
				}
				WasInBackground = false;
			}
			catch {}
		}
		#endregion

		#region Server Launch Login

		/// <summary>
		/// Only showvoucherlisting is recognised. It opens the ticket wallet as a new task, passing
		/// the current browser activity's root node ID and the flag to check for new tickets. Any
		/// other action does nothing.
		/// </summary>
		public void ProcessPostLoginInternalAction (string action) {
			switch (action) {
			case "showvoucherlisting":
				Intent intentVoucherActivity = new Intent();
				intentVoucherActivity.SetClass(this,typeof(TicketWalletActivity));
				intentVoucherActivity.AddFlags(ActivityFlags.NewTask);
				ABS_Browser_Activity parentActivity = (ABS_Browser_Activity) CurrentActivity;
				intentVoucherActivity.PutExtra("LaunchActivityNodeID", parentActivity.nodeRoot.ID);
				intentVoucherActivity.PutExtra("CheckForNewTickets", "true");
				this.StartActivity(intentVoucherActivity);
				break;
			default:
				break;
			}
		}

		public void ProcessPendingInternalAction () {
			string action = PendingInternalAction;
			PendingInternalAction = string.Empty;
			if (action.StartsWith ("internal://part")) {
				string uri = action.Substring (16, action.Length - 16);
				uri = "part://" + uri;
				Dictionary<string,string> actionDict = new Dictionary<string, string> () {
					{ "InitType", "Query" },
					{ "Query" , uri },
					{ "ProgressCaption" , Localisation.GetStringWithKey ("PleaseWait") }
				};
				NavigationProcessor.GetNodeIDForNavAction (actionDict, (ICoreActivity)CurrentActivity, (strNodeID) => {

					CurrentActivity.RunOnUiThread(() => {
						Intent intent = new Intent();
						intent.SetClass(this,typeof(ABS_Browser_Activity));
						intent.PutExtra("NodeID", strNodeID);
						intent.AddFlags(ActivityFlags.NewTask);
						this.StartActivity(intent);
					});
				});
			}

		}
		#endregion

		#region Beacon+Region Monitoring

		// Beacons
		public BeaconManager beaconManager;
		public RangeNotifier rangeNotifier;
		private AltBeaconOrg.BoundBeacon.Region tagRegion;
		private AltBeaconOrg.BoundBeacon.Region emptyRegion;
		public bool beaconsAndroidVersionOk;
		public bool bluetoothOn;
		public bool bluetoothNotAvailable;

		// Geofences
		public bool geofencingAvailable;

		// Beacon + Geofence Monitoring
		private BackgroundPowerSaver backgroundPowerSaver;

		/// <summary>
		/// Regions to watch, from the server or from its cached copy. listTrackedBeacons and
		/// dictTrackedGeofences hold what the device is currently inside, which
		/// GenerateC3InRegionsHTTPHeader reports.
		/// </summary>
		public List<MonitorRegion> listMonitorRegions;
		public List<TrackedBeacon> listTrackedBeacons;
		private readonly object trackedBeaconsLock = new object();
		/// <summary>
		/// Maps a geofence request ID to the UTC time of its last enter event.
		/// </summary>
		public Dictionary<string, DateTime> dictTrackedGeofences;

		private async Task RetrieveRegionsToMonitor() {
			try {
				await Task.Run(() => RetrieveRegionsToMonitorAsync());
			}
			catch {
			}
		}

		/// <summary>
		/// When offline, the last cached region JSON is loaded from the app data folder if the file
		/// exists; when online, the regions come from the server. Both paths end in
		/// OnGetRegionsForMonitoringComplete.
		/// </summary>
		private void RetrieveRegionsToMonitorAsync() {
			if (Utilities.DeviceIsConnected(this) != Utilities.DeviceConnectionStatus.Connected) {
				string json = string.Empty;
				try {
					var documentsDirectory = System.Environment.GetFolderPath (System.Environment.SpecialFolder.ApplicationData);
					string filePath = System.IO.Path.Combine (documentsDirectory, "RegionsForMonitoring.json");
					if (File.Exists(filePath)) {
						using (StreamReader reader = new StreamReader(filePath)) {
							json = reader.ReadToEnd();
						}
					}
				} catch {
				}
				if (!string.IsNullOrEmpty(json)) {
					OnGetRegionsForMonitoringComplete(json);
				}
			} else {
				Communications.GetRegionsForMonitoring(this, OnGetRegionsForMonitoringComplete, null);
			}
		}

		/// <summary>
		/// Replaces the region list and rewrites the cache, even when the JSON came from the cache.
		/// Region types are compared case-insensitively. Any beacon region configures AltBeacon,
		/// and any geofence region starts GeofencingService.
		/// </summary>
		public void OnGetRegionsForMonitoringComplete ( string json ) {
			listMonitorRegions = JsonConvert.DeserializeObject<List<MonitorRegion>>(json);
			CacheRegionsForMonitoring (json);
			int cntBeacons = listMonitorRegions.Where (region => region.type.ToLowerInvariant () == "beacon").Count ();
			int cntGeofences = listMonitorRegions.Where (region => region.type.ToLowerInvariant () == "geofence").Count ();
			if (cntBeacons > 0) {
				ConfigureBeacons ();
			}
			if (cntGeofences > 0) {
				this.StartService(new Intent(this, typeof(GeofencingService)));
			}
		}

		public void CacheRegionsForMonitoring (string json) {
			var documentsDirectory = System.Environment.GetFolderPath (System.Environment.SpecialFolder.ApplicationData);
			string filePath = System.IO.Path.Combine (documentsDirectory, "RegionsForMonitoring.json");
			// Passing false overwrites the file on each write instead of appending to it.
			using (StreamWriter writer = new StreamWriter(filePath, false)) {
				writer.WriteLine(json);
			}
		}


		#region Beacons

		/// <summary>
		/// Called by AltBeacon once the bind in ConfigureBeacons completes. The pause between scans
		/// is 5 seconds in the foreground and 30 seconds in the background, given in milliseconds.
		/// Ranging runs in two regions: one restricted to a single UUID and one with no
		/// identifiers, which matches every parsed beacon.
		/// </summary>
		public void OnBeaconServiceConnect()
		{

			beaconManager.SetForegroundBetweenScanPeriod(5 * 1000);
			beaconManager.SetBackgroundBetweenScanPeriod(30 * 1000);
			beaconManager.SetRangeNotifier(rangeNotifier);

			tagRegion = new AltBeaconOrg.BoundBeacon.Region("myUniqueBeaconId", Identifier.Parse("2F234454-CF6D-4A0F-ADF2-F4911BA9FFA6"), null, null);
			emptyRegion = new AltBeaconOrg.BoundBeacon.Region("myEmptyBeaconId", null, null, null);
			beaconManager.StartRangingBeaconsInRegion(tagRegion);
			beaconManager.StartRangingBeaconsInRegion(emptyRegion);
		}

		/// <summary>
		/// The parser is added before Bind, so the service starts with it, and the ranging handler
		/// is attached to the notifier created in OnCreate. That notifier exists only when beacons
		/// and regions are enabled. Any failure is swallowed, which leaves beacons inactive.
		/// </summary>
		public void ConfigureBeacons(){
			try {
				beaconManager = BeaconManager.GetInstanceForApplication(this);
				var parser = new BeaconParser();
				parser.SetBeaconLayout("m:2-3=0215,i:4-19,i:20-21,i:22-23,p:24-24");
				beaconManager.BeaconParsers.Add(parser);
				beaconManager.Bind(this);

				rangeNotifier.DidRangeBeaconsInRegionComplete += RangingBeaconsInRegion;
				backgroundPowerSaver = new BackgroundPowerSaver(this);
			}
			catch {
			}
		}

		public async void RangingBeaconsInRegion(object sender, RangeEventArgs e)
		{
			await Task.Run(() => { lock (trackedBeaconsLock) { RangingBeaconsInRegionAsync(e); } });
		}

		/// <summary>
		/// Beacons are handled nearest first, and each match adds or refreshes a TrackedBeacon.
		/// Afterwards, any tracked beacon not seen for more than 60 seconds is reported as exited
		/// and removed. Exits are collected first and removed afterwards, so the list is not
		/// changed while it is being iterated.
		/// </summary>
		private void RangingBeaconsInRegionAsync(RangeEventArgs e)
		{
			List<Beacon> rangedBeacons = new List<Beacon>();
			foreach (Beacon beacon in e.Beacons) {
				rangedBeacons.Add(beacon);
			}
			List<Beacon> sortedBeacons = rangedBeacons.OrderBy(b => b.Distance).ToList();

			try {
				sortedBeacons.ForEach(ProcessRangedBeacon);

				List<TrackedBeacon> exitedBeacons = new List<TrackedBeacon>();
				foreach (TrackedBeacon trackedBeacon in listTrackedBeacons) {
					if (trackedBeacon.timeStampLastSeen.CompareTo(DateTime.UtcNow.AddSeconds(-60)) < 0) {
						MonitoredBeaconExited(trackedBeacon);
						exitedBeacons.Add(trackedBeacon);
					}
				}
				if (exitedBeacons.Count > 0) {
					exitedBeacons.ForEach(RemoveTrackedBeacon);
				}
			} catch {
			}
		}

		/// <summary>
		/// A region always needs a UUID match, compared case-insensitively. With both major and
		/// minor set, both must match; major alone matches any minor; neither matches every beacon
		/// with that UUID; minor without major matches nothing. The tracked ID is uuid|major|minor.
		/// A new ID reports an enter event, while a known one is replaced by a copy with a fresh
		/// timestamp and the region that just matched.
		/// </summary>
		private void ProcessRangedBeacon(Beacon availableBeacon)
		{
			if (listMonitorRegions.Count > 0) {
				foreach (MonitorRegion monitorRegion in listMonitorRegions) {
					bool matchMajorAndMinor = !string.IsNullOrEmpty(monitorRegion.major) && !string.IsNullOrEmpty(monitorRegion.minor);
					bool matchMajorOnly = !string.IsNullOrEmpty(monitorRegion.major) && string.IsNullOrEmpty(monitorRegion.minor);
					bool matchUuidOnly = string.IsNullOrEmpty(monitorRegion.major) && string.IsNullOrEmpty(monitorRegion.minor);

					if (!string.IsNullOrEmpty(monitorRegion.uuid) && availableBeacon.Id1.ToString().ToLowerInvariant() == monitorRegion.uuid.ToLowerInvariant()) {
						bool isMatch = false;
						if (matchMajorAndMinor) {
							if (availableBeacon.Id2.ToString().ToLowerInvariant() == monitorRegion.major.ToLowerInvariant() && availableBeacon.Id3.ToString().ToLowerInvariant() == monitorRegion.minor.ToLowerInvariant()) {
								isMatch = true;
							}
						} else if (matchMajorOnly) {
							if (availableBeacon.Id2.ToString().ToLowerInvariant() == monitorRegion.major.ToLowerInvariant()) {
								isMatch = true;
							}
						} else if (matchUuidOnly) {
							isMatch = true;
						}

						if (isMatch) {
							string trackedBeaconID = availableBeacon.Id1 + "|" + availableBeacon.Id2 + "|" + availableBeacon.Id3;
							bool alreadyTracked = listTrackedBeacons.Any(beacon => beacon.id == trackedBeaconID);
							if (!alreadyTracked) {
								TrackedBeacon newTrackedBeacon = new TrackedBeacon(trackedBeaconID, monitorRegion, availableBeacon, DateTime.UtcNow);
								listTrackedBeacons.Add(newTrackedBeacon);
								MonitoredBeaconAdded(newTrackedBeacon);
							} else {
								TrackedBeacon existingTrackedBeacon = listTrackedBeacons.FirstOrDefault(b => b.id == trackedBeaconID);
								listTrackedBeacons.Remove(existingTrackedBeacon);
								TrackedBeacon refreshedTrackedBeacon = new TrackedBeacon(trackedBeaconID, monitorRegion, availableBeacon, DateTime.UtcNow);
								listTrackedBeacons.Add(refreshedTrackedBeacon);
							}
						}
					}
				}
			}
		}

		private void RemoveTrackedBeacon(TrackedBeacon beaconToRemove)
		{
			listTrackedBeacons.Remove(beaconToRemove);
		}

		/// <summary>
		/// When ShowDevMenu is on, a toast is shown as well. The server event is sent in every
		/// case, and its callback passes the returned nodes to BuildNotification.
		/// </summary>
		public void MonitoredBeaconAdded(TrackedBeacon trackedBeacon) {
			if (ShowDevMenu == true) {
				CurrentActivity.RunOnUiThread(() => {
					Toast.MakeText(this, "Monitored Beacon Added!: " + trackedBeacon.id, ToastLength.Short).Show();
				});
			}
			Communications.RegisterRegionEvent (this, (nodes) => {
				BuildNotification(nodes);
			}, "enter", DateTime.UtcNow.ToString("u"), trackedBeacon.monitorRegion.id, trackedBeacon.beacon.Id1.ToString(), trackedBeacon.beacon.Id2.ToString(), trackedBeacon.beacon.Id3.ToString(), "beacon");
		}

		/// <summary>
		/// Works like MonitoredBeaconAdded, but sends the event type exit.
		/// </summary>
		public void MonitoredBeaconExited(TrackedBeacon trackedBeacon) {
			if (ShowDevMenu == true) {
				CurrentActivity.RunOnUiThread(() => {
					Toast.MakeText(this, "Monitored Beacon Exited!: " + trackedBeacon.id, ToastLength.Short).Show();
				});
			}
			Communications.RegisterRegionEvent (this, (nodes) => {
				BuildNotification(nodes);
			}, "exit", DateTime.UtcNow.ToString("u"), trackedBeacon.monitorRegion.id, trackedBeacon.beacon.Id1.ToString(), trackedBeacon.beacon.Id2.ToString(), trackedBeacon.beacon.Id3.ToString(), "beacon");
		}

		public class Location {
			public double latitude { get; set; }
			public double longitude { get; set; }
		}

		/// <summary>
		/// Deserialised from the region JSON. type is compared case-insensitively with beacon and
		/// geofence, and uuid, major and minor drive matching in ProcessRangedBeacon.
		/// </summary>
		public class MonitorRegion {
			public string id { get; set; }
			public string type { get; set; }
			public Location location { get; set; }
			public float radius { get; set; }
			public string uuid { get; set; }
			public string major { get; set; }
			public string minor { get; set; }
		}

		public class TrackedBeacon {
			public TrackedBeacon (string _id, MonitorRegion _monitorRegion, Beacon _beacon, DateTime _timeStampLastSeen) {
				id = _id;
				monitorRegion = _monitorRegion;
				beacon = _beacon;
				timeStampLastSeen = _timeStampLastSeen;
			}
			public string id { get; set; }
			public MonitorRegion monitorRegion { get; set; }
			public Beacon beacon { get; set; }
			public DateTime timeStampLastSeen { get; set; }
		}
		#endregion
		#region Geofences

		/// <summary>
		/// An enter event records the UTC time under the geofence request ID, and an exit event
		/// removes it; any other event type is only reported. The event is always sent with null
		/// beacon IDs and the type region.
		/// </summary>
		public void GeofenceTransition (IGeofence geofence, string eventType) {


			if (eventType == "enter") {
				dictTrackedGeofences[geofence.RequestId] = DateTime.UtcNow;
			} else if (eventType == "exit") {
				dictTrackedGeofences.Remove (geofence.RequestId);
			}

			if (ShowDevMenu == true) {
				CurrentActivity.RunOnUiThread(() => {
					Toast.MakeText(this, "Geofence " + geofence.RequestId + " has transitioned: " + eventType, ToastLength.Short).Show();
				});
			}
			Communications.RegisterRegionEvent (this, (nodes) => {
				BuildNotification(nodes);
			}, eventType, DateTime.UtcNow.ToString("u"), geofence.RequestId, null, null, null, "region");
		}

		#endregion
		#region Region Monitoring

		/// <summary>
		/// Acts only when the first node is a Node.Link. Its Uri opens ProgressActivity, its Name
		/// becomes the title, and a non-empty Subtitle becomes expandable text. Up to three further
		/// Link nodes become action buttons. Each PendingIntent gets a fresh request code from the
		/// atomic counter, so Android keeps them apart, and each carries the notification's ID as
		/// an extra.
		/// </summary>
		public void BuildNotification (IEnumerable<INode> nodes) {
			CoreApplication app = (CoreApplication) Android.App.Application.Context;

			Android.OS.Bundle dict = new Android.OS.Bundle();

			if (nodes.First().Type == "Node.Link") {
				Node.Link nodeLink = (Node.Link)nodes.First();
				int notificationID = AndroidAtomicIntegerSingleton.getID ();
				Intent intent = new Intent(this, typeof(ProgressActivity));
				intent.PutExtra("PartUri", nodeLink.Uri);
				intent.PutExtra("NotificationID", notificationID.ToString());
				int requestCode = AndroidAtomicIntegerSingleton.getID ();
				// OneShot lets the main tap intent fire only once.
				PendingIntent contentIntent = PendingIntent.GetActivity (this, requestCode, intent, PendingIntentFlags.OneShot);

				var avector = BitmapFactory.DecodeResource(Resources, Resource.Drawable.QualaNex_Logo_BlueBackground);

				var builder = new NotificationCompat.Builder(this)
					.SetAutoCancel(true)
					.SetContentIntent(contentIntent)
					.SetContentTitle(nodes.First().Name)
					.SetLargeIcon(avector)
					.SetSmallIcon(Resource.Drawable.nui_placeholder_white);
				if (!String.IsNullOrEmpty (nodes.First().Subtitle)) {
					var textStyle = new NotificationCompat.BigTextStyle();
					textStyle.BigText(nodes.First().Subtitle);
					builder.SetStyle (textStyle);
				}
				builder.SetPriority((int)NotificationPriority.High);

				if ((int)Android.OS.Build.VERSION.SdkInt >= 21) {
					builder.SetVisibility((int)NotificationVisibility.Public);
				}

				// Excludes the first node by reference and caps the actions at three.
				List<INode> listNodeChildren = nodes.Where (node => node != nodes.First() && node.Type == "Node.Link" ).Take (3).ToList ();
				int index = 0;

				listNodeChildren.ForEach (child => {
					Node.Link nodeLinkChild = (Node.Link)child;
					Intent childIntent = new Intent(this, typeof(ProgressActivity));
					childIntent.PutExtra("PartUri", nodeLinkChild.Uri);
					childIntent.PutExtra("NotificationID", notificationID.ToString());
					int childRequestCode = AndroidAtomicIntegerSingleton.getID ();
					childIntent.SetFlags(ActivityFlags.SingleTop);
					PendingIntent childContentIntent = PendingIntent.GetActivity (this, childRequestCode, childIntent, PendingIntentFlags.UpdateCurrent);
					int actionResourceId = Resource.Drawable.action_settings_search_button;
					builder.AddAction(actionResourceId, nodeLinkChild.Name, childContentIntent);
					index++;
				});

				NotificationManager notificationManager =
					(NotificationManager) GetSystemService(Context.NotificationService);
				Android.App.Notification notification = builder.Build();
				// Sets the defaults to vibrate only, replacing any other defaults.
				notification.Defaults = NotificationDefaults.Vibrate;
				notificationManager.Notify(notificationID, notification);
			}

		}
		#endregion
		#endregion

		/// <summary>
		/// Builds a compact JSON array of the beacons and geofences the device is currently inside,
		/// or an empty string when there are none or building fails. With one beacon and one
		/// geofence it gives
		/// [{"uuid":"U","id":"R1","ma":"1","mi":"2","t":"beacon"},{"id":"G1","t":"region"}]. Values
		/// are appended without escaping.
		/// </summary>
		public string GenerateC3InRegionsHTTPHeader() {

			StringBuilder sb = new StringBuilder ();

			StringBuilder jsonBeaconSB = new StringBuilder ();
			StringBuilder jsonRegionSB = new StringBuilder ();
			bool builtBeacons = false;
			bool builtRegions = false;

			try {
				if (listTrackedBeacons != null && listTrackedBeacons.Count > 0) {
					lock (trackedBeaconsLock) {
						listTrackedBeacons.ForEach(b => {
							jsonBeaconSB.Append("{");
							jsonBeaconSB.Append("\"uuid\":\"");jsonBeaconSB.Append(b.beacon.Id1);
							jsonBeaconSB.Append("\",\"id\":\"");jsonBeaconSB.Append(b.monitorRegion.id);
							jsonBeaconSB.Append("\",\"ma\":\"");jsonBeaconSB.Append(b.beacon.Id2);
							jsonBeaconSB.Append("\",\"mi\":\"");jsonBeaconSB.Append(b.beacon.Id3);
							jsonBeaconSB.Append("\",\"t\":\"");jsonBeaconSB.Append("beacon");
							jsonBeaconSB.Append("\"},");
						});
					}
				}

				string jsonBeaconString = jsonBeaconSB.ToString ();
				if (!string.IsNullOrEmpty (jsonBeaconString)) {
					builtBeacons = true;
					// Drops the trailing comma left by the last entry.
					jsonBeaconString = jsonBeaconString.Remove (jsonBeaconString.Length - 1);
				}

				if (dictTrackedGeofences != null && dictTrackedGeofences.Count > 0) {
					dictTrackedGeofences.ForEach(r => {
						jsonRegionSB.Append("{");
						jsonRegionSB.Append("\"id\":\"");jsonRegionSB.Append(r.Key);
						jsonRegionSB.Append("\",\"t\":\"");jsonRegionSB.Append("region");
						jsonRegionSB.Append("\"},");
					});
				}

				string jsonRegionString = jsonRegionSB.ToString ();
				if (!string.IsNullOrEmpty (jsonRegionString)) {
					builtRegions = true;
					jsonRegionString = jsonRegionString.Remove (jsonRegionString.Length - 1);
				}

				// Beacons come first, a comma joins the two parts only when both exist, and the
				// brackets are added only if something was built.
				if (builtBeacons || builtRegions) { sb.Append ("["); }
				if (builtBeacons) { sb.Append (jsonBeaconString); }
				if (builtBeacons && builtRegions) { sb.Append ("," ); }
				if (builtRegions) { sb.Append (jsonRegionString); }
				if (builtBeacons || builtRegions) { sb.Append ("]"); }
			} catch {
				return string.Empty;
			}

			if (!string.IsNullOrEmpty(sb.ToString())) {
				return sb.ToString ();
			}
			return string.Empty;
		}

		public Dictionary<string, Typeface> dictTypeFaces = new Dictionary<string, Typeface> ();

		/// <summary>
		/// Caches typefaces by asset name. A failed load returns null and is not cached, so the
		/// next call tries again.
		/// </summary>
		public Typeface GetTypeFace(Context context, string strFontName){

			if (dictTypeFaces == null){
				dictTypeFaces = new Dictionary<string, Typeface>();
			}

			if (dictTypeFaces.ContainsKey (strFontName)) {
				return dictTypeFaces [strFontName];
			}

			try{
				Typeface tf = Typeface.CreateFromAsset(context.Assets, strFontName);
				dictTypeFaces[strFontName] = tf; // cache
				return tf;
			}
			catch{
				// font not found
				return null;
			}
		}

		/// <summary>
		/// Shared bitmap cache keyed by string. Unlike the background drawable cache, Dispose does
		/// not clear it.
		/// </summary>
		private IDictionary<string, Bitmap> _dictBitmapCache = new Dictionary<string, Bitmap>();
		public IDictionary<string, Bitmap> BitmapCache { 
			get{ 
				return _dictBitmapCache;
			} 
		}
	}
}
