/*
 * Declares what shared code needs from an activity: its node store, tracking and lifecycle flags,
 * screen metrics, and calls for dialogs, toasts, progress, blocking dialogs, and session and
 * voucher resets.
 */
namespace Core
{
	public interface ICoreActivity
	{
		NodeStore NodeStore { get; }
		string activityRefTrackingID { get; set; }
		bool activityIsPaused { get; set; }
		bool activityCreated { get; set; }
		float activityWidthPx { get; set; }
		float activityDensity { get; set; }
		float activityWidthDp { get; set; }
		float activityHeightDp { get; set; }

		string GetString (int ResId);
		void ShowDialog (string title, string msg, bool finish = false);
		void ShowToast (string msg);
		/// <summary>
		/// The four ShowProgress overloads cover each mix of an optional title and an optional
		/// cancelable flag.
		/// </summary>
		void ShowProgress (string Message);
		void ShowProgress (string Message, bool IsCancelable);
		void ShowProgress (string Message, string Title);
		void ShowProgress (string Message, string Title, bool IsCancelable);
		void HideProgress ();
		void SessionReset ();
		void ShowSessionReset (bool emptySessionDisplayMsg);
		void SessionResetVouchers ();
		void SessionExpireVouchers (string voucherIDs);
		void ShowBlockingDialog (string msg);
		void HideBlockingDialog ();
		void ShowBlockWarningDialog (string msg);
		void FinishActivity ();
		void GetMetrics ();
		void RefreshView ();
	}
}
