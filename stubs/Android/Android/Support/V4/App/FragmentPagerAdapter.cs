// Stands in for the Android support library: Android.Support.V4.App.FragmentPagerAdapter (each page is a fragment
// added by the fragment manager into the pager; pages that leave the offscreen window are detached, not destroyed).
using Android.Support.V4.View;
using Android.Views;

namespace Android.Support.V4.App
{
	public abstract partial class FragmentPagerAdapter : PagerAdapter
	{
		readonly FragmentManager fragmentManager;
		FragmentTransaction curTransaction;

		protected FragmentPagerAdapter (FragmentManager fm)
		{
			fragmentManager = fm;
		}

		public abstract Fragment GetItem (int position);

		public virtual long GetItemId (int position)
		{
			return position;
		}

		public override void StartUpdate (ViewGroup container)
		{
			if (container.Id == -1)
				throw new Java.Lang.IllegalStateException ("ViewPager with adapter " + this + " requires a view id");
		}

		/// <summary>
		/// Pages are neither hidden from the menu nor marked not visible to the user here, unlike
		/// the support library's instantiateItem and setPrimaryItem.
		/// </summary>
		public override Java.Lang.Object InstantiateItem (ViewGroup container, int position)
		{
			if (curTransaction == null)
				curTransaction = fragmentManager.BeginTransaction ();
			string name = "android:switcher:" + container.Id + ":" + GetItemId (position);
			var fragment = fragmentManager.FindFragmentByTag (name);
			if (fragment != null) {
				curTransaction.Attach (fragment);
			} else {
				fragment = GetItem (position);
				curTransaction.Add (container.Id, fragment, name);
			}
			return fragment;
		}

		public override void DestroyItem (ViewGroup container, int position, Java.Lang.Object @object)
		{
			if (curTransaction == null)
				curTransaction = fragmentManager.BeginTransaction ();
			curTransaction.Detach ((Fragment) @object);
		}

		public override void FinishUpdate (ViewGroup container)
		{
			if (curTransaction == null)
				return;
			curTransaction.CommitAllowingStateLoss ();
			curTransaction = null;
			fragmentManager.ExecutePendingTransactions ();
		}

		public override bool IsViewFromObject (Android.Views.View view, Java.Lang.Object @object)
		{
			return ((Fragment) @object).View == view;
		}
	}
}
