/*
 * Shows the web page named by the launching intent's "Uri" extra in a WebView with JavaScript and
 * geolocation enabled. The intent's "LinkJSRules" JSON is kept in a static field, so the nested
 * WebViewClient can run scripts on pages whose URL matches a rule. The start URI is kept the same
 * way, so the WebChromeClient can grant location without asking to pages on that same site. Links
 * starting with "internal" close the activity and leave the link in the application for other code
 * to act on. Most ICoreActivity members do nothing here.
 */
using System;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content.PM;
using Android.Webkit;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;
using Android.Graphics;

namespace Core
{
	[Activity (Label = "WebViewActivity", ScreenOrientation = ScreenOrientation.Portrait)]
	public class WebViewActivity : Activity, ICoreActivity
	{
		WebView webView;
		/// <summary>
		/// Static so the nested client classes, which hold no reference to the activity, can read
		/// it; each later launch overwrites both values.
		/// </summary>
		private static string linkJSRules = string.Empty;
		private static string startUri = string.Empty;

		string Core.ICoreActivity.GetString (int ResId)
		{
			return base.GetString (ResId);
		}

		protected override void OnCreate (Android.OS.Bundle bundle)
		{
			base.OnCreate (bundle);
			var app = (CoreApplication)Android.App.Application.Context;
			// StartInternalLink and the location prompt both reach the activity through
			// CurrentActivity, so it is set to this one here.
			app.CurrentActivity = this;

			SetContentView (Resource.Layout.webview_activity);
			webView = base.FindViewById<Android.Webkit.WebView> (Resource.Id.webview_activity_webview);

			webView.Settings.JavaScriptCanOpenWindowsAutomatically = true;
			webView.SetWebViewClient (new GeoWebViewClient ());
			webView.Settings.JavaScriptEnabled = true;
			webView.Settings.SetGeolocationEnabled (true);
			webView.SetWebChromeClient (new GeoWebChromeClient ());

			var strUri = this.Intent.GetStringExtra ("Uri");
			startUri = strUri;
			linkJSRules = this.Intent.GetStringExtra ("LinkJSRules");
			webView.LoadUrl (strUri);
		}

		public class GeoWebViewClient : WebViewClient
		{
			/// <summary>
			/// Every URL is handled here and true is returned: "internal" URLs go to
			/// StartInternalLink, and all others load in the same WebView.
			/// </summary>
			public override bool ShouldOverrideUrlLoading (WebView view, string url)
			{
				if (url.StartsWith ("internal")) {
					StartInternalLink (url);
				} else {
					view.LoadUrl (url);
				}
				return true;
			}

			public override void OnPageFinished (WebView view, string url)
			{
				// The rules are a JSON object mapping a regex pattern to a script. Every pattern
				// that matches the finished URL runs its script, so several scripts may run on one
				// page.
				if (!string.IsNullOrEmpty (linkJSRules)) {
					var _Rules = JsonConvert.DeserializeObject<Dictionary<string, string>> (linkJSRules);

					foreach (var rule in _Rules) {
						Regex r = new Regex (rule.Key);
						if (r.IsMatch (url)) {
							view.LoadUrl ("javascript:" + rule.Value);
						} else {
							Console.WriteLine ("no match");
						}
					}
				}
			}
		}

		public static void StartInternalLink (string internalLink)
		{
			var app = (CoreApplication)Application.Context;
			app.CurrentActivity.Finish ();
			app.PendingInternalAction = internalLink;
		}

		public class GeoWebChromeClient : WebChromeClient
		{
			/// <summary>
			/// Permission is granted without asking when the origin has the same scheme, host and
			/// port as the start URI, compared case-insensitively; otherwise a dialog asks the
			/// user. In each Invoke, the third argument false means the decision is not remembered.
			/// </summary>
			public override void OnGeolocationPermissionsShowPrompt (string origin, GeolocationPermissions.ICallback callback)
			{
				Uri start, requested;
				if (Uri.TryCreate (startUri, UriKind.Absolute, out start) && Uri.TryCreate (origin, UriKind.Absolute, out requested) &&
					Uri.Compare (start, requested, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0) {
					callback.Invoke (origin, true, false);
					return;
				}
				var app = (CoreApplication)Application.Context;
				var alert = new AlertDialog.Builder (app.CurrentActivity);
				alert.SetTitle (origin);
				alert.SetMessage (app.Localisation.GetStringWithKey ("LocationPermissionRationale"));
				alert.SetPositiveButton (app.Localisation.GetStringWithKey ("OK"), (sender, e) => callback.Invoke (origin, true, false));
				alert.SetNegativeButton (app.Localisation.GetStringWithKey ("Cancel"), (sender, e) => callback.Invoke (origin, false, false));
				AlertDialog dialog = alert.Create ();
				// Not cancelable, so back or an outside tap cannot close it without answering the
				// callback.
				dialog.SetCancelable (false);
				dialog.Show ();
			}
		}

		public override bool OnKeyDown (Android.Views.Keycode keyCode, Android.Views.KeyEvent e)
		{
			// Back steps through the page history first and leaves the activity only when there is
			// no earlier page.
			if (keyCode == Android.Views.Keycode.Back && webView.CanGoBack ()) {
				webView.GoBack ();
				return true;
			}
			return base.OnKeyDown (keyCode, e);
		}

		public NodeStore NodeStore {
			get {
				return ((CoreApplication)this.Application).NodeStore;
			}
		}

		/// <summary>
		/// No bitmap cache is kept for this activity.
		/// </summary>
		public System.Collections.Generic.IDictionary<String, Android.Graphics.Bitmap> BitmapCache {
			get {
				return null;
			}
		}

		private bool _activityIsPaused = false;

		public string activityRefTrackingID { get; set; }

		public bool activityIsPaused {
			get {
				return _activityIsPaused;
			}

			set {
				_activityIsPaused = value;
			}
		}

		public float activityWidthPx { get; set; }

		// Pixels per dp
		public float activityDensity { get; set; }

		// Width in dp
		public float activityWidthDp { get; set; }

		// Height in dp
		public float activityHeightDp { get; set; }

		public bool activityCreated { get; set; }

		/// <summary>
		/// This and the ICoreActivity display and session members after it do nothing in this
		/// activity.
		/// </summary>
		public void ShowDialog (string title, string msg, bool finish = true)
		{
			return;
		}

		public void ShowToast (string msg)
		{
		}

		public void ShowProgress (string Message)
		{
			
		}

		public void ShowProgress (string Message, bool IsCancelable)
		{

		}

		public void ShowProgress (string Message, string Title)
		{

		}

		public void ShowProgress (string Message, string Title, bool IsCancelable)
		{

		}

		public void HideProgress ()
		{
			return;
		}

		public void SessionReset ()
		{
			return;
		}

		public void ShowSessionReset (bool emptySessionResetDisplayMsg)
		{
			return;
		}

		public void SessionResetVouchers ()
		{
			return;
		}

		public void SessionExpireVouchers (string voucherIDs)
		{
			return;
		}


		public void ShowBlockingDialog (string msg)
		{
			return;
		}

		public void HideBlockingDialog ()
		{
			return;
		}

		public void ShowBlockWarningDialog (string msg)
		{
			return;
		}

		public void FinishActivity ()
		{
			return;
		}

		public void GetMetrics ()
		{
			return;
		}

		public void RefreshView ()
		{
			return;
		}
	}
}
