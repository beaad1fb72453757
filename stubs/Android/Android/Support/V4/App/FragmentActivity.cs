// Stands in for the Android support library: Android.Support.V4.App.FragmentActivity (drives its support fragments
// through its lifecycle and hands activity results back to the fragment that asked).
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using StandIn;

namespace Android.Support.V4.App
{
	public partial class FragmentActivity
	{
		FragmentEngine supportFragments;
		FragmentManager supportFragmentManager;
		bool fragmentsResumed;
		readonly Dictionary<int, Fragment> resultFragments = new Dictionary<int, Fragment> ();
		int nextResultIndex;

		public FragmentActivity ()
		{
			FragmentEngine.InstallInflaterHook ();
		}

		public FragmentManager SupportFragmentManager {
			get { return supportFragmentManager ?? (supportFragmentManager = new FragmentManager (SupportFragments)); }
		}

		internal FragmentEngine SupportFragments {
			get {
				if (supportFragments == null) {
					supportFragments = new FragmentEngine (this, null, FragmentStates.Initializing);
					if (State != ActivityState.Resumed)
						SyncEngine (supportFragments);
				}
				return supportFragments;
			}
		}

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			SyncFragments ();
		}

		protected override void OnStart ()
		{
			base.OnStart ();
			SyncFragments ();
			SupportFragments.ExecutePending ();
		}

		protected virtual void OnResumeFragments ()
		{
			SupportFragments.DispatchState (FragmentStates.Resumed);
		}

		protected override void OnPause ()
		{
			base.OnPause ();
			SyncFragments ();
		}

		protected override void OnStop ()
		{
			base.OnStop ();
			SyncFragments ();
		}

		protected override void OnDestroy ()
		{
			base.OnDestroy ();
			SyncFragments ();
		}

		internal override void SyncFragments ()
		{
			var engine = SupportFragments;
			if (State == ActivityState.Resumed) {
				if (engine.State < FragmentStates.ActivityCreated)
					engine.DispatchState (FragmentStates.ActivityCreated);
				if (engine.State < FragmentStates.Started)
					engine.DispatchState (FragmentStates.Started);
				if (!fragmentsResumed) {
					fragmentsResumed = true;
					OnResumeFragments ();
				}
			} else {
				fragmentsResumed = false;
				SyncEngine (engine);
			}
			base.SyncFragments ();
		}

		internal override void FragmentAttached (IHostedFragment fragment)
		{
			if (fragment is Fragment f)
				OnAttachFragment (f);
		}

		public virtual void OnAttachFragment (Fragment fragment)
		{
		}

		internal void StartActivityFromFragment (Fragment fragment, Intent intent, int requestCode)
		{
			if (requestCode == -1) {
				StartActivityForResult (intent, -1);
				return;
			}
			if ((requestCode & 0xffff0000) != 0)
				throw new Java.Lang.IllegalArgumentException ("Can only use lower 16 bits for requestCode");
			// The index wraps after 0x8000 requests and takes its slot even if a result for it is
			// still pending, where the support library skips indices that are still pending.
			int index = nextResultIndex++ & 0x7fff;
			resultFragments [index] = fragment;
			StartActivityForResult (intent, ((index + 1) << 16) + (requestCode & 0xffff));
		}

		protected override void OnActivityResult (int requestCode, Result resultCode, Intent data)
		{
			int index = requestCode >> 16;
			if (index != 0) {
				index--;
				Fragment f;
				if (resultFragments.TryGetValue (index, out f)) {
					resultFragments.Remove (index);
					f.OnActivityResult (requestCode & 0xffff, (int) resultCode, data);
				}
				return;
			}
			base.OnActivityResult (requestCode, resultCode, data);
		}
	}
}
