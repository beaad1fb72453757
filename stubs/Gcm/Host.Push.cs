// Stands in for the GCM push service: the host's push, delivered to the app's GcmServiceBase.OnMessage with the
// extras it reads ("url", "message").
using Android.Content;

namespace StandIn
{
	public static partial class Host
	{
		public static void Push (string url, string message)
		{
			var intent = new Intent (Gcm.Client.GcmClient.ActionReceive);
			intent.PutExtra ("url", url);
			intent.PutExtra ("message", message);
			Gcm.Client.GcmClient.Deliver (StandIn.Host.Application, intent);
		}
	}
}
