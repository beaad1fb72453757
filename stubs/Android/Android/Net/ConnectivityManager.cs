// Stands in for Mono.Android: Android.Net.ConnectivityManager and NetworkInfo; Wi-Fi is connected while StandIn.Host.Online.
namespace Android.Net
{
	public enum ConnectivityType
	{
		Mobile = 0,
		Wifi = 1,
	}

	public partial class ConnectivityManager : Java.Lang.Object
	{
		internal ConnectivityManager ()
		{
		}

		public NetworkInfo ActiveNetworkInfo {
			get { return StandIn.Host.Online ? GetNetworkInfo (ConnectivityType.Wifi) : null; }
		}

		public NetworkInfo GetNetworkInfo (ConnectivityType networkType)
		{
			bool connected = networkType == ConnectivityType.Wifi && StandIn.Host.Online;
			return new NetworkInfo (networkType, connected ? NetworkInfo.State.Connected : NetworkInfo.State.Disconnected);
		}
	}

	public partial class NetworkInfo : Java.Lang.Object
	{
		public enum State
		{
			Connecting,
			Connected,
			Suspended,
			Disconnecting,
			Disconnected,
			Unknown,
		}

		readonly State state;

		internal NetworkInfo (ConnectivityType type, State state)
		{
			Type = type;
			this.state = state;
		}

		public ConnectivityType Type { get; }

		public string TypeName {
			get { return Type == ConnectivityType.Wifi ? "WIFI" : "MOBILE"; }
		}

		public State GetState ()
		{
			return state;
		}

		public bool IsConnected {
			get { return state == State.Connected; }
		}

		public bool IsConnectedOrConnecting {
			get { return state == State.Connected || state == State.Connecting; }
		}

		public bool IsAvailable {
			// Always true here; Android returns false when connectivity on that network is not
			// possible.
			get { return true; }
		}
	}
}
