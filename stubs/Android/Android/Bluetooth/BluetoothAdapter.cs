// Stands in for Mono.Android: Android.Bluetooth.BluetoothAdapter; the device has an adapter, switched on.
namespace Android.Bluetooth
{
	public sealed partial class BluetoothAdapter : Java.Lang.Object
	{
		static readonly BluetoothAdapter adapter = new BluetoothAdapter ();

		BluetoothAdapter ()
		{
		}

		public static BluetoothAdapter DefaultAdapter {
			get { return adapter; }
		}

		public bool IsEnabled {
			get { return true; }
		}
	}
}
