// Stands in for the Android support library: Android.Support.V7.App.ActionBarDrawerToggle (the Toolbar's navigation
// button opens or closes the start drawer; as the drawer's listener it hears opened/closed).
using Android.App;
using Android.Content.Res;
using Android.Support.V4.Widget;
using Android.Views;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace Android.Support.V7.App
{
	using View = Android.Views.View;

	public partial class ActionBarDrawerToggle : Java.Lang.Object, DrawerLayout.IDrawerListener
	{
		readonly DrawerLayout drawerLayout;

		/// <summary>
		/// The two description resource ids are ignored here; the button gets a fixed text instead.
		/// </summary>
		public ActionBarDrawerToggle (Activity activity, DrawerLayout drawerLayout, Toolbar toolbar, int openDrawerContentDescRes, int closeDrawerContentDescRes)
		{
			this.drawerLayout = drawerLayout;
			if (toolbar != null)
				toolbar.SetNavigationHandler (() => {
					if (DrawerIndicatorEnabled)
						Toggle ();
				}, "Open navigation drawer");
		}

		public bool DrawerIndicatorEnabled { get; set; } = true;

		/// <summary>
		/// Does nothing here; the real SyncState redraws the indicator.
		/// </summary>
		public void SyncState ()
		{
		}

		public void OnConfigurationChanged (Configuration newConfig)
		{
		}

		void Toggle ()
		{
			var drawer = drawerLayout.FindDrawer (GravityFlags.Start);
			int lockMode = drawerLayout.LockMode;
			if (drawer != null && drawerLayout.IsDrawerOpen (drawer) && lockMode != DrawerLayout.LockModeLockedOpen)
				drawerLayout.CloseDrawer (GravityFlags.Start);
			else if (lockMode != DrawerLayout.LockModeLockedClosed)
				drawerLayout.OpenDrawer (GravityFlags.Start);
		}

		public virtual void OnDrawerOpened (View drawerView)
		{
		}

		public virtual void OnDrawerClosed (View drawerView)
		{
		}

		public virtual void OnDrawerSlide (View drawerView, float slideOffset)
		{
		}

		public virtual void OnDrawerStateChanged (int newState)
		{
		}
	}
}
