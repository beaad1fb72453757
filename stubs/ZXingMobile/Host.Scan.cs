// Stands in for the camera under the barcode scanner: the host completes the pending scan with a text, or cancels it.
using System.Threading.Tasks;
using ZXing;
using ZXing.Mobile;

namespace StandIn
{
	public static partial class Host
	{
		static readonly object scanGate = new object ();
		static TaskCompletionSource<Result> pendingScan;

		// The scanner waiting for a code, if any.
		public static MobileBarcodeScanner ScanningScanner { get; private set; }

		internal static Task<Result> BeginScan (MobileBarcodeScanner scanner)
		{
			lock (scanGate) {
				pendingScan?.TrySetCanceled ();
				pendingScan = new TaskCompletionSource<Result> (TaskCreationOptions.RunContinuationsAsynchronously);
				ScanningScanner = scanner;
				return pendingScan.Task;
			}
		}

		// Completes the pending scan with this text as a QR code; false when no scan is waiting.
		public static bool Scan (string text, BarcodeFormat format = BarcodeFormat.QR_CODE)
		{
			return EndScan (new Result (text, System.Text.Encoding.UTF8.GetBytes (text), new ResultPoint[0], format));
		}

		// Completes the pending scan with no result, as the scanner's back button does.
		public static bool CancelScan ()
		{
			return EndScan (null);
		}

		static bool EndScan (Result result)
		{
			TaskCompletionSource<Result> scan;
			lock (scanGate) {
				scan = pendingScan;
				pendingScan = null;
				ScanningScanner = null;
			}
			return scan != null && scan.TrySetResult (result);
		}
	}
}
