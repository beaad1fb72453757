/*
 * Registers the app's GCM receiver for push message, registration and retry intents, accepting
 * broadcasts only from senders holding the C2DM SEND permission; all handling comes from the
 * generic base receiver typed with PushHandlerService.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Support.V4.App;
using Core;

using Java.Lang;
using Android.Util;
using Gcm.Client;
using AsyncTask = Android.OS.AsyncTask;

namespace Core
{
    [BroadcastReceiver(Permission = "com.google.android.c2dm.permission.SEND")]
    [IntentFilter(new[] { "com.google.android.c2dm.intent.RECEIVE" }, Categories = new[] { "@PACKAGE_NAME@" })]
    [IntentFilter(new[] { "com.google.android.c2dm.intent.REGISTRATION" }, Categories = new[] { "@PACKAGE_NAME@" })]
    [IntentFilter(new[] { "com.google.android.gcm.intent.RETRY" }, Categories = new[] { "@PACKAGE_NAME@" })]
    public class GcmBroadcastReceiver : GcmBroadcastReceiverBase<PushHandlerService>
    {
        // Public, static and not readonly, so any code can replace or edit the sender list at run
        // time.
        public static string[] SENDER_IDS = new string[] { "YOUR_GCM_SENDER_ID" };

        public const string TAG = "PushSharp-GCM";
    }
}
