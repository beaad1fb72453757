// Stands in for the Android support library: Android.Support.V4.App.FragmentManager and FragmentTransaction
// (transactions are run posted on the UI thread by StandIn.FragmentEngine, or at once by ExecutePendingTransactions).
using System.Collections.Generic;
using Android.OS;
using StandIn;

namespace Android.Support.V4.App
{
	public partial class FragmentManager
	{
		readonly FragmentEngine engine;

		internal FragmentManager (FragmentEngine engine)
		{
			this.engine = engine;
			engine.Facade = this;
		}

		public FragmentTransaction BeginTransaction ()
		{
			return new FragmentTransaction (engine);
		}

		public bool ExecutePendingTransactions ()
		{
			return engine.ExecutePending ();
		}

		public IList<Fragment> Fragments {
			get { return engine.Added.ConvertAll (f => (Fragment) f); }
		}

		public Fragment FindFragmentById (int id)
		{
			return (Fragment) engine.FindById (id);
		}

		public Fragment FindFragmentByTag (string tag)
		{
			return (Fragment) engine.FindByTag (tag);
		}

		public void PutFragment (Bundle bundle, string key, Fragment fragment)
		{
			var r = ((IHostedFragment) fragment).Record;
			if (r.Manager != engine)
				throw new Java.Lang.IllegalStateException ("Fragment " + fragment + " is not currently in the FragmentManager");
			bundle.PutInt (key, r.Serial);
		}

		public Fragment GetFragment (Bundle bundle, string key)
		{
			if (!bundle.ContainsKey (key))
				return null;
			return (Fragment) engine.FindBySerial (bundle.GetInt (key));
		}
	}

	public partial class FragmentTransaction
	{
		public const int TransitFragmentFade = 4099;

		readonly FragmentEngine engine;
		readonly List<FragmentOp> ops = new List<FragmentOp> ();
		bool committed;

		internal FragmentTransaction (FragmentEngine engine)
		{
			this.engine = engine;
		}

		internal bool IsEmpty {
			get { return ops.Count == 0; }
		}

		FragmentTransaction Op (FragmentOpKind kind, Fragment fragment, int containerId, string tag)
		{
			ops.Add (new FragmentOp { Kind = kind, Fragment = fragment, ContainerId = containerId, Tag = tag });
			return this;
		}

		public FragmentTransaction Add (Fragment fragment, string tag)
		{
			return Op (FragmentOpKind.Add, fragment, 0, tag);
		}

		public FragmentTransaction Add (int containerViewId, Fragment fragment)
		{
			return Op (FragmentOpKind.Add, fragment, containerViewId, null);
		}

		public FragmentTransaction Add (int containerViewId, Fragment fragment, string tag)
		{
			return Op (FragmentOpKind.Add, fragment, containerViewId, tag);
		}

		public FragmentTransaction Replace (int containerViewId, Fragment fragment)
		{
			return Op (FragmentOpKind.Replace, fragment, containerViewId, null);
		}

		public FragmentTransaction Replace (int containerViewId, Fragment fragment, string tag)
		{
			return Op (FragmentOpKind.Replace, fragment, containerViewId, tag);
		}

		public FragmentTransaction Remove (Fragment fragment)
		{
			return Op (FragmentOpKind.Remove, fragment, 0, null);
		}

		public FragmentTransaction Show (Fragment fragment)
		{
			return Op (FragmentOpKind.Show, fragment, 0, null);
		}

		public FragmentTransaction Hide (Fragment fragment)
		{
			return Op (FragmentOpKind.Hide, fragment, 0, null);
		}

		internal FragmentTransaction Attach (Fragment fragment)
		{
			return Op (FragmentOpKind.Attach, fragment, 0, null);
		}

		internal FragmentTransaction Detach (Fragment fragment)
		{
			return Op (FragmentOpKind.Detach, fragment, 0, null);
		}

		/// <summary>
		/// The animations and the transition are ignored, so fragments appear and go at once,
		/// unlike the support library, which animates them.
		/// </summary>
		public FragmentTransaction SetCustomAnimations (int enter, int exit)
		{
			return this;
		}

		public FragmentTransaction SetTransition (int transit)
		{
			return this;
		}

		public int Commit ()
		{
			if (committed)
				throw new Java.Lang.IllegalStateException ("commit already called");
			committed = true;
			engine.Enqueue (ops);
			return -1;
		}

		public int CommitAllowingStateLoss ()
		{
			// Same as Commit here, and Commit has no state-loss check, where the support library's
			// commit throws once the state has been saved.
			return Commit ();
		}
	}
}
