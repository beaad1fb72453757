// Stands in for Mono.Android: Android.Provider.Telephony.Sms.Intents, reading the messages of an SMS_RECEIVED broadcast.
using System.Collections.Generic;
using Android.Content;
using Android.Telephony;

namespace Android.Provider
{
	public sealed partial class Telephony : Java.Lang.Object
	{
		public sealed partial class Sms : Java.Lang.Object
		{
			public sealed partial class Intents : Java.Lang.Object
			{
				public const string SmsReceivedAction = "android.provider.Telephony.SMS_RECEIVED";

				public static SmsMessage[] GetMessagesFromIntent (Intent intent)
				{
					return (intent.GetParcelableExtra ("pdus") as Pdus)?.Messages;
				}

				// The "pdus" extra of a received broadcast: the messages themselves.
				internal sealed class Pdus : Java.Lang.Object, Android.OS.IParcelable
				{
					public SmsMessage[] Messages;
				}
			}
		}
	}
}
