// Stands in for Mono.Android: Android.App.Fragment, FragmentManager, FragmentTransaction and FragmentTransit
// (run by StandIn.FragmentEngine: posted transactions, lifecycle following the activity, views in their containers).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Views;
using StandIn;

namespace Android.App
{
	public enum FragmentTransit
	{
		ExitMask = 8192,
		FragmentFade = 4099,
	}

	public partial class Fragment : IHostedFragment
	{
		readonly FragmentRecord record = new FragmentRecord ();

		public Fragment ()
		{
		}

		FragmentRecord IHostedFragment.Record {
			get { return record; }
		}

		public Activity Activity {
			get { return record.Activity; }
		}

		public virtual void OnAttach (Context context)
		{
			if (record.Activity != null)
				OnAttach (record.Activity);
		}

		public virtual void OnAttach (Activity activity)
		{
		}

		public virtual void OnCreate (Bundle savedInstanceState)
		{
		}

		public virtual View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return null;
		}

		public virtual void OnViewCreated (View view, Bundle savedInstanceState)
		{
		}

		public virtual void OnActivityCreated (Bundle savedInstanceState)
		{
		}

		public virtual void OnStart ()
		{
		}

		public virtual void OnResume ()
		{
		}

		public virtual void OnPause ()
		{
		}

		public virtual void OnStop ()
		{
		}

		public virtual void OnDestroyView ()
		{
		}

		public virtual void OnDestroy ()
		{
		}

		public virtual void OnDetach ()
		{
		}

		/// <summary>
		/// Empty here; Android's default forwards the call to the activity's OnCreateContextMenu.
		/// </summary>
		public virtual void OnCreateContextMenu (IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
		{
		}

		void IHostedFragment.DispatchAttach (Activity activity) { OnAttach ((Context) activity); }
		/// <summary>
		/// Each dispatch here passes null saved state, whereas Android passes the saved bundle when
		/// it recreates a fragment.
		/// </summary>
		void IHostedFragment.DispatchCreate () { OnCreate (null); }
		View IHostedFragment.DispatchCreateView (LayoutInflater inflater, ViewGroup container) { return OnCreateView (inflater, container, null); }
		void IHostedFragment.DispatchViewCreated (View view) { OnViewCreated (view, null); }
		void IHostedFragment.DispatchActivityCreated () { OnActivityCreated (null); }
		void IHostedFragment.DispatchStart () { OnStart (); }
		void IHostedFragment.DispatchResume () { OnResume (); }
		void IHostedFragment.DispatchPause () { OnPause (); }
		void IHostedFragment.DispatchStop () { OnStop (); }
		void IHostedFragment.DispatchDestroyView () { OnDestroyView (); }
		void IHostedFragment.DispatchDestroy () { OnDestroy (); }
		void IHostedFragment.DispatchDetach () { OnDetach (); }
	}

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

	}

	public partial class FragmentTransaction
	{
		readonly FragmentEngine engine;
		readonly List<FragmentOp> ops = new List<FragmentOp> ();
		bool committed;

		internal FragmentTransaction (FragmentEngine engine)
		{
			this.engine = engine;
		}

		public FragmentTransaction Add (int containerViewId, Fragment fragment)
		{
			ops.Add (new FragmentOp { Kind = FragmentOpKind.Add, Fragment = fragment, ContainerId = containerViewId });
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
	}
}
