// Stands in for the Android support library: Android.Support.V4.App.DialogFragment (shows the dialog from OnCreateDialog
// while started; dismissing the dialog removes the fragment).
using Android.App;
using Android.OS;

namespace Android.Support.V4.App
{
	public partial class DialogFragment
	{
		Dialog dialog;
		bool dismissed;

		public DialogFragment ()
		{
		}

		public virtual Dialog OnCreateDialog (Bundle savedInstanceState)
		{
			return new Dialog (Activity);
		}

		public void Show (FragmentManager manager, string tag)
		{
			dismissed = false;
			manager.BeginTransaction ().Add (this, tag).Commit ();
		}

		public virtual void Dismiss ()
		{
			if (dismissed)
				return;
			dismissed = true;
			if (dialog != null)
				dialog.Dismiss ();
			// Removal here always allows state loss; the library's Dismiss commits normally, and
			// only DismissAllowingStateLoss tolerates saved state.
			if (FragmentManager != null)
				FragmentManager.BeginTransaction ().Remove (this).CommitAllowingStateLoss ();
		}

		internal override void AfterActivityCreated ()
		{
			dialog = OnCreateDialog (null);
			if (dialog != null)
				dialog.Dismissed = Dismiss;
		}

		internal override void AfterStart ()
		{
			if (dialog != null)
				dialog.Show ();
		}

		internal override void BeforeStop ()
		{
			if (dialog != null)
				dialog.Hide ();
		}

		internal override void BeforeDestroyView ()
		{
			if (dialog == null)
				return;
			dialog.Dismissed = null;
			dialog.Dismiss ();
			dialog = null;
		}
	}
}
