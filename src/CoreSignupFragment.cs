/*
 * Shows the sign-up form inside the login activity and runs the sign-up flow from its confirm
 * button. A press checks connectivity and then validates phone, PIN, name and email with patterns.
 * Valid input runs a chain of callbacks: sanitise the phone number, register, log in, resolve the
 * root node, then open the browser activity as the root. Each failure callback in that chain hides
 * the progress display, restores the button and shows the error. Invalid input instead opens an
 * alert that lists each field that failed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Locations;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Android.Support.V7.Widget;

namespace Core
{
	public class CoreSignupFragment : Android.Support.V4.App.Fragment
	{
		#region Properties - Programmatically Derived

		/// <summary>
		/// Set in OnAttach and used by every later step, including the asynchronous callbacks.
		/// </summary>
		internal ABS_Login_Activity activity;
		public String tabTag;

		#endregion

		#region Private Methods - Lifecycle Handlers

		public CoreSignupFragment() {
		}

		/// <summary>
		/// Factory that stores the tab tag on the new instance. The tag is set only as a field and
		/// is not placed in a Bundle.
		/// </summary>
		public static CoreSignupFragment newInstance (String _tabTag) {

			var fragment = new CoreSignupFragment ();	
			fragment.tabTag = _tabTag;
			return fragment;
		}

		/// <summary>
		/// The cast needs the host to be an ABS_Login_Activity, or it throws an
		/// InvalidCastException.
		/// </summary>
		public override void OnAttach (Activity _activity) {

			// Base
			base.OnAttach(_activity);

			// Set Activity
			this.activity = (ABS_Login_Activity)_activity;
		}

		/// <summary>
		/// Passing false leaves attaching the view to the container to the fragment manager.
		/// </summary>
		public  override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle) {

			// Get View
			View viewLoginLogInBasicFragment = inflater.Inflate (Resource.Layout.Core_Signup_Fragment, container, false);

			// Return View
			return viewLoginLogInBasicFragment;
		}

		public override void OnActivityCreated (Bundle p0) {

			// Base
			base.OnActivityCreated (p0);

			// Set App
			CoreApplication app = (CoreApplication)activity.Application;

			// Get Elements
			var buttonSignupConfirm = activity.FindViewById<Button> (Resource.Id.buttonSignupConfirm);
			var textSignupPhone = activity.FindViewById<EditText> (Resource.Id.textSignupPhone);
			var textSignupPIN = activity.FindViewById<EditText> (Resource.Id.textSignupPIN);
			var textSignupName = activity.FindViewById<EditText> (Resource.Id.textSignupName);
			var textSignupEmail = activity.FindViewById<EditText> (Resource.Id.textSignupEmail);

			// Set Labels
			var labelSignupPhone = activity.FindViewById<TextView> (Resource.Id.labelSignupPhone);
			var labelSignupPIN = activity.FindViewById<TextView> (Resource.Id.labelSignupPIN);
			var labelSignupName = activity.FindViewById<TextView> (Resource.Id.labelSignupName);
			var labelSignupEmail = activity.FindViewById<TextView> (Resource.Id.labelSignupEmail);

			// Set Contents
			labelSignupPhone.Text = app.Localisation.GetStringWithKey ("PhoneNumber");
			labelSignupPIN.Text = app.Localisation.GetStringWithKey ("PasswordSlashPin");
			labelSignupName.Text = app.Localisation.GetStringWithKey ("Name");
			labelSignupEmail.Text = app.Localisation.GetStringWithKey ("Email");
			buttonSignupConfirm.Text = app.Localisation.GetStringWithKey ("Signup");

			// Button Signup Confirm OnClick
			buttonSignupConfirm.Click += (object sender, EventArgs e) => {

				// The connection status is read again in the else-if, so a third state that is
				// neither Connected nor Connecting shows the not-connected toast.
				if (Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connected) {

					// Check values are correct
					bool valid_phone = false;
					bool valid_pin= false;
					bool valid_name= false;
					bool valid_email= false;
					// Accepts only digits, with optional whitespace around them. " 0123 " passes,
					// while "012 34" fails because of the inner space.
					Regex regx_phone = new Regex (@"^\s*\d+\s*$");
					valid_phone = regx_phone.IsMatch (textSignupPhone.Text) ? true : false;
					// The pattern is unanchored, so any run of four letters, digits or underscores
					// anywhere passes. "abcde" passes, and "ab-12" fails.
					Regex regx_pin = new Regex (@"\w{4}");
					valid_pin = regx_pin.IsMatch (textSignupPIN.Text) ? true : false;
					// IsNullOrEmpty lets a name made only of spaces pass.
					valid_name = ! String.IsNullOrEmpty (textSignupName.Text) ? true : false;
					Regex regx_email = new Regex (@"^[a-zA-Z0-9._-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$");
					valid_email = regx_email.IsMatch (textSignupEmail.Text) ? true : false;

					if (valid_phone && valid_pin && valid_name && valid_email) {

						// Disable button to prevent spamming
						buttonSignupConfirm.Enabled = false;
                        // The button stays disabled until a callback in the chain re-enables it,
                        // so repeated presses can't start parallel sign-ups.
                        buttonSignupConfirm.Text = app.Localisation.GetStringWithKey("SigningUp") + "...";

						// Show progress HUD
						activity.ShowProgress (app.Localisation.GetStringWithKey ("PleaseWait") + "...", app.Localisation.GetStringWithKey("SigningUp"));

						// Sanitise the phone no
						Communications.SanitisePhoneNumber (this.activity, textSignupPhone.Text, (strSanitised) => {
							// Registration uses the sanitised number, while the PIN, name and
							// email are read from the fields at the time of this callback.
							Communications.Register (this.activity, strSanitised, textSignupPIN.Text, textSignupName.Text, textSignupEmail.Text, () => {
								// Logging in straight after registering uses the same sanitised
								// number and PIN.
								Communications.Login (this.activity, strSanitised, textSignupPIN.Text, () => {
									// The success callback hops to the UI thread before touching
									// the button and showing the toast.
									activity.RunOnUiThread (() => {
										buttonSignupConfirm.Enabled = true;
                                        buttonSignupConfirm.Text = app.Localisation.GetStringWithKey("Signup");
										Toast.MakeText (this.activity, app.Localisation.GetStringWithKey ("Welcome") + " " + Settings.GetSetting (this.activity, "UserName") + "!", ToastLength.Long).Show ();

                                        // Go straight to intro, like login, if not connected then a splash will show
                                        string strTargetNavQuery = String.Empty;
                                        // When the package name matches a fixed value, the start
                                        // query comes from the stored ContentRoot setting.
                                        // Otherwise it comes from the app's brand content.
                                        if (app.PackageName == "net.galnora.core") {
                                            strTargetNavQuery = Settings.GetSetting(this.activity, "ContentRoot");
                                        } else {
                                            // Get app config specified target nav to determine the initial activity to start
                                            strTargetNavQuery = app.BrandContent;
                                        }
                                        // Asks the navigation processor for the root node that
                                        // matches the chosen query.
                                        Dictionary<string, string> navTarget = new Dictionary<string, string>() {
                                            {
                                                "InitType",
                                                "Root"
                                            },
                                            {
                                                "Query",
                                                strTargetNavQuery
                                            }
                                        };
                                        NavigationProcessor.GetNodeIDForNavAction(navTarget, this.activity, (strNodeID) => {
                                            activity.RunOnUiThread(() => {

                                                // Start root Activity with this NodeID and isRoot = true to inform top-level view
                                                Intent intent = new Intent();
                                                intent.SetClass(this.activity, typeof(ABS_Browser_Activity));
                                                // NewTask lets the browser activity start in a new
                                                // task, separate from the login activity being
                                                // finished.
                                                intent.AddFlags(ActivityFlags.NewTask);
                                                intent.PutExtra("NodeID", strNodeID);
                                                intent.PutExtra("IsRoot", true);
                                                StartActivity(intent);
                                                // The progress display is hidden only after
                                                // navigation starts, so it stays up for the whole
                                                // success path.
                                                this.activity.Finish();
                                                this.activity.HideProgress();
                                            });
                                        });

									});
								}, (strError) => {
									// Login failure callback: undoes the busy state and shows the
									// returned message briefly.
									activity.RunOnUiThread (() => {
										this.activity.HideProgress ();
										buttonSignupConfirm.Enabled = true;
                                        buttonSignupConfirm.Text = app.Localisation.GetStringWithKey("Signup");
										Toast.MakeText (this.activity, strError, ToastLength.Short).Show ();
									});
								});
							}, (strLoginError) => {
								// Register's failure callback, despite the parameter name. It
								// restores the same UI state as the other failures.
								activity.RunOnUiThread (() => {
									this.activity.HideProgress ();
									buttonSignupConfirm.Enabled = true;
                                    buttonSignupConfirm.Text = app.Localisation.GetStringWithKey("Signup");
									Toast.MakeText (this.activity, strLoginError, ToastLength.Short).Show ();
								});
							});
						}, (strSanitiseError) => {
							// Sanitising failure stops the chain before any registration request
							// is made.
							activity.RunOnUiThread (() => {
								this.activity.HideProgress ();
								buttonSignupConfirm.Enabled = true;
                                buttonSignupConfirm.Text = app.Localisation.GetStringWithKey("Signup");
								Toast.MakeText (this.activity, strSanitiseError, ToastLength.Short).Show ();
							});
						});

					} else {

						// Show Alert
						var builderServerInfoNotSet = new Android.App.AlertDialog.Builder (this.activity);
						// Starts from a heading string and appends one dash-prefixed line for each
						// field that failed, in the order phone, PIN, name, email.
						var strMessage = app.Localisation.GetStringWithKey ("PleaseProvideTheFollowing");
						if (!valid_phone) {
							strMessage = strMessage + "\n - " + app.Localisation.GetStringWithKey ("AValidPhoneNo");
						}
						if (!valid_pin) {
							strMessage = strMessage + "\n - " + app.Localisation.GetStringWithKey ("A4CharPasswordPIN");
						}
						if (!valid_name) {
							strMessage = strMessage + "\n - " + app.Localisation.GetStringWithKey ("YourName");
						}
						if (!valid_email) {
							strMessage = strMessage + "\n - " + app.Localisation.GetStringWithKey ("AValidEmailAddress");
						}
						builderServerInfoNotSet.SetMessage (strMessage);
						builderServerInfoNotSet.SetTitle (app.Localisation.GetStringWithKey("Sorry"));
						builderServerInfoNotSet.SetNeutralButton (app.Localisation.GetStringWithKey("OK"), delegate(object dialogSender, DialogClickEventArgs dialogArgs) {
							((Android.App.AlertDialog)dialogSender).Dismiss();
						});
						builderServerInfoNotSet.Show ();
					}
				} else if (Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connecting) {
					// The device is still connecting, so no validation or request takes place.
					Toast.MakeText (activity, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show ();
				} else {
					Toast.MakeText (activity, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show ();
				}
			};
		}

		/// <summary>
		/// These lifecycle overrides only call the base implementation.
		/// </summary>
		public override void OnCreateContextMenu (IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo) {
			base.OnCreateContextMenu (menu, view, menuInfo);
		}


		public override void OnPause() {
			base.OnPause ();		
		}

		public override void OnResume() {
			base.OnResume ();
		}

		public override void OnDestroy() {
			base.OnDestroy ();
		}





		#endregion
	}
}
