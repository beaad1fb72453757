// Stands in for the Android support library: Android.Support.V4.App.Fragment (run by StandIn.FragmentEngine:
// lifecycle following its host, view added to its container, child fragments in ChildFragmentManager).
using System;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using StandIn;

namespace Android.Support.V4.App
{
	using View = Android.Views.View;

	public partial class Fragment : IHostedFragment
	{
		readonly FragmentRecord record = new FragmentRecord ();
		LoaderManager loaderManager;

		public Fragment ()
		{
		}

		FragmentRecord IHostedFragment.Record {
			get { return record; }
		}

		public FragmentActivity Activity {
			get { return record.Activity as FragmentActivity; }
		}

		public Context Context {
			get { return record.Activity; }
		}

		public Resources Resources {
			get {
				if (record.Activity == null)
					throw new Java.Lang.IllegalStateException ("Fragment " + this + " not attached to Activity");
				return record.Activity.Resources;
			}
		}

		public View View {
			get { return record.View; }
		}

		public bool IsAdded {
			get { return record.Added && record.Activity != null; }
		}

		public string Tag {
			get { return record.EffectiveTag; }
		}

		public Bundle Arguments { get; set; }

		public Fragment ParentFragment {
			get { return record.Parent as Fragment; }
		}

		public FragmentManager FragmentManager {
			get { return record.Manager != null ? (FragmentManager) record.Manager.Facade : null; }
		}

		public FragmentManager ChildFragmentManager {
			get {
				var engine = FragmentEngine.ChildrenOf (this);
				return (FragmentManager) engine.Facade ?? new FragmentManager (engine);
			}
		}

		public LoaderManager LoaderManager {
			get { return loaderManager ?? (loaderManager = new LoaderManager (this)); }
		}

		public void StartActivity (Intent intent)
		{
			if (record.Activity == null)
				throw new Java.Lang.IllegalStateException ("Fragment " + this + " not attached to Activity");
			record.Activity.StartActivity (intent);
		}

		public void StartActivityForResult (Intent intent, int requestCode)
		{
			var activity = Activity ?? throw new Java.Lang.IllegalStateException ("Fragment " + this + " not attached to Activity");
			activity.StartActivityFromFragment (this, intent, requestCode);
		}

		public virtual void OnActivityResult (int requestCode, int resultCode, Intent data)
		{
		}

		public virtual void OnAttach (Context context)
		{
			if (record.Activity != null)
				OnAttach (record.Activity);
		}

		public virtual void OnAttach (Android.App.Activity activity)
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

		public virtual void OnSaveInstanceState (Bundle outState)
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

		public virtual void OnCreateContextMenu (IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
		{
		}

		internal virtual void AfterActivityCreated ()
		{
		}

		internal virtual void AfterStart ()
		{
		}

		internal virtual void BeforeStop ()
		{
		}

		internal virtual void BeforeDestroyView ()
		{
		}

		void IHostedFragment.DispatchAttach (Android.App.Activity activity) { OnAttach ((Context) activity); }
		/// <summary>
		/// Every dispatch here passes null for savedInstanceState, so OnCreate, OnCreateView,
		/// OnViewCreated and OnActivityCreated never get saved state in this stub, unlike the
		/// support library, which passes the saved Bundle when a fragment is recreated.
		/// </summary>
		void IHostedFragment.DispatchCreate () { OnCreate (null); }
		View IHostedFragment.DispatchCreateView (LayoutInflater inflater, ViewGroup container) { return OnCreateView (inflater, container, null); }
		void IHostedFragment.DispatchViewCreated (View view) { OnViewCreated (view, null); }
		void IHostedFragment.DispatchActivityCreated () { OnActivityCreated (null); AfterActivityCreated (); }
		void IHostedFragment.DispatchStart () { OnStart (); AfterStart (); loaderManager?.Start (); }
		void IHostedFragment.DispatchResume () { OnResume (); }
		void IHostedFragment.DispatchPause () { OnPause (); }
		void IHostedFragment.DispatchStop () { BeforeStop (); OnStop (); }
		void IHostedFragment.DispatchDestroyView () { BeforeDestroyView (); OnDestroyView (); }
		void IHostedFragment.DispatchDestroy () { loaderManager?.Destroy (); OnDestroy (); }
		void IHostedFragment.DispatchDetach () { OnDetach (); }
	}
}
