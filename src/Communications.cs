/*
 * Sends the app's server calls as form-encoded POSTs and turns the replies into nodes for the rest
 * of the app. PerformRequest does the work: it builds the request against HostRoot, adds device,
 * auth, language, form, bucket and location data taken from the CoreApplication found for the
 * caller, deflates the body, and for non-raw replies with a caller lets the application act on the
 * first node, including saving a login or fetching the login form. The two PerformRequestAsync
 * overloads wrap it with checks for empty or HTML replies. The endpoint methods below either call
 * PerformRequest directly and parse its result, or hand callbacks to the background overload. A
 * request that met an authentication demand is kept in postCallBackPerformRequest and rerun by the
 * submit methods once a reply carries a user node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;
using System.Web;
using System.Globalization;

using Android.Content;
using Android.Widget;
using Android.OS;
using Android.Telephony;
using Android.App;
using Android.Locations;
using Android.Support.V4.Content;

using System.Threading;
using System.Threading.Tasks;

using Newtonsoft;
using Newtonsoft.Json.Linq;

using System.Security.Cryptography.X509Certificates;

namespace Core
{
	/// <summary>
	/// Static and non-generic because ToQueryString is an extension method on IDictionary, which C#
	/// only allows in such a class.
	/// </summary>
	internal static class Communications
	{
        /// <summary>
        /// Root used only when the "AppServerUrl" setting is empty and no value has been remembered
        /// from an earlier read.
        /// </summary>
        private const string cstrHostRoot = "https://server.example/";
        // The "AppServerUrl" setting, remembered once read: a logout clears every setting.
        private static string appServerUrl;
        /// <summary>
        /// The setting is read again on every access; endpoint paths are appended to the result
        /// with no separator added, so the root carries the trailing slash.
        /// </summary>
        private static string HostRoot { get { string url = Settings.GetSetting(Application.Context, "AppServerUrl"); if (!string.IsNullOrEmpty(url)) appServerUrl = url; return string.IsNullOrEmpty(appServerUrl) ? cstrHostRoot : appServerUrl; } }

		private const string cstrLoginUri = "Galnora/Authentication/AuthenticateUser";
        /// <summary>
        /// Register fills the four placeholders in order with URL-encoded values, so the
        /// credentials travel in the query string as well as the target of the POST.
        /// </summary>
        private const string cstrRegisterUri = "ep/galnora/register-user?phonenumber={0}&pin={1}&name={2}&email={3}";
		/// <summary>
		/// Only the number is filled in; the country is fixed inside the string.
		/// </summary>
		private const string cstrSanitisePhoneUri = "Galnora/Authentication/SanitisePhoneNumber?Country=United+Kingdom&Number={0}";
		private const string cstrQueryWithNode = "Galnora/ClientSupport/GetNodesWithNode";
        private const string cstrSearchServices = "ep/galnora/search-for-services";
        private const string cstrPing = "ping";

		private const string cstrGetWalletAdditionForm = "ep/galnora/get-wallet-addition-form";
		private const string cstrHandleControlClickEvent = "Workflows/HandleEvent";
        private const string cstrHandleControlClickEventWithNode = "Workflows/HandleEventWithNode";
        private const string cstrGetAccountEditor = "Galnora/Accounts/GetAccountEditor";

		private const string cstrAddBookmark = "ep/galnora/add-service-bookmark";
		private const string cstrRemoveBookmark = "ep/galnora/remove-service-bookmark";

		private const string cstrSubmitAppLinkString = "Galnora/ClientSupport/HandleScannedBarcode";

		private const string cstrRegisterGCM = "/Galnora/ClientSupport/UpdatePushToken";
		private const string cstrCheckIn = "Galnora/ClientSupport/CheckIn";
		private const string cstrGetBrandContent = "Galnora/ClientSupport/GetBrandContent";
		/// <summary>
		/// The "format=raw" part makes PerformRequest send the raw format header and return the
		/// reply body unparsed.
		/// </summary>
		private const string cstrGetAvailableLanguages = "Galnora/ClientSupport/GetAvailableLanguages?brand={0}&format=raw";
		/// <summary>
		/// Also carries "format=raw", so the localised strings come back as plain text and skip
		/// node handling.
		/// </summary>
		private const string cstrGetLocalisedResources = "Galnora/ClientSupport/GetLocalisedResources?format=raw";
		private const string cstrRequestVoucherUnlock = "Galnora/ClientSupport/RequestVoucherUnlock";

		private const string cstrGetRegionsForMonitoring = "Galnora/ClientSupport/GetRegionsForMonitoring";
		/// <summary>
		/// Public so that code outside this class can refer to the same path.
		/// </summary>
		public const string cstrRegisterRegionEvent = "Galnora/ClientSupport/RegisterRegionEvent";

        public const string cstrGetWidgetContent = "Galnora/ClientSupport/GetWidgetContent";

        /// <summary>
        /// The placeholder is filled with the URL-encoded advertising ID by
        /// SendAndroidAdvertisingID.
        /// </summary>
        private const string cstrSendAndroidAdvertisingID = "/Galnora/ClientSupport/StoreDeviceIDFA?IDFA={0}";

        /// <summary>
        /// Built on the first PerformRequest call and reused for every later request.
        /// </summary>
        private static string strUserAgent = null;

        /// <summary>
        /// One slot holding the caller, URL and parameters of the last request answered with an
        /// authentication demand; a later demand overwrites it, and the submit methods clear it
        /// after replaying it.
        /// </summary>
        private static Tuple<object, string, IDictionary<string, string>> postCallBackPerformRequest;

        #region Asynchronous Communications

        /// <summary>
        /// Runs PerformRequest on the calling thread, so the returned task is already complete;
        /// failures come back as a faulted task rather than a thrown exception.
        /// </summary>
        public static Task<string> PerformRequestAsync(object Caller, string URL, IDictionary<string, string> Parameters)
		{ 
			var completionSource = new TaskCompletionSource<string>();

			try
			{
				var str = PerformRequest(Caller, URL, Parameters);

				// PerformRequest returns an empty string when anything inside it throws, so this
				// is where network and server failures surface.
				if (string.IsNullOrWhiteSpace(str))
				{
					throw new Exception("Unable to connect to server");
				}

				// A reply starting with an HTML doctype is a web page, not the expected data, so
				// it is treated as a failure.
				if (str.StartsWith("<!doctype", StringComparison.OrdinalIgnoreCase))
				{
					throw new Exception("There was a problem getting content from the server - please check your network connection");
				}

				completionSource.SetResult(str);
			}
			catch (Exception e)
			{
				completionSource.SetException(e);
			}

			return completionSource.Task;
		}

		/// <summary>
		/// Runs the request on a new thread-pool task and reports through exactly one of the
		/// callbacks; both run on that worker thread, so any UI work inside them has to be
		/// marshalled to the UI thread.
		/// </summary>
		public static void PerformRequestAsync(object Caller, string URL, IDictionary<string, string> Parameters, Action<string> OnCompletion, Action<Exception> OnFailure)
		{ 
			try
            {

                var task = new Task(() =>
                {
                    string str = null;
                    try
                    {
                        // An exception thrown from OnCompletion is caught by the handler below as
                        // well, so the caller then also receives OnFailure.
                        str = PerformRequest(Caller, URL, Parameters);

                        if (string.IsNullOrWhiteSpace(str))
                        {
                            OnFailure(new Exception("Unable to connect to server"));
                            return;
                        }

                        if (str.StartsWith("<!doctype", StringComparison.OrdinalIgnoreCase))
                        {
                            OnFailure(new Exception("There was a problem getting content from the server - please check your network connection"));
                            return;
                        }

                        OnCompletion(str);
                    }
                    catch (Exception ex)
                    {
                        Utilities.ConsoleLog(ex);
                        // The real exception is only logged; callers always receive this generic
                        // message for thrown errors.
                        OnFailure(new Exception("The server returned an error. Please try again shortly"));
                    }
                });
                task.Start();
            }
			catch
			{
			}
		}

        #endregion Asynchronous Communications

        #region ---------- Synchronous ----------

        /// <summary>
        /// Builds, sends and reads one POST, then for non-raw replies with a caller lets the
        /// application act on the first node. Returns an empty string if anything throws. The
        /// Parameters dictionary passed in is modified: the c3- keys are written into it.
        /// </summary>
        public static string PerformRequest(object Caller, string URL, IDictionary<string, string> Parameters)
		{ 
			try
			{
                // The user agent never changes during the process, so it is computed once from the
                // package info and build values.
                if (strUserAgent == null)
                {
                    string packageName = Android.App.Application.Context.PackageName;
                    Android.Content.PM.PackageInfo versionInfo = Android.App.Application.Context.PackageManager.GetPackageInfo(packageName, Android.Content.PM.PackageInfoFlags.MetaData);
                    string versionOS = "Android " + Android.OS.Build.VERSION.Release;
                    string versionHardware = Android.OS.Build.Model;
                    int version = versionInfo.VersionCode;

                    // Produces "Core/<versionCode> (Android; <model>; Android <release>;
                    // <package>)".
                    strUserAgent = "Core/" + version + " (Android; " + versionHardware + "; " + versionOS + "; " + packageName + ")";
                }

                if (!string.IsNullOrEmpty(URL))
                {
                    Utilities.ConsoleLog("PerformRequest: Building request to " + URL.Split('?')[0]);
                }

                // Sends the body with the headers instead of waiting for a 100 Continue reply;
                // this is a process-wide setting, not one for this request alone.
                ServicePointManager.Expect100Continue = false;
                HttpWebRequest httpRequest;

				// Relative URL appended to the current root.
				httpRequest = (HttpWebRequest)WebRequest.Create(HostRoot + URL);

                httpRequest.KeepAlive = false;
                httpRequest.UserAgent = strUserAgent ?? "Core";
                httpRequest.ContentType = "application/x-www-form-urlencoded";
				httpRequest.Method = "POST";
                // Value is in milliseconds.
                httpRequest.Timeout = 70000;  //70 second timeout

                // Add compression header and create automatic decompression
                httpRequest.Headers.Add(System.Net.HttpRequestHeader.AcceptEncoding, "gzip");
                httpRequest.AutomaticDecompression = DecompressionMethods.GZip;

                // Any URL containing "format=raw" asks for the raw body; every other request asks
                // for flat JSON, which the reply handling below parses into nodes.
                if (URL.Contains("format=raw"))
                    httpRequest.Headers["format"] = "raw";
                else
                    httpRequest.Headers["format"] = "flatjson";

				// Callers may pass null; a fresh dictionary lets the c3- keys be added.
				if (Parameters == null)
					Parameters = new Dictionary<string, string>();

                // Seconds since the Unix epoch with a fractional part, written with the invariant
                // culture so the decimal separator is always a dot whatever the device locale.
                Parameters["c3-clienttime"] = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds.ToString(CultureInfo.InvariantCulture);

				CoreApplication app = null;
				// With a null caller no device, auth, capability, region, diagnostic, language,
				// form, bucket or location data is sent, and the reply is not processed further.
				if (Caller != null)
				{
					// Null when the caller's type is not one GetAppInstanceFromCaller recognises;
					// the saved settings are then used as fallbacks below.
					app = GetAppInstanceFromCaller(Caller);

					if (app != null)
					{
                        // The runtime value wins; the saved "DeviceGUID" setting is only consulted
                        // when no application was found, so an application with an empty ID sends
                        // none.
                        if (!string.IsNullOrEmpty(app.RuntimeDeviceGUID))
                            Parameters["c3-deviceid"] = app.RuntimeDeviceGUID;
                    }
                    else if (!string.IsNullOrEmpty(Settings.GetSetting(Android.App.Application.Context, "DeviceGUID")))
                    {
                        Parameters["c3-deviceid"] = Settings.GetSetting(Android.App.Application.Context, "DeviceGUID");
                    }

					if (app != null)
					{
                        // Same rule for the auth header: runtime value when an application exists,
                        // saved "AuthHeader" setting only without one.
                        if (!string.IsNullOrEmpty(app.RuntimeAuthHeader))
                            httpRequest.Headers["c3-userauth"] = app.RuntimeAuthHeader;
                    }
                    else if (!string.IsNullOrEmpty(Settings.GetSetting(Android.App.Application.Context, "AuthHeader")))
                    {
                        httpRequest.Headers["c3-userauth"] = Settings.GetSetting(Android.App.Application.Context, "AuthHeader");
                    }

					if (app != null)
					{
                        // Same rule again for the capabilities header and the saved "Capabilities"
                        // setting.
                        if (!string.IsNullOrEmpty(app.SupportedCapabilities))
                            httpRequest.Headers["c3-capabilities"] = app.SupportedCapabilities;
                    }
                    else if (!string.IsNullOrEmpty(Settings.GetSetting(Android.App.Application.Context, "Capabilities")))
                    {
                        httpRequest.Headers["c3-capabilities"] = Settings.GetSetting(Android.App.Application.Context, "Capabilities");
                    }

					if (app != null)
					{
                        // Only sent when the application produces a non-empty value.
                        var strC3InRegionsHTTPHeader = app.GenerateC3InRegionsHTTPHeader();
                        if (!string.IsNullOrEmpty(strC3InRegionsHTTPHeader))
                            httpRequest.Headers["c3-inregions"] = strC3InRegionsHTTPHeader;
                    }

					if (app != null)
					{
                        // A small hand-built JSON string, for example
                        // {"nodestore":{"count":"12","bytelength":"3456"}} for 12 stored nodes
                        // totalling 3456 bytes.
                        string strNodeStoreUsage = "{\"nodestore\":{\"count\":\"" + app.NodeStore.Count().ToString() + "\",\"bytelength\":\"" + app.NodeStore.NodeStoreByteLength.ToString() + "\"}}";
                        httpRequest.Headers["c3-diagnostics"] = strNodeStoreUsage;
                    }

					if (app != null && (!string.IsNullOrEmpty(app.Localisation.GetCurrentLanguage())))
					{
                        httpRequest.Headers["c3-language"] = app.Localisation.GetCurrentLanguage();
                    }

					// Form values are sent only when at least one exists.
					if ((app != null) && (app.FormValues.Count > 0))
					{
                        //need to get rid of & symbol in values for passing to server..
                        var dictFormValues1 = new List<KeyValuePair<string, string>>(app.FormValues);
                        // Iterates a copy because assigning into app.FormValues while enumerating
                        // it directly would throw an InvalidOperationException.
                        foreach (var item in dictFormValues1)
                        {
                            if (item.Value.Contains("&"))
                            {
                                // For example "Salt & Pepper" becomes "Salt and Pepper"; the
                                // change is written back into app.FormValues, so later requests
                                // send the altered text too.
                                string newValue = item.Value.Replace("&", "and");
                                app.FormValues[item.Key] = newValue;
                            }
                        }

						var formValuesString = app.FormValues.ToQueryString();
                        // The whole set goes as one URL-encoded string, which ToQueryString below
                        // encodes a second time as a parameter value.
                        Parameters["c3-controlvals"] = formValuesString;
                    }

					if (app != null && app.Buckets.Count > 0)
					{
						// Buckets with no items are left out entirely.
						var activeBuckets = app.Buckets.Where(bucket => bucket.Items.Count != 0);
						if (activeBuckets.Count() > 0)
						{
                            // For example, non-empty buckets with IDs 7 and 9 give "c3-bucketids"
                            // = "7,9" plus keys "c3-bucket-7" and "c3-bucket-9" holding each
                            // bucket's XML.
                            Parameters["c3-bucketids"] = string.Join(",", activeBuckets.Select(b => b.ID));
                            activeBuckets.ForEach(bucket =>
                            {
                                var bucketString = bucket.ToXml();
                                Parameters["c3-bucket-" + bucket.ID] = bucketString;
                            });
                        }
                    }
				}

                // Logs only the path; the query part is cut off at the first '?'.
                System.Console.WriteLine(URL.Split('?')[0]);

                // Location is only sent when the application has location services switched on.
                if (app != null && app.EnableLocationServices)
                {
                    //if we have a recent lat/long from the automatic location server querying, use that location
                    //otherwise use the location manager device location

                    if (app.LocationLatitude != 0 && app.LocationLongitude != 0)
                    {
                        // A stored coordinate of exactly zero in either value counts as missing,
                        // so the device's last known location is tried instead.
                        Parameters["c3-userlat"] = app.LocationLatitude.ToString(CultureInfo.InvariantCulture);
                        Parameters["c3-userlong"] = app.LocationLongitude.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Any error while reading the device location is ignored and the request
                        // goes out without coordinates.
                        try
                        {
                            //Only continue if GeoLocationListener has been initialised
                            if (GeoLocation.GeoLocationListener.Initialised)
                            {
                                Android.Locations.Location location = GeoLocation.GeoLocationListener.GetLastKnownLocation();
                                if (location != null)
                                {
                                    Parameters["c3-userlat"] = location.Latitude.ToString(CultureInfo.InvariantCulture);
                                    Parameters["c3-userlong"] = location.Longitude.ToString(CultureInfo.InvariantCulture);
                                }
                            }
                        }
                        catch
                        { }
                    }
                }

				// Parameters are encoded as UTF-8 bytes of the query string form, the same format
				// the content type announces.
				var strPostData = Encoding.UTF8.GetBytes(Parameters.ToQueryString());

                try
                {
                    // The header is added only after compression succeeds, so on failure the body
                    // goes out uncompressed without claiming deflate encoding.
                    var deflatedBuffer = DeflateCompress(new MemoryStream(strPostData));

                    httpRequest.Headers.Add("Content-Encoding", "deflate");
                    strPostData = deflatedBuffer;
                }
                catch
                {
                    Utilities.ConsoleLog("PerformRequest: deflate compression failed");
                }

                httpRequest.ContentType = "application/x-www-form-urlencoded";
                // Set from the final buffer, which is the compressed one when compression worked.
                httpRequest.ContentLength = strPostData.Length;
				// Writing the body sends the request; the stream is closed before the response is
				// requested.
				var _stream = httpRequest.GetRequestStream();
				_stream.Write(strPostData, 0, strPostData.Length);
				_stream.Close();

				HttpWebResponse response;
				try
				{
					// GetResponse throws a WebException for error status codes; the filter below
					// takes only a 403 that carries a response, so its body can still be read. Any
					// other error falls to the outer catch and yields an empty string.
					response = (HttpWebResponse)httpRequest.GetResponse();
				}
				catch (WebException wex) when ((wex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Forbidden)
				{
					response = (HttpWebResponse)wex.Response;
				}
				_stream = response.GetResponseStream();
                
                // A 403 sends the user back to login on the UI thread: it flags the reset,
                // finishes the current activity and shows the localised "Message403" text.
                if (response.StatusCode == HttpStatusCode.Forbidden)
				{
					try
					{
						((CoreApplication)Android.App.Application.Context).CurrentActivity.RunOnUiThread(() =>
						{
							((CoreApplication)Android.App.Application.Context).ClientActions.ResetToLoginScreen = true;
							((CoreApplication)Android.App.Application.Context).CurrentActivity.Finish();
							var toast = Toast.MakeText(((CoreApplication)Android.App.Application.Context), ((CoreApplication)Android.App.Application.Context).Localisation.GetStringWithKey("Message403"), ToastLength.Long);
							toast.Show();
						});
					}
					catch (Exception ex)
					{
						// Failures here, such as having no current activity, are only logged; the
						// 403 body is still read and returned below.
						Android.Util.Log.Error("ERR:", ex.Message);
						Utilities.ConsoleLog("PerformRequest: response is 403 with exception " + ex.Message);
					}
				}

				using (var streamReader = new StreamReader(_stream))
				{
                    var str = streamReader.ReadToEnd();

					// Raw replies return before any node handling, so they never trigger login
					// saving, client actions or alerts.
					if (URL.Contains("format=raw"))
					{
						return str;
					}
					else
					{
						// Without a caller the body is returned as received, leaving all handling
						// to the callback.
						if (Caller != null)
						{
							var nodes = NodeFactory.FromJson(str);

                            // Client configuration is applied only when the first node has tags.
                            if (app != null && nodes.First().Tags != null)
                            {
                                app.HandleClientConfig(nodes.First());
							}

							if (app != null)
							{
								app.New_HandleClientActions(nodes.First());
							}

							if (app != null)
								app.ProcessSystemAlerts(nodes.First());

							// A user node means the reply completed a login: the settings, auth
							// header, screen-capture flag and push registration are refreshed from
							// it.
							if (nodes.First() is Node.Internal.User)
							{
								Settings.SaveUserSettings((Caller as Context) ?? Android.App.Application.Context, nodes);

								if (app != null)
								{
									// The header is built from the user node's ID and its
									// "AuthToken" value, and is sent on every later request
									// through the c3-userauth header.
									app.RuntimeAuthHeader = Utilities.Security.GenerateAuthHeader(nodes.First().ID, nodes.First()["AuthToken"]);
								}

								// Only the exact value "1" allows screen capture; a missing tag or
								// any other value turns it off.
								if (nodes.First().HasTags() && nodes.First().Tags.ContainsKey("ClientConfig.AllowScreengrabs") && nodes.First().Tags["ClientConfig.AllowScreengrabs"] == "1")
								{
									app.AllowScreenCapture = true;
								}
								else
								{
									app.AllowScreenCapture = false;
								}

                                //register for gcm
                                Utilities.RegisterForGCM((CoreApplication)Android.App.Application.Context);

								// Clears the submitted form so its values are not sent with the
								// next request.
								if (app != null)
									app.FormValues.Clear();

								// The current activity is finished unless the login was launched
								// by the server.
								if (!app.ServerLaunchLogin)
								{
									((CoreApplication)Android.App.Application.Context).CurrentActivity.Finish();
								}

                                //LAUNCH USER INTO THE APP - ACTION
                                if (!string.IsNullOrEmpty(app.PostLoginInternalAction))
                                {
                                    // A pending post-login action is skipped when the reply
                                    // already navigates back, but it is cleared either way so it
                                    // runs at most once.
                                    if(!nodes.First().Tags.ContainsKey("ClientAction.Navigate.Back.ToID"))
                                        app.ProcessPostLoginInternalAction(app.PostLoginInternalAction);

                                    app.PostLoginInternalAction = string.Empty;
                                }
                            }
                            else if (nodes.First() is Node.Internal.AuthenticationRequiredError)
                            {
								// Lets the application act on the demand before the login form is
								// fetched.
								app.HandleClientActions(nodes.First(), false, false);
                                
                                //track request that failed - so we can re-run it again post login..
                                if (!URL.Contains("showincontextview=true"))
                                    postCallBackPerformRequest = new Tuple<object, string, IDictionary<string, string>>(Caller, URL, Parameters);

                                //get auth form
                                var authFormUrl = "Galnora/ClientSupport/GetAuthenticationForm?AppBrand=" + Android.App.Application.Context.PackageName;

								// Fetches the login form with fresh parameters; its reply replaces
								// str, so the original caller receives the login form rather than
								// the reply to its own request.
								str = PerformRequest(Caller, authFormUrl, null);

							}
						}

						return str;
					}
				}
			}
			catch {
                // Every failure in this method, from building the request to processing the reply,
                // ends here as an empty string.
                return string.Empty;
            }
		}

        /// <summary>
        /// Produces a raw deflate stream; closing the DeflateStream flushes its last block before
        /// ToArray reads the buffer, and a MemoryStream still returns its data after being closed.
        /// </summary>
        static byte[] DeflateCompress(Stream input)
        {
            using (var outStream = new MemoryStream())
            using (var deflateStream = new System.IO.Compression.DeflateStream(outStream, System.IO.Compression.CompressionMode.Compress))
            {
                input.CopyTo(deflateStream);
                deflateStream.Close();

                var bits = outStream.ToArray();
                return bits;
            }
        }

        /// <summary>
        /// Fetches an absolute URL with a plain GET, without the host root, extra headers or the
        /// empty-string catch of PerformRequest, so errors reach the caller as exceptions; the
        /// cache is bypassed so the file is always fetched again.
        /// </summary>
        public static byte[] DownloadFile(string URL)
		{
			var webBuffer = new byte[4096];
			var httpRequest = (HttpWebRequest)WebRequest.Create(URL);
			httpRequest.KeepAlive = false;
			httpRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
			using (var webResponse = httpRequest.GetResponse())
			using (var _stream = webResponse.GetResponseStream())
			using (var memoryStream = new MemoryStream())
			{
				int read = 0;
				do
				{
					// Reads in 4096-byte chunks until Read returns 0; the final zero-length write
					// adds nothing.
					read = _stream.Read(webBuffer, 0, webBuffer.Length);
					memoryStream.Write(webBuffer, 0, read);
				} while (read != 0);
				return memoryStream.ToArray();
			}
		}

        /// <summary>
        /// URL-encodes each key and value and joins them with '&amp;'; for example {"a b":
        /// "x&amp;y"} becomes "a+b=x%26y", and a null value gives "key=".
        /// </summary>
        public static string ToQueryString(this IDictionary<string, string> Parameters)
        {
            return string.Join("&", Parameters.Keys.Select(key => string.Format("{0}={1}", HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(Parameters[key]))).ToArray());
        }
        #endregion Synchronous

        #region Server Requests

        /// <summary>
        /// Sends no caller, so PerformRequest adds no device or auth data; the first node's name is
        /// either the sanitised number or the error message.
        /// </summary>
        public static void SanitisePhoneNumber(Context context, string Number, Action<string> OnSuccess, Action<string> OnFailure)
        {
            var uri = string.Format(cstrSanitisePhoneUri, HttpUtility.UrlEncode(Number ?? string.Empty));
            PerformRequestAsync(null, uri, null,
                str =>
                {
                    var nodes = NodeFactory.FromJson(str);
                    if (nodes.First() is Node.Internal.Error)
                        OnFailure(nodes.First().Name);
                    else
                        OnSuccess(nodes.First().Name);
                }
            , ex =>
            {
                OnFailure(ex.Message);
            });
        }

        /// <summary>
        /// Finds the application for a caller by comparing the caller's immediate base type, so a
        /// class two levels below one of these types matches none of them and null is returned.
        /// Caller must not be null.
        /// </summary>
        public static CoreApplication GetAppInstanceFromCaller(object Caller)
		{
			CoreApplication app = null;

            if (Caller.GetType().BaseType == typeof(Base_ActionBarActivity))
                app = (CoreApplication)((Base_ActionBarActivity)Caller).Application;
            else if (Caller.GetType().BaseType == typeof(Base_Activity))
                app = (CoreApplication)((Base_Activity)Caller).Application;
			else if (Caller.GetType() == typeof(NodeStore))
				app = (CoreApplication)Android.App.Application.Context;
            else if (Caller.GetType().BaseType == typeof(Android.Support.V7.App.ActionBarActivity))
                app = (CoreApplication)((Android.Support.V7.App.ActionBarActivity)Caller).Application;
            else if (Caller.GetType().BaseType == typeof(DynamicFragmentHost))
                app = (CoreApplication)((DynamicFragmentHost)Caller).Application;
            else if (Caller.GetType().BaseType == typeof(Activity))
                app = (CoreApplication)((Activity)Caller).Application;
            else if (Caller.GetType().BaseType == typeof(Android.Support.V4.App.Fragment))
                app = (CoreApplication)((Android.Support.V4.App.Fragment)Caller).Activity.Application;
            else if (Caller.GetType().BaseType == typeof(Android.App.Fragment))
                app = (CoreApplication)((Android.App.Fragment)Caller).Activity.Application;
            else if (Caller.GetType().BaseType == typeof(Android.App.Service))
                app = (CoreApplication)((Android.App.Service)Caller).Application;
            else if (Caller.GetType().BaseType == typeof(Android.Support.V7.App.AppCompatActivity))
                app = (CoreApplication)((Android.Support.V7.App.AppCompatActivity)Caller).Application;
            else if (Caller.GetType().BaseType == typeof(Android.App.Application))
            {
                app = (CoreApplication)(Android.App.Application)Caller;
            }
			return app;
		}

		/// <summary>
		/// Logs in with a phone number and password; a reply that is neither an error nor a user
		/// node calls neither callback.
		/// </summary>
		public static void Login(Context context, string Username, string Password, Action OnSuccess, Action<string> OnFailure)
		{
            var dict = new Dictionary<string, string>()
                        {
                            { "Username", Username },
                            { "Password", Password},
                            { "AuthType", "PhoneNumber" }
                        };

			// The null caller keeps PerformRequest from processing the user node itself; this
			// callback saves it and sets the auth header instead.
			PerformRequestAsync(null, cstrLoginUri, dict,
				str =>
				{
					var nodes = NodeFactory.FromJson(str);
					if (nodes.First() is Node.Internal.Error)
						OnFailure(nodes.First().Name);
					else
						if (nodes.First() is Node.Internal.User)
					{
						Settings.SaveUserSettings(context, nodes);

                        // Uses the context passed in, not a caller, to reach the application.
                        var app = (CoreApplication)context.ApplicationContext;
						if (app != null)
						{
							app.RuntimeAuthHeader = Utilities.Security.GenerateAuthHeader(nodes.First().ID, nodes.First()["AuthToken"]);
						}

                        //register for gcm
                        Utilities.RegisterForGCM((CoreApplication)Android.App.Application.Context);

                        OnSuccess();
					}
				}
				, ex =>
				{
					Utilities.ConsoleLog("ERROR LOGGING IN: " + ex);
					// The exception is logged and the user sees a fixed connection message
					// instead.
					OnFailure("Please check your connection and try again.");
				});
		}

		/// <summary>
		/// Registration data is URL-encoded into the query string, with null values sent as empty
		/// strings, and the body carries only PerformRequest's own keys.
		/// </summary>
		public static void Register(Context context, string Username, string Password, string Name, string Email, Action OnSuccess, Action<string> OnFailure)
		{
			var uri = string.Format(cstrRegisterUri,
				HttpUtility.UrlEncode(Username ?? string.Empty),
				HttpUtility.UrlEncode(Password ?? string.Empty),
				HttpUtility.UrlEncode(Name ?? string.Empty),
				HttpUtility.UrlEncode(Email ?? string.Empty));
			PerformRequestAsync(null, uri, new Dictionary<string, string>(),
				str =>
				{
					var nodes = NodeFactory.FromJson(str);
					if (nodes.First() is Node.Internal.Error)
						OnFailure(nodes.First().Name);
					else
						if (nodes.First().Name == "User created OK")
							OnSuccess();
				}
				, ex =>
				{
					OnFailure(ex.Message);
				});
		}

		/// <summary>
		/// Succeeds only when the first node is not an error and its name is exactly "OK".
		/// </summary>
		public static void Ping(object Caller, Action OnSuccess, Action OnFailure)
		{
			PerformRequestAsync(Caller, cstrPing, new Dictionary<string, string>(),
							str =>
							{
								var nodes = NodeFactory.FromJson(str);
								if (nodes.First() is Node.Internal.Error || nodes.First().Name != "OK")
									OnFailure();
								else
									OnSuccess();
							}
							, ex =>
							{
								OnFailure();
							});
		}

        /// <summary>
        /// Sends the advertising ID in the URL and, when present, in the body along with a second
        /// device ID; failures are ignored and only success sets aAIDSent.
        /// </summary>
        public static void SendAndroidAdvertisingID(Context context)
        {
            var app = (CoreApplication)context.ApplicationContext;
            var strGAID = Utilities.GetAndroidAdvertisingID(context);
            var strAppsFlyerUUID = string.Empty;
            // The second ID is fetched only when the application has a key configured for it.
            if (!string.IsNullOrEmpty(app.AppsFlyerKey))
                strAppsFlyerUUID = Utilities.GetAppsFlyerID(context, app.AppsFlyerKey);

            Dictionary<string, string> advertisingIDs = new Dictionary<string, string>();

            if (!string.IsNullOrEmpty(strGAID)){
                advertisingIDs.Add("IDFA", strGAID);
            }

            if (!string.IsNullOrEmpty(strAppsFlyerUUID))
            {
                advertisingIDs.Add("AppsFlyerDeviceID", strAppsFlyerUUID);
            }

            // A null advertising ID is sent as an empty query value.
            var uristrSendAndroidAdvertisingID = string.Format(cstrSendAndroidAdvertisingID, HttpUtility.UrlEncode(strGAID ?? string.Empty));
            PerformRequestAsync(context, uristrSendAndroidAdvertisingID, advertisingIDs,
                str =>
                {
                    var nodes = NodeFactory.FromJson(str);
                    // A non-OK reply is ignored, so aAIDSent stays as it was and the ID can be
                    // sent again later.
                    if ((nodes.First() is Node.Internal.Error) || (nodes.First().Name != "OK"))
                    {
                    }
                    else
                    {
                        app = (CoreApplication)context.ApplicationContext;
                        if (context.ApplicationContext != null)
                            app.aAIDSent = true;
                    }
                }
                , ex =>
                {
                });
        }

        /// <summary>
        /// Does nothing when Caller is null. Success clears the failure counters and blocking
        /// state; failure escalates from warning to blocking based on the time since the last
        /// success and, for launch checks, the number of failed launches.
        /// </summary>
        public static void CheckInAsync(object Caller, bool launchCheck = false, bool backgroundCheck = false)
		{
			CoreApplication app = null;
			if (Caller != null)
			{
				app = GetAppInstanceFromCaller(Caller);

				PerformRequestAsync(Caller, cstrCheckIn, new Dictionary<string, string>(),
					str =>
					{
                        app.OfflineFailedCheckInCount = "0";
                        // Stored in the universal sortable "u" pattern, which the failure path
                        // parses back to measure the time since the last success.
                        app.CheckInLastSuccessfulTimestamp = DateTime.UtcNow.ToString("u");
                        app.CheckIn_BlockSession = false;
                        app.AppCheckInCounter = 0;
                        try
                        {
							// The cast fails when there is no current activity or it does not
							// implement ICoreActivity; that failure is swallowed.
							var currentActivity = (ICoreActivity)app.CurrentActivity;
                            currentActivity.HideBlockingDialog();
                        }
                        catch (Exception ex)
                        {
                            //we dont mind failures here as it just means we don't have an activity..
                        }
                        var nodes = NodeFactory.FromJson(str);
                        if (app != null)
						{
							app.HandleClientActions(nodes.First(), false, false);

						}
					}
					, ex =>
					{
                        // More than 5 days since the last success blocks the session; more than 3
                        // days only warns.
                        DateTime checkInDate = app.CheckInLastSuccessfulTimestamp.ToUTCDateTime().ToUniversalTime();
                        if (checkInDate < DateTime.UtcNow.AddDays(-5))
							app.CheckIn_BlockSession = true;
                        else if (checkInDate < DateTime.UtcNow.AddDays(-3))
                            app.CheckIn_ShowWarning = true;

                        if (launchCheck)
                        {
							int offlineFailedCheckInCount = 0;
							// An unparsable count is set to 9, so after the increment it is 10 and
							// the warning shows at once. Counts 10 to 14 warn, and 15 or more
							// block; for example a stored "14" becomes 15 and blocks.
							bool bResult = int.TryParse(app.OfflineFailedCheckInCount, out offlineFailedCheckInCount);
							if (!bResult)
								offlineFailedCheckInCount = 9;    //  're-start'

							offlineFailedCheckInCount++;
							app.OfflineFailedCheckInCount = offlineFailedCheckInCount.ToString();
							if ((offlineFailedCheckInCount > 9) && (offlineFailedCheckInCount < 15))
							{
								app.CheckIn_ShowWarning = true;
							}
							else
							if (offlineFailedCheckInCount >= 15)
							{
								app.CheckIn_BlockSession = true;
							}
                        }
                        // Background checks fail silently; others show the localised
                        // "UnableToContactServer" toast on the UI thread.
                        if (!backgroundCheck)
						{
							app.CurrentActivity.RunOnUiThread(() =>
							{
								var toast = Toast.MakeText(((CoreApplication)Android.App.Application.Context), app.Localisation.GetStringWithKey("UnableToContactServer"), ToastLength.Long);
								toast.Show();
							});
						}
						// The warning and blocking dialogs are checked separately, so both can be
						// shown after one failure.
						if (app.CheckIn_ShowWarning)
						{
							var currentActivity = (ICoreActivity)app.CurrentActivity;
							currentActivity.ShowBlockWarningDialog(app.Localisation.GetStringWithKey("FailedCheckInWarning"));
						}
						if (app.CheckIn_BlockSession)
						{
							var currentActivity = (ICoreActivity)app.CurrentActivity;
							currentActivity.ShowBlockingDialog(app.Localisation.GetStringWithKey("FailedCheckInBlocking"));
						}
					});
			}
		}

        /// <summary>
        /// Asks for the languages of this package in raw format, rebuilds the application's
        /// language list from the JSON, and reports the new count.
        /// </summary>
        public static void GetAvailableLanguages(object Caller, Action<int> OnCompletion, Action<string> OnFailure)
        {
            String strSearch = string.Format(cstrGetAvailableLanguages, Android.App.Application.Context.PackageName);
            PerformRequestAsync(Caller, strSearch, new Dictionary<string, string>(),
                str =>
                {
					int numAvailableLanguages = 0;
					try
					{
						CoreApplication app = null;
						if (Caller != null)
						{
							app = GetAppInstanceFromCaller(Caller);

							if (app != null)
							{
								// Each top-level property name becomes a language name; its object
								// value supplies "iso", "active" and "locale", matched without
								// regard to case.
								JObject availableLanguages = JObject.Parse(str);

								// The list is emptied first, so it holds only what this reply
								// lists.
								app.Localisation.AvailableLanguages.Clear();

								foreach (JProperty wrapper in availableLanguages.Properties())
								{
                                    LocalisationService.Language language = new LocalisationService.Language();

                                    language.Name = wrapper.Name;

									foreach (JObject itemDetail in wrapper.Children<JObject>())
									{
										foreach (JProperty itemDetailProperty in itemDetail.Properties())
										{
											Utilities.ConsoleLog(itemDetailProperty.Name + ": " + itemDetailProperty.Value);
                                            if (itemDetailProperty.Name.Equals("iso", StringComparison.OrdinalIgnoreCase))
                                                language.ISO = itemDetailProperty.Value.ToString();

                                            if (itemDetailProperty.Name.Equals("active", StringComparison.OrdinalIgnoreCase))
                                                language.Active = itemDetailProperty.Value.ToString();

                                            if (itemDetailProperty.Name.Equals("locale", StringComparison.OrdinalIgnoreCase))
                                                language.Locale = itemDetailProperty.Value.ToString();

                                        }
									}
									app.Localisation.AvailableLanguages.Add(language);
								}
							}
						}
						// Runs after the loop, so the count reflects the rebuilt list; with no
						// application found, the dereference throws and the catch reports failure.
						numAvailableLanguages = app.Localisation.AvailableLanguages.Count;
						OnCompletion(numAvailableLanguages);
					}
					catch (Exception ex)
					{
						Utilities.ConsoleLog(ex.ToString());
						// Failures are reported with an empty message.
						OnFailure("");
					}
				}
                , ex =>
                {
                    OnFailure("");
                });
        }

        /// <summary>
        /// Sends the English string file as "languageFile" and saves the translated reply, which
        /// comes back raw because the path includes "format=raw".
        /// </summary>
        public static void GetLocalisedResources(object Caller, string strEnglishJson, string ISO, Action<string> OnCompletion, Action<string> OnFailure)
		{
            var dictParams = new Dictionary<string, string>()
			{
                { "languageFile", strEnglishJson },
            };

			PerformRequestAsync(Caller, cstrGetLocalisedResources, dictParams,
				str =>
				{
					CoreApplication app = null;
					if (Caller != null)
					{
						app = GetAppInstanceFromCaller(Caller);

						if (app != null)
						{
							// The current language is switched before the file is written.
							app.Localisation.SetCurrentLanguage(ISO);
							string exportPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
							// For ISO "fr" this gives "Strings_fr.json" in the application data
							// folder; an existing file is overwritten because append is false.
							string filePathLang = Path.Combine(exportPath, "Strings_" + ISO + ".json");
							using (var writer = new StreamWriter(filePathLang, false))
							{
								writer.WriteLine(str);
							}
							OnCompletion(ISO);
						}
					}
				}
				, ex =>
				{
					CoreApplication app = null;
					if (Caller != null)
					{
						app = GetAppInstanceFromCaller(Caller);

                        if (app != null)
                        {
                            // Failure is only reported when an application is found, and then with
                            // the localised "ProblemChangingLanguage" text.
                            OnFailure(app.Localisation.GetStringWithKey("ProblemChangingLanguage"));
                        }
					}
				});
		}

		/// <summary>
		/// Registers the push token for this package; the result is only logged.
		/// </summary>
		public static void RegisterGCM(Context context, string GCMRegistrationID)
		{
			Utilities.ConsoleLog(GCMRegistrationID);
			var dictParams = new Dictionary<string, string>()
												{
													{ "Platform", "Android" },
													{ "Package", Android.App.Application.Context.PackageName },
													{ "Token", GCMRegistrationID}
												};

            // Passing the application as caller makes PerformRequest attach its device and auth
            // data and process the reply.
            var app = (CoreApplication)Android.App.Application.Context;

			PerformRequestAsync(app, cstrRegisterGCM, dictParams,
				str =>
				{
					var nodes = NodeFactory.FromJson(str);
					if (nodes.First() is Node.Internal.Error)
						Utilities.ConsoleLog("GCM ID not registered with CE: " + nodes.First().Name);
					else
						Utilities.ConsoleLog("GCM ID registered with CE");
				}
				, ex =>
				{
					//no feedback in this case
				});
		}

		/// <summary>
		/// Fetches the root brand content with no caller, stores it, and starts image prefetching
		/// on a separate thread.
		/// </summary>
		public static void GetBrandContent(Action OnSuccess,
										   Action OnFailure,
										   string packageName,
										   CoreApplication app,
										   Activity activity)
		{
			PerformRequestAsync(null, cstrGetBrandContent, new Dictionary<string, string>(),
				async str =>
				{
					var nodes = NodeFactory.FromJson(str);
					// Errors are detected by comparing the type name as a string.
					if (nodes.First().Type != "Node.Internal.Error")
					{
						if (nodes.First().HasTag("IsRootContent"))
						{
							// Only an "IsRootContent" tag equal to "1" counts as success.
							if (nodes.First().Tags["IsRootContent"] == "1")
							{
								// The brand content ID is kept both in saved settings and on the
								// application.
								Settings.SaveSetting(Android.App.Application.Context, "BrandContent", nodes.First().ID);
                                app.BrandContent = nodes.First().ID;
                                await app.NodeStore.Add(nodes, serialize: false, available: false, cache: false, cacheimmediately: true);
                                // The cache is saved before OnSuccess, so the stored content is
                                // available when the caller continues.
                                await app.NodeStore.SaveToCache();

								OnSuccess();
								// Prefetching starts only after OnSuccess has been called.
								Thread thread = new Thread(() => {
									// run this on a different thread
									BrowserViewHelper.AddUriToAppImagePrefetchUriHashSet(nodes, activity);
									activity.StartService(new Intent(activity, typeof(ImagePrefetchService)));
								});
								thread.Start();
							}
							else
							{
								OnFailure();
							}
						}
						else
						{
							OnFailure();
						}
					}
					else
					{
						OnFailure();
					}
				}
				, ex =>
				{
					OnFailure();
				});
		}

		/// <summary>
		/// Reversed test: success means the server answered with an authentication demand, so the
		/// brand requires login first.
		/// </summary>
		public static void GetBrandContentWithServerLogin(Action OnSuccess,
													 Action OnFailure,
													 string packageName)
		{
			String strSearch = cstrGetBrandContent;
			PerformRequestAsync(null, strSearch, new Dictionary<string, string>(),
				str =>
				{
					var nodes = NodeFactory.FromJson(str);
					if (nodes.First() is Node.Internal.AuthenticationRequiredError)
						OnSuccess();
					else
						OnFailure();
				}
				, ex =>
				{
					OnFailure();
				});
		}

		/// <summary>
		/// Calls PerformRequest on the calling thread, so it blocks until the reply arrives.
		/// </summary>
		public static IEnumerable<INode> GetServerLaunchLogin(object Caller, string url)
		{
			var parms = new Dictionary<string, string>();
			var strResults = PerformRequest(Caller, url, parms);
			var nodes = NodeFactory.FromJson(strResults);
			return nodes;
		}

        /// <summary>
        /// Blocks on the calling thread; the reply is parsed into nodes after PerformRequest's own
        /// handling.
        /// </summary>
        public static IEnumerable<INode> GetBrandContentNodes(object Caller, string packageName, CoreApplication app)
        {
            var parms = new Dictionary<string, string>();
            var strResults = PerformRequest(Caller, cstrGetBrandContent, parms);
            var nodes = NodeFactory.FromJson(strResults);
            return nodes;
        }

        public static IEnumerable<INode> SearchServices(object Caller, string Keywords)
        {
            var parms = new Dictionary<string, string>();
            // Keywords are sent under the key "k".
            parms["k"] = Keywords;
            var strResults = PerformRequest(Caller, cstrSearchServices, parms);
            var nodes = NodeFactory.FromJson(strResults);
            return nodes;
        }

        public static IEnumerable<INode> QueryWithNode(object Caller, INode node)
        {
            // The node travels as XML under "Node".
            var nodeXML = node.ToXml();

            var parms = new Dictionary<string, string>();
            parms["Node"] = nodeXML;

            var strResults = PerformRequest(Caller, cstrQueryWithNode, parms);
            var nodes = NodeFactory.FromJson(strResults);
            return nodes;
        }

		public static IEnumerable<INode> GetWalletAdditionForm(object Caller, string _secureWalletPickerItemType)
		{
			var parms = new Dictionary<string, string>();
			// The picker item type travels under "type".
			parms["type"] = _secureWalletPickerItemType;
			var strResults = PerformRequest(Caller, cstrGetWalletAdditionForm, parms);
			var nodes = NodeFactory.FromJson(strResults);
			return nodes;
		}

        /// <summary>
        /// Sends a click on the given node and returns the parsed reply. When the reply is a user
        /// node, the request kept from an authentication demand is replayed and its reply returned
        /// instead. Returns null for a null node.
        /// </summary>
        public static IEnumerable<INode> HandleControlClickEvent(object Caller, INode node)
		{
            if (node != null)
			{
                var parms = new Dictionary<string, string>();
                parms["Node"] = node.ToXml();
                parms["Event"] = "Click";
                var strResults = PerformRequest(Caller, cstrHandleControlClickEventWithNode, parms);
                var nodes = NodeFactory.FromJson(strResults);

                // The post-login steps only run when the reply holds at least one node and there
                // is a caller.
                if (nodes.Count() > 0)
                {
                    CoreApplication app = null;
                    app = Caller != null ? GetAppInstanceFromCaller(Caller) : null;

                    if (Caller != null)
                    {
                        app.HandleClientActions(nodes.First(), false, false);
                        if(nodes.First() is Node.Internal.User)
                        {
                            app.FormValues.Clear();

                            // The replay is skipped when the reply already navigates back, but the
                            // kept request is cleared either way.
                            if (postCallBackPerformRequest != null)
                            {
                                if (!nodes.First().Tags.ContainsKey("ClientAction.Navigate.Back.ToID"))
                                    strResults = PerformRequest(postCallBackPerformRequest.Item1, postCallBackPerformRequest.Item2, postCallBackPerformRequest.Item3);

                                postCallBackPerformRequest = null;
                            }

                        }
                    }
                }

                // Parses again from the string, which is either the original reply or the replay's
                // reply.
                return NodeFactory.FromJson(strResults);
			}
			return null;
		}

		/// <summary>
		/// Sends a "Checkout" event for the bucket through the event endpoint without a node, then
		/// handles a user-node reply the same way as the other submit methods.
		/// </summary>
		public static IEnumerable<INode> SubmitBucket(object Caller, string _bucketID)
		{
			var parms = new Dictionary<string, string>();
			parms["ControlNodeID"] = _bucketID;
			parms["Event"] = "Checkout";
			var strResults = PerformRequest(Caller, cstrHandleControlClickEvent, parms);
			var nodes = NodeFactory.FromJson(strResults);

            if (nodes.Count() > 0 && nodes.First() is Node.Internal.User)
            {
                CoreApplication app = null;
                if (Caller != null)
                {
                    app = GetAppInstanceFromCaller(Caller);
                    app.HandleClientActions(nodes.First(), false, false);
                    app.FormValues.Clear();
                }

                // Unlike HandleControlClickEvent, the kept request is replayed here even without a
                // caller and even when the reply navigates back.
                if (postCallBackPerformRequest != null)
                {
                    strResults = PerformRequest(postCallBackPerformRequest.Item1, postCallBackPerformRequest.Item2, postCallBackPerformRequest.Item3);
                    postCallBackPerformRequest = null;
                }

            }

			return NodeFactory.FromJson(strResults);
		}

        /// <summary>
        /// No parameters are passed; PerformRequest creates the dictionary.
        /// </summary>
        public static IEnumerable<INode> GetAccountEditor(object Caller)
        {
            var strResults = PerformRequest(Caller, cstrGetAccountEditor, null);
            var nodes = NodeFactory.FromJson(strResults);
            return nodes;
        }


		/// <summary>
		/// Sends the node as XML with no caller and passes the server's first node to OnSuccess.
		/// </summary>
		public static void AddBookmark(object Caller, INode node, Action<INode> OnSuccess, Action OnFailure)
		{
            // With no arguments, string.Format returns the path unchanged.
            var uristrAddBookmark = string.Format(cstrAddBookmark);
			var dictParams = new Dictionary<string, string>();
			dictParams["node"] = node.ToXml();
			PerformRequestAsync(null, uristrAddBookmark, dictParams,
				str =>
				{
					var nodes = NodeFactory.FromJson(str);
					if (nodes.First().Type != "Node.Internal.Error")
						OnSuccess(nodes.First());
					else
						OnFailure();
				}
				, ex =>
				{
					OnFailure();
				});
		}

		public static void RemoveBookmark(object Caller, INode node, Action<INode> OnSuccess, Action OnFailure)
		{
			var uristrRemoveBookmark = string.Format(cstrRemoveBookmark);
			var dictParams = new Dictionary<string, string>();
			dictParams["node"] = node.ToXml();
			PerformRequestAsync(null, uristrRemoveBookmark, dictParams,
				str =>
				{
					var nodes = NodeFactory.FromJson(str);
					if (nodes.First().Type != "Node.Internal.Error")
						OnSuccess(node);
					else
						OnFailure();
				}
				, ex =>
				{
					OnFailure();
				});
		}

		/// <summary>
		/// Sends the link text under "value" and the context node's XML under "contextnode".
		/// </summary>
		public static IEnumerable<INode> SubmitAppLinkString(object Caller, string strAppLinkString, string strContextNodeXML)
		{
			var parms = new Dictionary<string, string>();
			parms["value"] = strAppLinkString;
			parms["contextnode"] = strContextNodeXML;
			var strResults = PerformRequest(Caller, cstrSubmitAppLinkString, parms);
			var nodes = NodeFactory.FromJson(strResults);
			return nodes;
		}

		/// <summary>
		/// Same click submission and post-login replay as SubmitBucket, but sending the node's XML
		/// to the event endpoint that takes a node.
		/// </summary>
		public static IEnumerable<INode> SubmitBarcodePickerResult(object Caller, INode Node)
		{
			var parms = new Dictionary<string, string>();
			parms["Node"] = Node.ToXml();
			parms["Event"] = "Click";
			var strResults = PerformRequest(Caller, cstrHandleControlClickEventWithNode, parms);
			var nodes = NodeFactory.FromJson(strResults);

            if (nodes.Count() > 0 && nodes.First() is Node.Internal.User)
            {
                CoreApplication app = null;
                if (Caller != null)
                {
                    app = GetAppInstanceFromCaller(Caller);
                    app.HandleClientActions(nodes.First(), false, false);
                    app.FormValues.Clear();
                }

                if (postCallBackPerformRequest != null)
                {
                    strResults = PerformRequest(postCallBackPerformRequest.Item1, postCallBackPerformRequest.Item2, postCallBackPerformRequest.Item3);
                    postCallBackPerformRequest = null;
                }

            }

			return NodeFactory.FromJson(strResults);
		}

        /// <summary>
        /// Identical flow to SubmitBarcodePickerResult, for the payment card picker.
        /// </summary>
        public static IEnumerable<INode> SubmitPaymentCardPickerResult(object Caller, INode Node)
        {
            var parms = new Dictionary<string, string>();
            parms["Node"] = Node.ToXml();
            parms["Event"] = "Click";
            var strResults = PerformRequest(Caller, cstrHandleControlClickEventWithNode, parms);
            var nodes = NodeFactory.FromJson(strResults);

            if (nodes.Count() > 0 && nodes.First() is Node.Internal.User)
            {
                CoreApplication app = null;
                if (Caller != null)
                {
                    app = GetAppInstanceFromCaller(Caller);
                    app.HandleClientActions(nodes.First(), false, false);
                    app.FormValues.Clear();
                }

                if (postCallBackPerformRequest != null)
                {
                    strResults = PerformRequest(postCallBackPerformRequest.Item1, postCallBackPerformRequest.Item2, postCallBackPerformRequest.Item3);
                    postCallBackPerformRequest = null;
                }

            }

            return NodeFactory.FromJson(strResults);
        }

		/// <summary>
		/// Sends no parameters of its own and returns the reply parsed into nodes.
		/// </summary>
		public static IEnumerable<INode> RequestVoucherUnlock(object Caller)
		{
			var parms = new Dictionary<string, string>();

			var strResults = PerformRequest(Caller, cstrRequestVoucherUnlock, parms);
			var nodes = NodeFactory.FromJson(strResults);

			return NodeFactory.FromJson(strResults);

		}

		public static void GetAutoCompleteResults(object Caller, INode node, Action<INode> OnSuccess, Action OnFailure)
		{
			var uristrAddBookmark = string.Format(cstrAddBookmark);
			var dictParams = new Dictionary<string, string>();
			PerformRequestAsync(null, uristrAddBookmark, dictParams,
				str =>
				{
					var nodes = NodeFactory.FromJson(str);
					if (nodes.First().Type != "Node.Internal.Error")
						OnSuccess(nodes.First());
					else
						OnFailure();
				}
				, ex =>
				{
					OnFailure();
				});
		}

        /// <summary>
        /// Posts to any relative path under the host root and parses the reply.
        /// </summary>
        public static IEnumerable<INode> GetEndPointUrl(object Caller, string strUrl)
        {
            var parms = new Dictionary<string, string>();
            var strResults = PerformRequest(Caller, strUrl, parms);
            var nodes = NodeFactory.FromJson(strResults);

            return nodes;
        }

		/// <summary>
		/// Same as GetEndPointUrl; any login handling comes from PerformRequest's processing of the
		/// reply.
		/// </summary>
		public static IEnumerable<INode> ServerLogin(object Caller, string strUrl)
		{
			var parms = new Dictionary<string, string>();
			var strResults = PerformRequest(Caller, strUrl, parms);
			var nodes = NodeFactory.FromJson(strResults);

			return nodes;
		}

		public static void GetRegionChangedGeoTags(object Caller, string partUri, double latitude, double longitude, float radius, Action<IEnumerable<INode>> OnSuccess, Action OnFailure)
		{
			// Drops the first seven characters and turns dots into slashes; for example
			// "abcdefgA.B.C" becomes the path "A/B/C".
			var uristrSearch = partUri.Substring(7, partUri.Length - 7);
			uristrSearch = uristrSearch.Replace('.', '/');
            var dictParams = new Dictionary<string, string>();
			dictParams["c3-mapregion-latitude"] = latitude.ToString(CultureInfo.InvariantCulture);
			dictParams["c3-mapregion-longitude"] = longitude.ToString(CultureInfo.InvariantCulture);
			// Radius has three decimals, so 150.5 is sent as "150.500"; the coordinates use the
			// invariant culture so they always have a dot.
			dictParams["c3-mapregion-radius"] = radius.ToString("F3", CultureInfo.InvariantCulture);
			PerformRequestAsync(null, uristrSearch, dictParams,
				str =>
				{
					var nodes = NodeFactory.FromJson(str);
					if (nodes.First().Type != "Node.Internal.Error")
						OnSuccess(nodes);
					else
						OnFailure();
				}
				, ex =>
				{
					OnFailure();
				});
		}
		/// <summary>
		/// Passes the first node's name to OnSuccess, so the region data arrives as one string.
		/// </summary>
		public static void GetRegionsForMonitoring(object Caller, Action<string> OnSuccess, Action OnFailure)
		{
			var uristrSearch = string.Format(cstrGetRegionsForMonitoring);
			PerformRequestAsync(null, uristrSearch, null,
				str =>
				{
					var nodes = NodeFactory.FromJson(str);
					if (nodes.First().Type != "Node.Internal.Error")
						OnSuccess(nodes.First().Name);
					else
						OnFailure();
				}
				, ex =>
				{
					OnFailure();
				});
		}
		/// <summary>
		/// Reports a region or beacon event; on a thrown failure the parameters are queued and
		/// saved for later sending. There is no failure callback, and an error reply is dropped
		/// without notice.
		/// </summary>
		public static void RegisterRegionEvent(object Caller, Action<IEnumerable<INode>> OnSuccess, string strEventType, string strAt, string strMonitorRegionID, string strBeaconUUID, string strBeaconMajor, string strBeaconMinor, string strType)
		{
			var strSearch = string.Format(cstrRegisterRegionEvent);
			var dictParams = new Dictionary<string, string>();
			dictParams["eventtype"] = strEventType;
			dictParams["at"] = strAt;
			dictParams["id"] = strMonitorRegionID;
			dictParams["uuid"] = strBeaconUUID;
			dictParams["major"] = strBeaconMajor;
			dictParams["minor"] = strBeaconMinor;
			dictParams["type"] = strType;
			PerformRequestAsync(Caller, strSearch, dictParams,
				str =>
				{
					var nodes = NodeFactory.FromJson(str);
					if (nodes.First().Type != "Node.Internal.Error")
                        OnSuccess(nodes);
				}
				, ex =>
				{
					// The closure still holds the dictionary, now including the c3- keys
					// PerformRequest added, and all of it is saved as one JSON string.
					var dictParamsJSONString = Newtonsoft.Json.JsonConvert.SerializeObject(dictParams, Newtonsoft.Json.Formatting.None);
					
					if (Caller != null)
					{
						CoreApplication app = null;
						app = GetAppInstanceFromCaller(Caller);

						// A new GUID key per failure keeps queued entries from overwriting each
						// other; with no application found this throws.
						app.CachedRegisterRegionEvents.Add(Guid.NewGuid().ToString(), dictParamsJSONString);
                        Task.Run(() =>
                        {
                            // Saving runs on a background task so the callback does not wait on
                            // storage.
                            Settings.SerializeCachedRegisteredRegionEvents(app, app.CachedRegisterRegionEvents);
                        });

					}
				}
				);
		}

        /// <summary>
        /// Sends no caller, so no device or auth data goes with it; any non-error reply passes all
        /// nodes to OnSuccess.
        /// </summary>
        public static void GetWidgetContent(object Caller, Action<IEnumerable<INode>> OnSuccess, Action OnFailure)
        {
            var dictParams = new Dictionary<string, string>();
            PerformRequestAsync(null, cstrGetWidgetContent, dictParams,
                str =>
                {
                    var nodes = NodeFactory.FromJson(str);
                    if (nodes.First().Type != "Node.Internal.Error")
                        OnSuccess(nodes);
                    else
                        OnFailure();
                }
                , ex =>
                {
                    OnFailure();
                });
        }

        #endregion
    }
}
