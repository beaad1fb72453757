/*
 * Registers itself for incoming SMS when constructed. For each message whose body matches a
 * trigger, it resolves a node ID through NavigationProcessor and opens that node in a new browser
 * activity.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Android.App;
using Android.Content;

namespace Core
{
	public class SMSReceiver : BroadcastReceiver
	{
		public SMSReceiver ()
		{
			Application.Context.RegisterReceiver (this, new IntentFilter ("android.provider.Telephony.SMS_RECEIVED"));
		}

		public override void OnReceive (Context context, Intent intent)
		{
			var app = (CoreApplication)context.ApplicationContext;
			var messages = Android.Provider.Telephony.Sms.Intents.GetMessagesFromIntent (intent);
			// Messages are ignored while no activity is current, because the lookup and the
			// UI-thread hop both need one.
			if (messages == null || app.CurrentActivity == null)
				return;

			foreach (var message in messages) {
				// The first trigger whose Item2 pattern matches, case-insensitively, wins; Item3
				// becomes the query and Item4 the progress caption. A null body is matched as
				// empty text.
				var trigger = app.listSMSTriggers.FirstOrDefault (t => Regex.IsMatch (message.MessageBody ?? string.Empty, t.Item2, RegexOptions.IgnoreCase));
				if (trigger == null)
					continue;

				var parameters = new Dictionary<string, string> {
					{ "InitType", "Query" },
					{ "Query", trigger.Item3 },
					{ "ProgressCaption", trigger.Item4 }
				};
				NavigationProcessor.GetNodeIDForNavAction (parameters, (ICoreActivity)app.CurrentActivity, strNodeID => {
					app.CurrentActivity.RunOnUiThread (() => {
						var target = new Intent (app, typeof(ABS_Browser_Activity));
						target.PutExtra ("NodeID", strNodeID);
						// NewTask is required because the activity is started from the application
						// context, not from an activity.
						target.AddFlags (ActivityFlags.NewTask);
						app.StartActivity (target);
					});
				});
			}
		}
	}
}
