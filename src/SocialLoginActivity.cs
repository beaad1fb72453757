/*
 * Runs a social login for one SocialLoginPicker node, whose ID arrives as an intent extra, against
 * Twitter through OAuth1 or Facebook or Google through OAuth2, using Xamarin.Auth. The provider is
 * chosen from the node's Provider value and the keys present in its Tags. On success, that
 * provider's tokens are packed into a small credentials class, serialised to JSON, stored in
 * app.FormValues under the picker's ID and passed to ProcessAuthCreds. That method shows a
 * progress dialog and fetches nodes from the picker's TargetUri. Depending on the result, it
 * either ends with a logged-in toast (plus brand-content loading for a server-launched login) or
 * stores the nodes and opens the browser on the first one. Many ICoreActivity members are left
 * empty here.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Auth;
using Core;
using System.IO;

namespace Core
{
	[Activity(Label = "SocialLoginActivity")]
	public class SocialLoginActivity : Base_ActionBarActivity, ICoreActivity
	{
		private Node.FormControls.SocialLoginPicker socialLoginPicker;
		private CoreApplication app;

		/// <summary>
		/// These classes give the shape of the JSON stored in FormValues; the property names become
		/// the JSON keys as written, for example userid, token and secret.
		/// </summary>
		public class TwitterAuthCredentials
		{			
			public string userid { get; set; }
			public string token { get; set; }
			public string secret { get; set; }
		}

		public class FacebookAuthCredentials
		{			
			public string token { get; set; }
			public string expiration { get; set; }
		}

		public class GoogleAuthCredentials
		{			
			public string token { get; set; }
			public string expiration { get; set; }
		}

		private bool _activityCreated = false;
		public bool activityCreated
		{
			get { return this._activityCreated; }
			set
			{
				this._activityCreated = value;
			}
		}
		public string activityRefTrackingID { get; set; }

		/// <summary>
		/// This activity keeps no bitmap cache; the getter returns null.
		/// </summary>
		public IDictionary<string, Android.Graphics.Bitmap> BitmapCache
		{
			get
			{
				return null;
			}
		}

		public ProgressDialog pd;

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState); 

			app = ((CoreApplication)Application);

			// Create progress dialog
			pd = new ProgressDialog(this);

			// The picker ID comes from the launching intent, and the cast expects the node store
			// to hold a SocialLoginPicker under that ID.
			string nodeSocialLoginPickerID = Intent.GetStringExtra ("NodeSocialLoginPickerID");
			socialLoginPicker = (Node.FormControls.SocialLoginPicker)app.NodeStore.NodeWithID (nodeSocialLoginPickerID);

			// Each branch runs only when the provider matches and both required tag keys exist;
			// when none match, OnCreate starts no login screen.
			if (socialLoginPicker.Provider == "Twitter" && socialLoginPicker.HasTags ()
				&& socialLoginPicker.Tags.ContainsKey ("Twitter.ConsumerKey") && socialLoginPicker.Tags.ContainsKey ("Twitter.ConsumerSecret")) {
				string twitterConsumerKey = socialLoginPicker.Tags ["Twitter.ConsumerKey"];
				string twitterConsumerSecret = socialLoginPicker.Tags ["Twitter.ConsumerSecret"];
				var auth = new OAuth1Authenticator (
					consumerKey: twitterConsumerKey,
					consumerSecret: twitterConsumerSecret,
					requestTokenUrl: new Uri ("https://api.twitter.com/oauth/request_token"),
					authorizeUrl: new Uri ("https://api.twitter.com/oauth/authorize"),
					accessTokenUrl: new Uri ("https://api.twitter.com/oauth/access_token"),
					callbackUrl: new Uri ("https://auth.example/wait")
				);

				// Completed fires when the login screen ends; an unauthenticated result finishes
				// this activity without showing a message.
				auth.Completed += (s, ee) => {
					if (!ee.IsAuthenticated)
					{
						this.Finish();
						return;
					}

					var twitUserId = ee.Account.Properties.ContainsKey("user_id") ? ee.Account.Properties["user_id"] : string.Empty;
					var twitToken = ee.Account.Properties.ContainsKey("oauth_token") ? ee.Account.Properties["oauth_token"] : string.Empty;
					var twitTokenSecret = ee.Account.Properties.ContainsKey("oauth_token_secret") ? ee.Account.Properties["oauth_token_secret"] : string.Empty;

					// Credentials are kept only when all three values are non-empty; otherwise the
					// handler does nothing more.
					if(!String.IsNullOrEmpty(twitUserId) && !String.IsNullOrEmpty(twitToken) && !String.IsNullOrEmpty(twitTokenSecret))
					{
						TwitterAuthCredentials creds = new TwitterAuthCredentials
						{
							userid = twitUserId,
							token = twitToken,
							secret = twitTokenSecret
						};

						var creds_json = Newtonsoft.Json.JsonConvert.SerializeObject(creds);
						app.FormValues[socialLoginPicker.ID] = creds_json;

						ProcessAuthCreds(creds_json);
					}			
				};

				// GetUI returns an Intent for the provider's login screen, which opens above this
				// activity while Completed reports the outcome back here.
				var ui = auth.GetUI(this);
				StartActivity(ui);
			}

			else if (socialLoginPicker.Provider == "Facebook" && socialLoginPicker.HasTags ()
				&& socialLoginPicker.Tags.ContainsKey ("Facebook.AppId") && socialLoginPicker.Tags.ContainsKey ("Facebook.Scope")) {
				string facebbokAppID = socialLoginPicker.Tags ["Facebook.AppId"];
				string facebookScope = socialLoginPicker.Tags ["Facebook.Scope"];
				var auth = new OAuth2Authenticator (
					clientId: facebbokAppID,
					scope: facebookScope,
					authorizeUrl: new Uri ("https://m.facebook.com/dialog/oauth/"),
					redirectUrl: new Uri ("https://www.facebook.com/connect/login_success.html"));

				// AllowCancel lets the user back out of the login screen; that outcome reaches the
				// IsAuthenticated check in Completed.
				auth.AllowCancel = true;

				auth.Completed += (s, ee) => {
					if (!ee.IsAuthenticated)
					{
						this.Finish();
						return;
					}

					var fbAccessToken = ee.Account.Properties.ContainsKey("access_token") ? ee.Account.Properties["access_token"] : string.Empty;
					var fbExpiresIn = ee.Account.Properties.ContainsKey("expires_in") ? ee.Account.Properties["expires_in"] : string.Empty;

					if(!String.IsNullOrEmpty(fbAccessToken) && !String.IsNullOrEmpty(fbExpiresIn))
					{
						// expires_in is a count of seconds from now, turned into an absolute UTC
						// time in the "u" format; for example, 3600 seconds after 10:00:00 UTC
						// gives a string ending in 11:00:00Z.
						string fbExpiration = DateTime.UtcNow.AddSeconds(Double.Parse(fbExpiresIn)).ToString("u");
						FacebookAuthCredentials creds = new FacebookAuthCredentials
						{
							token = fbAccessToken,
							expiration = fbExpiration
						};

						var creds_json = Newtonsoft.Json.JsonConvert.SerializeObject(creds);
						app.FormValues[socialLoginPicker.ID] = creds_json;

						ProcessAuthCreds(creds_json);
					}
				};

				var ui = auth.GetUI (this);
				StartActivity (ui);
			}

			else if (socialLoginPicker.Provider == "Google" && socialLoginPicker.HasTags ()
				&& socialLoginPicker.Tags.ContainsKey ("Google.ClientId") && socialLoginPicker.Tags.ContainsKey ("Google.ClientSecret")) {
				// Unlike the Facebook branch, the scope is fixed to openid email, and a client
				// secret and token URL are passed as well.
				var auth = new OAuth2Authenticator (
					clientId: socialLoginPicker.Tags ["Google.ClientId"],
					clientSecret: socialLoginPicker.Tags ["Google.ClientSecret"],
					scope: "openid email",
					authorizeUrl: new Uri ("https://accounts.google.com/o/oauth2/auth"),
					redirectUrl: new Uri ("https://auth.example/wait"),
					accessTokenUrl: new Uri ("https://accounts.google.com/o/oauth2/token")
				);

				auth.Completed += (s, ee) => {
					if (!ee.IsAuthenticated)
					{
						this.Finish();
						return;
					}

					var googleAccessToken = ee.Account.Properties.ContainsKey("access_token") ? ee.Account.Properties["access_token"] : string.Empty;
					var googleExpiresIn = ee.Account.Properties.ContainsKey("expires_in") ? ee.Account.Properties["expires_in"] : string.Empty;

					if(!String.IsNullOrEmpty(googleAccessToken) && !String.IsNullOrEmpty(googleExpiresIn))
					{
						string googleExpiration = DateTime.UtcNow.AddSeconds(Double.Parse(googleExpiresIn)).ToString("u");
						GoogleAuthCredentials creds = new GoogleAuthCredentials
						{
							token = googleAccessToken,
							expiration = googleExpiration
						};

						var creds_json = Newtonsoft.Json.JsonConvert.SerializeObject(creds);
						app.FormValues[socialLoginPicker.ID] = creds_json;

						ProcessAuthCreds(creds_json);
					}
				};

				var ui = auth.GetUI (this);
				StartActivity (ui);
			}
		}

		/// <summary>
		/// Dialog and toast changes are posted through RunOnUiThread. FetchNodesWithPartUri takes
		/// one callback for the fetched nodes and one for an error; the error callback dismisses
		/// the dialog and shows the cancelled-login alert.
		/// </summary>
		public void ProcessAuthCreds(string json) {
			app.FormValues [socialLoginPicker.ID] = json;

			RunOnUiThread (() => {
				pd.SetMessage (app.Localisation.GetStringWithKey ("ProcessingCredentials"));
				pd.Show();
			});

			NodeFactory.FetchNodesWithPartUri (this, socialLoginPicker.TargetUri, async (nodes) => {				
				// An empty result leads to no further step, so the dialog stays shown.
				if(nodes.Count() > 0) {
					// A User node as the first result means the login succeeded: the toast is
					// shown and the activity finishes, and the rest of this branch runs only for a
					// login launched from the server.
					if(nodes.First() is Node.Internal.User) {
						RunOnUiThread (() => {
							pd.Dismiss();
							Toast.MakeText(((CoreApplication)Application.Context), app.Localisation.GetStringWithKey ("YouHaveBeenLoggedIn"), ToastLength.Long).Show();
						});
						Finish();

						// get brand content
						if (app.ServerLaunchLogin) {
							IEnumerable<INode> listNodes = 
								Communications.GetBrandContentNodes(this, Application.Context.PackageName, app);

							// Brand content is applied only when the first node is not an error
							// and its IsRootContent tag equals "1". It is then saved as a setting,
							// set on app and added to the node store, after which
							// ServerLaunchLogin is cleared.
							if (listNodes.First ().Type != "Node.Internal.Error") {
								if (listNodes.First ().HasTag ("IsRootContent")) {
									if (listNodes.First ().Tags ["IsRootContent"] == "1") {
										Core.Settings.SaveSetting (Application.Context, "BrandContent", listNodes.First ().ID);
										app.BrandContent = listNodes.First ().ID;
										await app.NodeStore.Add (listNodes, false, false, false, true);

										app.ServerLaunchLogin = false;

										Dictionary<string, string> extractedParams = new Dictionary<string, string> ();
										extractedParams.Add ("InitType", "Root");
										extractedParams.Add ("Query", listNodes.First ().ID);

										// This resolves the root node ID, opens the browser as a
										// new task with IsRoot set, and then finishes and clears
										// every activity tracked during the server-launched login;
										// exceptions in that cleanup are swallowed.
										NavigationProcessor.GetNodeIDForNavAction (extractedParams, this, (strNodeID) => {
											RunOnUiThread (() => {
												var intent = new Intent();
												intent.SetClass(this, typeof(ABS_Browser_Activity));
												intent.AddFlags(ActivityFlags.NewTask);
												intent.PutExtra ("NodeID", strNodeID);
												intent.PutExtra ("IsRoot", true);
												StartActivity(intent);

												try
												{
													foreach (ICoreActivity activity in app.ServerLaunchLoginActivityTracker)
													{
														if (activity != null) {
															activity.FinishActivity();
														}
													}
													app.ServerLaunchLoginActivityTracker.Clear();
												}
												catch
												{
												}
											});
										});
									}
								}
							} else {
								// When the first node is an error node, its Name is used as the
								// toast text.
								RunOnUiThread (() => {
									Toast.MakeText(((CoreApplication)Application.Context), listNodes.First ().Name, ToastLength.Long).Show();
								});
							}
						}
					}
					else
					{
						// For any other first node, all returned nodes are added to the store
						// before the browser opens on the first node's ID.
						await app.NodeStore.Add(nodes, true, false, false, true);

						RunOnUiThread(() => {
							pd.Dismiss();
							var intent = new Intent();
							intent.SetClass(this, typeof(ABS_Browser_Activity));
							intent.AddFlags(ActivityFlags.NewTask);
							intent.PutExtra ("NodeID", nodes.FirstOrDefault ().ID);
							StartActivity(intent);
						});

						Finish();
					}
				}
			}, 
			(ex) => {				
				RunOnUiThread (() => {
					pd.Dismiss();
					ShowCancelledAuthentication();
				});
			});
		}

		/// <summary>
		/// The alert is shown only while the activity is not already finishing, and its OK button
		/// finishes the activity.
		/// </summary>
		private void ShowCancelledAuthentication() {
			if (IsFinishing == false) {
				Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder (this);
				builder.SetMessage (app.Localisation.GetStringWithKey ("LoginCancelled"));
				builder.SetPositiveButton (app.Localisation.GetStringWithKey ("OK"), (o, e) => {							
					Finish();
				});
				builder.Create().Show();
			}
		}

		public void ShowDialog (string title, string msg, bool finish = true) {}

		public void ShowToast(string msg) {
			RunOnUiThread (() => {
				Toast.MakeText(this, msg, ToastLength.Long).Show();
			});
		}

		public void ShowProgress(string Message)
		{}

		public void ShowProgress(string Message, string Title)
		{}

		public void ShowProgress(string Message, string Title, bool IsCancelable)
		{}

		/// <summary>
		/// This is the only ShowProgress overload with a body; the cancel flag controls both
		/// back-button cancelling and dismissal on an outside touch.
		/// </summary>
		public void ShowProgress(string Message, bool IsCancelable)
		{
			RunOnUiThread(() =>
				{
					pd.SetMessage(Message);
					pd.Indeterminate = true;
					pd.SetCancelable(IsCancelable);
					pd.SetCanceledOnTouchOutside(IsCancelable);
					pd.Show();
				});
		}

		/// <summary>
		/// Hide keeps the dialog for later Show calls, unlike the Dismiss calls in
		/// ProcessAuthCreds.
		/// </summary>
		public void HideProgress ()
		{
			RunOnUiThread (() => {
				if(pd.IsShowing) {
					pd.Hide();
				}
			});
		}

		public void SessionReset ()
		{}

		public void SessionResetVouchers ()
		{}

		public void ShowBlockingDialog (string msg)
		{}

		public void HideBlockingDialog ()
		{}

		public void ShowBlockWarningDialog (string msg)
		{}

		public void FinishActivity ()
		{
			this.Finish ();
		}

		public void RefreshView () {}

		/// <summary>
		/// Converts screen pixels to dp by dividing by the density; for example, 1080 px wide at
		/// density 3 gives 360 dp. The raw pixel width is stored too.
		/// </summary>
		public void GetMetrics()
		{
			Android.Views.Display display = this.WindowManager.DefaultDisplay;
			Android.Util.DisplayMetrics metrics = new Android.Util.DisplayMetrics();
			display.GetMetrics(metrics);
			this.activityDensity = this.Resources.DisplayMetrics.Density;
			activityHeightDp = metrics.HeightPixels / activityDensity;
			activityWidthDp = metrics.WidthPixels / activityDensity;
			activityWidthPx = metrics.WidthPixels;
		}
	}
}
