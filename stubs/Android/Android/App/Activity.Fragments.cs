// Stands in for Mono.Android: Android.App.Activity's fragment manager and options menu (the fragments follow the activity's lifecycle).
using Android.Views;
using StandIn;

namespace Android.App
{
	public partial class Activity
	{
		FragmentEngine appFragments;
		FragmentManager fragmentManager;
		internal OptionsMenu optionsMenu;
		bool menuScheduled;

		public FragmentManager FragmentManager {
			get { return fragmentManager ?? (fragmentManager = new FragmentManager (AppFragments)); }
		}

		internal FragmentEngine AppFragments {
			get {
				if (appFragments == null) {
					FragmentEngine.InstallInflaterHook ();
					appFragments = new FragmentEngine (this, null, FragmentStates.Initializing);
					SyncEngine (appFragments);
				}
				return appFragments;
			}
		}

		internal int FragmentTargetState {
			get {
				switch (State) {
				case ActivityState.Created: return FragmentStates.Created;
				case ActivityState.Started: return FragmentStates.Started;
				case ActivityState.Resumed: return FragmentStates.Resumed;
				case ActivityState.Paused: return FragmentStates.Started;
				case ActivityState.Stopped: return FragmentStates.ActivityCreated;
				default: return FragmentStates.Initializing;
				}
			}
		}

		internal void SyncEngine (FragmentEngine engine)
		{
			int target = FragmentTargetState;
			if (target >= FragmentStates.ActivityCreated && engine.State < FragmentStates.ActivityCreated)
				engine.DispatchState (FragmentStates.ActivityCreated);
			engine.DispatchState (target);
		}

		// Brings this activity's fragments to its lifecycle state; the first resume also builds the options menu.
		internal virtual void SyncFragments ()
		{
			if (appFragments != null)
				SyncEngine (appFragments);
			if (State == ActivityState.Resumed && optionsMenu == null)
				InvalidateOptionsMenu ();
		}

		internal virtual void FragmentAttached (IHostedFragment fragment)
		{
		}

		public virtual bool OnCreateOptionsMenu (IMenu menu)
		{
			return true;
		}

		public virtual bool OnPrepareOptionsMenu (IMenu menu)
		{
			return true;
		}

		public virtual bool OnOptionsItemSelected (IMenuItem item)
		{
			return false;
		}

		public virtual void InvalidateOptionsMenu ()
		{
			if (menuScheduled)
				return;
			menuScheduled = true;
			Android.OS.Looper.MainLooper.Post (() => {
				menuScheduled = false;
				if (State != ActivityState.Destroyed)
					BuildOptionsMenu ();
			});
		}

		internal OptionsMenu BuildOptionsMenu ()
		{
			var menu = new OptionsMenu (this);
			if (OnCreateOptionsMenu (menu))
				OnPrepareOptionsMenu (menu);
			optionsMenu = menu;
			return menu;
		}
	}
}
