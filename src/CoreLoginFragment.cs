/*
 * Runs the sign-in screen hosted by an ABS_Login_Activity. Once the activity exists, it localises
 * the labels, prefills the saved phone number and PIN, and wires the two buttons. Login validates
 * the fields, checks connectivity, then chains asynchronous callbacks: the phone number is
 * sanitised, the login is sent, the content root is resolved to a node id, and a browser activity
 * opens at that node before the login activity finishes. Every failure path hides the progress,
 * re-enables the Login button with its normal label and shows a toast, so the screen is ready for
 * another try.
 */
using System;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;

namespace Core
{
    public class CoreLoginFragment : Android.Support.V4.App.Fragment
    {
        private CoreApplication app;
        internal ABS_Login_Activity activity = null;

        public string tabTag;

        /// <summary>
        /// Android recreates fragments through this empty constructor, so it must stay public and
        /// parameterless.
        /// </summary>
        public CoreLoginFragment()
        {

        }

        public static CoreLoginFragment newInstance(string _tabTag)
        {
            var fragment = new CoreLoginFragment();
            fragment.tabTag = _tabTag;

            return fragment;
        }

        public override void OnAttach(Activity _activity)
        {

            base.OnAttach(_activity);

            // The cast throws if the host is any other activity type, and every later step relies
            // on this field.
            activity = (ABS_Login_Activity)_activity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
        {

            View view = inflater.Inflate(Resource.Layout.LoginFragment, container, false);

            return view;
        }

        public override void OnActivityCreated(Bundle p0)
        {

            base.OnActivityCreated(p0);

            app = (CoreApplication)activity.Application;

            // Views are looked up on the activity, which works because the inflated layout is
            // attached by the time OnActivityCreated runs.
            LinearLayout loginLayout = activity.FindViewById<LinearLayout>(Resource.Id.loginLayout);
            Button buttonLogin = activity.FindViewById<Button>(Resource.Id.buttonLogin);
            Button buttonForgotPassword = activity.FindViewById<Button>(Resource.Id.buttonForgotPassword);
            EditText textLoginPhone = activity.FindViewById<EditText>(Resource.Id.textLoginPhone);
            EditText textLoginPIN = activity.FindViewById<EditText>(Resource.Id.textLoginPIN);
            TextView labelPhoneNumber = activity.FindViewById<TextView>(Resource.Id.labelPhoneNumber);

            labelPhoneNumber.Text = app.Localisation.GetStringWithKey("PhoneNumber");

            TextView labelPassword = activity.FindViewById<TextView>(Resource.Id.labelPassword);

            labelPassword.Text = app.Localisation.GetStringWithKey("PasswordSlashPin");

            buttonLogin.Text = app.Localisation.GetStringWithKey("Login");
            buttonForgotPassword.Text = app.Localisation.GetStringWithKey("ForgotPassword");

            // Prefilled from stored settings, so a returning user can tap Login straight away.
            textLoginPhone.Text = Settings.GetSetting(activity, "PhoneNumber");
            textLoginPIN.Text = Settings.GetSetting(activity, "PIN");

            buttonLogin.Click += (sender, e) =>
            {
                // check to see if the fields are filled in

                Regex regexPhone = new Regex(@"^\s*\d+\s*$");
                // Allows digits only, with optional surrounding whitespace: ' 0123 ' passes, but
                // '01 23' and an empty field fail.
                bool isPhoneValid = regexPhone.IsMatch(textLoginPhone.Text);

                // The pattern is unanchored, so any four consecutive word characters anywhere
                // pass: 1234 and abcd! pass, while 12 34 fails.
                Regex regexPIN = new Regex(@"\w{4}");
                bool isPINValid = regexPIN.IsMatch(textLoginPIN.Text);

                if (!isPhoneValid || !isPINValid)
                {
                    // Restores the button and progress state in the same form every failure path
                    // uses, then shows the message.
                    activity.RunOnUiThread(() =>
                    {
                        activity.HideProgress();

                        buttonLogin.Enabled = true;
                        buttonLogin.Text = app.Localisation.GetStringWithKey("Login");

                        Toast.MakeText(activity, app.Localisation.GetStringWithKey("EmptyLoginFields"), ToastLength.Short).Show();
                    });
                }
                else
                {

                    // check to see if we don't have network, and if we don't, what action needs to be taken

                    if (Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connected)
                    {

                        // Disabled while the request is in flight, so repeated taps cannot start a
                        // second login.
                        buttonLogin.Enabled = false;
                        buttonLogin.Text = app.Localisation.GetStringWithKey("LoggingIn") + "...";

                        activity.ShowProgress(app.Localisation.GetStringWithKey("PleaseWait") + "...", app.Localisation.GetStringWithKey("LoggingIn"));

                        // The login runs only with the sanitised number; the raw field text is
                        // never passed to Login.
                        Communications.SanitisePhoneNumber(
                            activity,
                            textLoginPhone.Text,
                            /* sanitised */
                       (strSanitised) =>
                       {
                           Communications.Login(
                               activity,
                               strSanitised,
                               textLoginPIN.Text,
                               /* on success */
                              () =>
                              {
                                     // get node id (needs to be called off main thread)
                                     activity.RunOnUiThread(() =>
                                     {
                                         // Restored before navigation starts, while the progress
                                         // stays shown until the browser activity is launched.
                                         buttonLogin.Enabled = true;
                                         buttonLogin.Text = app.Localisation.GetStringWithKey("Login");

										string content = String.Empty;
										app = (CoreApplication)activity.Application;
										// For this one package the content root comes from a
										// stored setting; every other package uses the
										// application's BrandContent.
										if (app.PackageName == "net.galnora.core")
										{
											content = Settings.GetSetting(activity, "ContentRoot");
										}
										else
										{
											content = app.BrandContent;
										}

										
										// Asks for the root node whose query is the chosen
										// content; the callback receives that node's id.
										var q1Dictionary = new System.Collections.Generic.Dictionary<string, string>()
                                        {
                                            {"InitType","Root"},
                                            {"Query",content}
                                        };
										NavigationProcessor.GetNodeIDForNavAction(q1Dictionary, activity, /* on subscribed */ (strNodeID) =>
											{
												// get node id on UI thread
												activity.RunOnUiThread(() =>
												{
													Intent i = new Intent();

													i.SetClass(activity, typeof(ABS_Browser_Activity));
													i.AddFlags(ActivityFlags.NewTask);

													// Passes the node id and marks it as the root, so
													// the browser activity opens at the top of the
													// content.
													i.PutExtra("NodeID", strNodeID);
													i.PutExtra("IsRoot", true);

													StartActivity(i);

													// Finishing removes the login screen from the back
													// stack, so pressing back in the browser does not
													// return to it.
													activity.Finish();

													activity.HideProgress();

													return;
												});
											}
										);
									});
                              },
                          /* on failure */
                              (strLoginError) =>
                              {
                                         // show a login error toast on UI thread
                                         activity.RunOnUiThread(() =>
                                     {
                                         activity.HideProgress();

                                         buttonLogin.Enabled = true;
                                         buttonLogin.Text = app.Localisation.GetStringWithKey("Login");

                                         // Shows the error text from the login call as it is.
                                         Toast.MakeText(activity, strLoginError, ToastLength.Short).Show();
                                     });
                                  });
                       },
                       /* sanitise error */
                        (strSanitiseError) =>
                        {
                            activity.RunOnUiThread(() =>
                            {
                                activity.HideProgress();

                                buttonLogin.Enabled = true;
                                buttonLogin.Text = app.Localisation.GetStringWithKey("Login");

                                // A sanitisation failure shows its own message text, and no login
                                // is sent.
                                Toast.MakeText(activity, strSanitiseError, ToastLength.Short).Show();
                            });
                        }

                    );
                    }
                    else if (Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connecting)
                    {
                        // While connecting, or with no network, only a toast is shown; the button
                        // and progress are left untouched.
                        Toast.MakeText(activity, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
                    }
                    else
                    {
                        Toast.MakeText(activity, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
                    }
                }
            };

            // make the forgot password button not have a background

            buttonForgotPassword.SetBackgroundDrawable(null);

            // Opens the reset page in a browser view, passing the app's package name as the brand
            // query value.
            buttonForgotPassword.Click += (sender, e) =>
            {
                Intent i = new Intent(Intent.ActionView, Android.Net.Uri.Parse(string.Format("https://password-reset.example/reset?brand={0}", this.app.PackageName)));
                StartActivity(i);
            };
        }

        /// <summary>
        /// These lifecycle and menu overrides only call the base and hold no state of their own.
        /// </summary>
        public override void OnCreateContextMenu(IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
        {

            base.OnCreateContextMenu(menu, view, menuInfo);
        }

        public override void OnPause()
        {
            base.OnPause();
        }

        public override void OnResume()
        {
            base.OnResume();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
