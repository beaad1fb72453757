// Stands in for the Android support library: Android.Support.V7.App.AppCompatActivity (its action bar: the window's
// own bar, or the Toolbar given to SetSupportActionBar).
using Android.Support.V7.Widget;

namespace Android.Support.V7.App
{
	public partial class AppCompatActivity
	{
		ActionBar supportActionBar;

		public ActionBar SupportActionBar {
			get { return supportActionBar ?? (supportActionBar = new ActionBar (this, null)); }
		}

		public void SetSupportActionBar (Toolbar toolbar)
		{
			if (supportActionBar != null)
				supportActionBar.Detach ();
			supportActionBar = toolbar != null ? new ActionBar (this, toolbar) : null;
			InvalidateOptionsMenu ();
		}

		public void SupportInvalidateOptionsMenu ()
		{
			InvalidateOptionsMenu ();
		}
	}
}
