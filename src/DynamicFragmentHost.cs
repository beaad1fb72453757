/*
 * The host of Base_Dynamic_Fragment cells (ActivityRowFragments, ActivityFragment_DynamicLayout):
 * the fields the cells read from their activity.
 */
using Android.App;

namespace Core
{
	public abstract class DynamicFragmentHost : Android.Support.V7.App.ActionBarActivity
	{
		public ProgressDialog pd;
		public string styleBodyForegroundColor = string.Empty;
		public bool activityRemovableItemRefreshCheckout = false;
		public bool activityHideDividers = false;
	}
}
