// Stands in for Mono.Android: Android.Webkit.WebView and its clients (no page is fetched or rendered: loads are
// recorded and the clients get the page-started/finished callbacks, posted; javascript: URLs are recorded).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Webkit
{
	public partial class WebView : ViewGroup
	{
		readonly List<string> history = new List<string> ();
		readonly List<string> scripts = new List<string> ();
		readonly Dictionary<string, Java.Lang.Object> interfaces = new Dictionary<string, Java.Lang.Object> ();
		int index = -1;

		public WebView (Context context) : base (context)
		{
			Settings = new WebSettings ();
		}

		public WebView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			Settings = new WebSettings ();
		}

		public WebView (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
			Settings = new WebSettings ();
		}

		protected WebView (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
			Settings = new WebSettings ();
		}

		public WebSettings Settings { get; private set; }
		public WebViewClient WebViewClient { get; private set; }
		public WebChromeClient WebChromeClient { get; private set; }
		public string Url { get { return index >= 0 ? history [index] : null; } }
		public string OriginalUrl { get { return Url; } }
		public string Title { get; private set; }
		public int Progress { get; private set; }

		// What was loaded with LoadData/LoadDataWithBaseURL (the last one).
		public string Data { get; private set; }

		// The scripts run through javascript: URLs and EvaluateJavascript, in order.
		public IList<string> ExecutedScripts {
			get { return scripts.AsReadOnly (); }
		}

		// The objects added with AddJavascriptInterface, by name.
		public IDictionary<string, Java.Lang.Object> JavascriptInterfaces {
			get { return interfaces; }
		}

		public void SetWebViewClient (WebViewClient client)
		{
			WebViewClient = client;
		}

		public void SetWebChromeClient (WebChromeClient client)
		{
			WebChromeClient = client;
		}

		public virtual void LoadUrl (string url)
		{
			// A javascript: URL only records the script after its eleven-character prefix and
			// leaves history and Url unchanged; nothing runs it, unlike Android, where the script
			// is executed in the page.
			if (url != null && url.StartsWith ("javascript:", StringComparison.OrdinalIgnoreCase)) {
				scripts.Add (url.Substring (11));
				return;
			}
			Navigate (url);
		}

		/// <summary>
		/// The extra headers are ignored here, whereas Android sends them with the request.
		/// </summary>
		public virtual void LoadUrl (string url, IDictionary<string, string> additionalHttpHeaders)
		{
			LoadUrl (url);
		}

		public void LoadData (string data, string mimeType, string encoding)
		{
			Data = data;
			// The encoding argument is ignored, unlike Android, which uses it to decode the data.
			Navigate ("data:" + (mimeType ?? "text/html") + "," + data);
		}

		public void LoadDataWithBaseURL (string baseUrl, string data, string mimeType, string encoding, string historyUrl)
		{
			Data = data;
			// mimeType, encoding and historyUrl are ignored, whereas Android uses historyUrl as
			// the history entry.
			Navigate (baseUrl ?? "about:blank");
		}

		// A navigation started from inside the page (a link tapped): the client may take it over.
		public void NavigateFromPage (string url)
		{
			if (WebViewClient != null && WebViewClient.ShouldOverrideUrlLoading (this, url))
				return;
			Navigate (url);
		}

		void Navigate (string url)
		{
			if (index < history.Count - 1)
				history.RemoveRange (index + 1, history.Count - index - 1);
			history.Add (url);
			index = history.Count - 1;
			Started (url);
		}

		void Started (string url)
		{
			Progress = 0;
			// No page is fetched: progress jumps from 0 to 100 in one posted step, and the title
			// is the URL itself, not the page's title element as on Android.
			UiThread.Post (() => {
				WebViewClient?.OnPageStarted (this, url, null);
				Progress = 100;
				WebChromeClient?.OnProgressChanged (this, 100);
				Title = url;
				WebChromeClient?.OnReceivedTitle (this, url);
				WebViewClient?.OnPageFinished (this, url);
			});
		}

		public void Reload ()
		{
			if (Url != null)
				Started (Url);
		}

		/// <summary>
		/// Empty: the posted start and finish callbacks still run, unlike Android, which stops the
		/// load.
		/// </summary>
		public void StopLoading ()
		{
		}

		public bool CanGoBack ()
		{
			return index > 0;
		}

		public bool CanGoForward ()
		{
			return index < history.Count - 1;
		}

		public void GoBack ()
		{
			if (CanGoBack ())
				Started (history [--index]);
		}

		public void GoForward ()
		{
			if (CanGoForward ())
				Started (history [++index]);
		}

		public void ClearHistory ()
		{
			if (index >= 0) {
				string current = history [index];
				history.Clear ();
				history.Add (current);
				index = 0;
			}
		}

		public void ClearCache (bool includeDiskFiles)
		{
		}

		public void EvaluateJavascript (string script, IValueCallback resultCallback)
		{
			scripts.Add (script);
			// The script is only recorded and the callback always receives null, unlike Android,
			// which runs it and passes the result.
			if (resultCallback != null)
				UiThread.Post (() => resultCallback.OnReceiveValue (null));
		}

		public void AddJavascriptInterface (Java.Lang.Object @object, string name)
		{
			interfaces [name] = @object;
		}

		public void RemoveJavascriptInterface (string name)
		{
			interfaces.Remove (name);
		}

		public void Destroy ()
		{
		}

		public void OnPause ()
		{
		}

		public void OnResume ()
		{
		}

		public static void SetWebContentsDebuggingEnabled (bool enabled)
		{
		}
	}

	public interface IValueCallback : IJavaObject
	{
		void OnReceiveValue (Java.Lang.Object value);
	}

	public partial class WebSettings : Java.Lang.Object
	{
		internal WebSettings ()
		{
		}

		public bool JavaScriptEnabled { get; set; }
		public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
		public bool DomStorageEnabled { get; set; }
		public bool DatabaseEnabled { get; set; }
		public bool BuiltInZoomControls { get; set; }
		public bool DisplayZoomControls { get; set; } = true;
		public bool LoadWithOverviewMode { get; set; }
		public bool UseWideViewPort { get; set; }
		public bool AllowFileAccess { get; set; } = true;
		public bool LoadsImagesAutomatically { get; set; } = true;
		public string UserAgentString { get; set; } = "Mozilla/5.0 (Linux; Android 9) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/70.0 Mobile Safari/537.36";
		public CacheModes CacheMode { get; set; }
		public bool GeolocationEnabled { get; private set; }
		public bool SupportZoom { get; private set; } = true;

		public void SetGeolocationEnabled (bool flag)
		{
			GeolocationEnabled = flag;
		}

		public void SetSupportZoom (bool support)
		{
			SupportZoom = support;
		}
	}

	public enum CacheModes
	{
		Default = -1,
		Normal = 0,
		CacheElseNetwork = 1,
		NoCache = 2,
		CacheOnly = 3,
	}

	public partial class WebViewClient : Java.Lang.Object
	{
		public WebViewClient ()
		{
		}

		public virtual bool ShouldOverrideUrlLoading (WebView view, string url)
		{
			return false;
		}

		public virtual void OnPageStarted (WebView view, string url, Bitmap favicon)
		{
		}

		public virtual void OnPageFinished (WebView view, string url)
		{
		}
	}

	public partial class WebChromeClient : Java.Lang.Object
	{
		public WebChromeClient ()
		{
		}

		public virtual void OnProgressChanged (WebView view, int newProgress)
		{
		}

		public virtual void OnReceivedTitle (WebView view, string title)
		{
		}

		public virtual void OnGeolocationPermissionsShowPrompt (string origin, GeolocationPermissions.ICallback callback)
		{
		}
	}

	public partial class GeolocationPermissions : Java.Lang.Object
	{
		public interface ICallback : IJavaObject
		{
			void Invoke (string origin, bool allow, bool retain);
		}
	}

	public partial class CookieManager : Java.Lang.Object
	{
		static readonly CookieManager instance = new CookieManager ();
		readonly Dictionary<string, string> cookies = new Dictionary<string, string> ();

		public static CookieManager Instance {
			get { return instance; }
		}

		public bool AcceptCookie { get; private set; } = true;

		public void SetAcceptCookie (bool accept)
		{
			AcceptCookie = accept;
		}

		public void SetCookie (string url, string value)
		{
			string host = new Uri (url).Host;
			string existing;
			// A value is always appended, so a cookie with the same name is kept twice, unlike
			// Android, which replaces it.
			cookies [host] = cookies.TryGetValue (host, out existing) ? existing + "; " + value : value;
		}

		public string GetCookie (string url)
		{
			string v;
			return cookies.TryGetValue (new Uri (url).Host, out v) ? v : null;
		}

		public void RemoveAllCookie ()
		{
			cookies.Clear ();
		}

		public void Flush ()
		{
		}
	}
}
