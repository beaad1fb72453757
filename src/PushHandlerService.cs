/*
 * Receives Google Cloud Messaging callbacks as an Android service. Registration IDs are handed to
 * Communications. Each incoming message's extras are flattened into a string dictionary and turned
 * into a status-bar notification titled with the app's label. Tapping the notification opens
 * SplashActivity with the message's "url" extra as its data. Errors are only logged.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Util;
using Gcm.Client;

namespace Core
{
	[Service] //Must use the service tag
    public class PushHandlerService : GcmServiceBase
    {
        public PushHandlerService() : base(GcmBroadcastReceiver.SENDER_IDS) { }

        private const string TAG = "GCM-SAMPLE";
        
        protected override void OnRegistered(Context context, string registrationId)
        {
            Communications.RegisterGCM (this, registrationId);
        }

        /// <summary>
        /// Unregistration is ignored, so nothing is told that the ID is no longer valid.
        /// </summary>
        protected override void OnUnRegistered(Context context, string registrationId)
        {
        }

        protected override void OnMessage(Context context, Intent intent)
        {
            //Create dictionary object of intent extras
            Dictionary<string, string> intentExtrasDict = new Dictionary<string, string>();
            // A message without extras still produces a notification, just with an empty URL and
            // body.
            if ( intent != null && intent.Extras != null ) {
                foreach (string key in intent.Extras.KeySet())
                {
                    // Values are stored as their ToString text. Keys come from the bundle's key
                    // set, so Add never sees a duplicate.
                    intentExtrasDict.Add(key, intent.Extras.Get(key).ToString());
                }
            }
            string packageName = CoreApplication.Context.PackageName;
            ApplicationInfo ai = CoreApplication.Context.PackageManager.GetApplicationInfo (packageName, PackageInfoFlags.MetaData);
            // "Information" is used only when GetApplicationInfo returns null.
            var title = (ai != null) ? CoreApplication.Context.PackageManager.GetApplicationLabel(ai) : "Information";
            createNotification(title, intentExtrasDict);
        }

        protected override bool OnRecoverableError(Context context, string errorId)
        {
            Log.Warn (TAG, "Recoverable Err: " + errorId);
            // After logging, the base class's answer is returned unchanged.
            return base.OnRecoverableError(context, errorId);
        }

        protected override void OnError(Context context, string errorId)
        {
            Log.Error (TAG, "GCM Err: " + errorId);
        }
			
        /// <summary>
        /// Builds and posts the notification under the fixed ID 1, so each new message replaces any
        /// notification from this service still shown.
        /// </summary>
        private void createNotification(string title, Dictionary<string, string> intentExtrasDict)
        {
            //Get Data in the intents
			string _url = string.Empty;
			if (intentExtrasDict.ContainsKey ("url")) {
				_url = intentExtrasDict ["url"];
			}

			//Create an intent to show UI
			var uiIntent = new Intent();
			uiIntent.SetClass(this, typeof(SplashActivity));
            uiIntent.SetAction(Intent.ActionView);
            // Without a "url" extra, the intent carries a Uri parsed from an empty string.
            uiIntent.SetData(Android.Net.Uri.Parse(_url));

            string message = string.Empty;
            // A missing "message" extra leaves the notification body empty.
            if (intentExtrasDict.ContainsKey("message"))
            {
                message = intentExtrasDict["message"];
            }
            //Create the notification
            //Get the notification manager
            NotificationManager notificationManager = GetSystemService("notification") as NotificationManager;

			//Create a new notification
            Notification notification = new Notification(Resource.Drawable.Icon_Notification, title);

            // AutoCancel dismisses the notification once the user taps it.
            notification.Flags = NotificationFlags.AutoCancel;
            //set the notification info
            notification.SetLatestEventInfo(this, title, message, PendingIntent.GetActivity(this, 0, uiIntent, 0));

            //Show the notification
            notificationManager.Notify(1, notification);
        }
    }
}
