// Stands in for Mono.Android: Android.Telephony.SmsMessage, a received text message (StandIn.Host.ReceiveSms).
namespace Android.Telephony
{
	public sealed partial class SmsMessage : Java.Lang.Object
	{
		internal SmsMessage (string originatingAddress, string messageBody, long timestampMillis)
		{
			OriginatingAddress = originatingAddress;
			MessageBody = messageBody;
			TimestampMillis = timestampMillis;
		}

		public string OriginatingAddress { get; }

		/// <summary>
		/// Same as the raw address here; real email-gateway messages differ.
		/// </summary>
		public string DisplayOriginatingAddress {
			get { return OriginatingAddress; }
		}

		public string MessageBody { get; }

		public string DisplayMessageBody {
			get { return MessageBody; }
		}

		public long TimestampMillis { get; }
	}
}
