// Stands in for ZXing.Net.Mobile (ZXing.Mobile): the camera scanner. A scan completes with the text the host gives
// (StandIn.Host.Scan) or with null when the host cancels it (StandIn.Host.CancelScan).
using System.Threading.Tasks;
using Android.Content;
using Android.Views;

namespace ZXing.Mobile
{
	public partial class MobileBarcodeScanner
	{
		public MobileBarcodeScanner (Context context)
		{
		}

		public bool UseCustomOverlay { get; set; }

		public View CustomOverlay { get; set; }

		public bool IsTorchOn { get; private set; }

		public void ToggleTorch ()
		{
			IsTorchOn = !IsTorchOn;
		}

		public Task<Result> Scan ()
		{
			return StandIn.Host.BeginScan (this);
		}
	}
}
