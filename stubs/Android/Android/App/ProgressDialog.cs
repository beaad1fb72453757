// Stands in for Mono.Android: Android.App.ProgressDialog (a spinner with a message; shown in StandIn.Host.Dialogs).
using Android.Content;

namespace Android.App
{
	public enum ProgressDialogStyle
	{
		Spinner = 0,
		Horizontal = 1,
	}

	public partial class ProgressDialog
	{
		public ProgressDialog (Context context) : base (context)
		{
		}

		public bool Indeterminate { get; set; }

		public void SetProgressStyle (ProgressDialogStyle style)
		{
		}
	}
}
