// Stands in for Mono.Android: Android.Net.Wifi.WifiManager (src only imports the namespace).
namespace Android.Net.Wifi
{
	public partial class WifiManager : Java.Lang.Object
	{
		internal WifiManager ()
		{
		}

		public bool IsWifiEnabled {
			get { return StandIn.Host.Online; }
		}
	}
}
