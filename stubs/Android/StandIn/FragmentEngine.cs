// Stands in for the fragment machinery shared by the Android.App and Android.Support.V4.App fragment managers:
// transactions run posted on the UI thread, each fragment follows its host's lifecycle, views go into their containers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;

namespace StandIn
{
	internal static class FragmentStates
	{
		public const int Initializing = 0;
		public const int Created = 1;
		public const int ActivityCreated = 2;
		public const int Started = 3;
		public const int Resumed = 4;
	}

	// What both Fragment classes let the engine call.
	internal interface IHostedFragment
	{
		FragmentRecord Record { get; }
		void DispatchAttach (Activity activity);
		void DispatchCreate ();
		View DispatchCreateView (LayoutInflater inflater, ViewGroup container);
		void DispatchViewCreated (View view);
		void DispatchActivityCreated ();
		void DispatchStart ();
		void DispatchResume ();
		void DispatchPause ();
		void DispatchStop ();
		void DispatchDestroyView ();
		void DispatchDestroy ();
		void DispatchDetach ();
	}

	internal sealed class FragmentRecord
	{
		static int serials;

		public readonly int Serial = System.Threading.Interlocked.Increment (ref serials);
		public int State;
		public int Id;
		public int ContainerId;
		public string Tag;
		public bool Added;
		public bool Hidden;
		public bool Detached;
		public bool FromLayout;
		public Activity Activity;
		public FragmentEngine Manager;
		public FragmentEngine Children;
		public IHostedFragment Parent;
		public View View;
		public ViewGroup Container;

		public string EffectiveTag {
			get {
				if (Tag != null || !FromLayout || View == null || View.Tag == null)
					return Tag;
				return View.Tag.ToString ();
			}
		}
	}

	internal enum FragmentOpKind
	{
		Add,
		Replace,
		Remove,
		Show,
		Hide,
		Attach,
		Detach,
	}

	internal sealed class FragmentOp
	{
		public FragmentOpKind Kind;
		public IHostedFragment Fragment;
		public int ContainerId;
		public string Tag;
	}

	internal sealed class FragmentEngine
	{
		[ThreadStatic] static Stack<IHostedFragment> inflating;

		readonly List<List<FragmentOp>> pending = new List<List<FragmentOp>> ();
		internal readonly List<IHostedFragment> Added = new List<IHostedFragment> ();
		bool scheduled;
		bool executing;

		static FragmentEngine ()
		{
			LayoutInflater.FragmentInflater = InflateFromLayout;
		}

		internal FragmentEngine (Activity activity, IHostedFragment parent, int state)
		{
			Activity = activity;
			Parent = parent;
			State = state;
		}

		internal Activity Activity { get; private set; }
		internal IHostedFragment Parent { get; private set; }
		internal int State { get; private set; }

		// The public FragmentManager object that fronts this engine.
		internal Java.Lang.Object Facade { get; set; }

		// Makes sure LayoutInflater knows how to build <fragment> elements.
		internal static void InstallInflaterHook ()
		{
		}

		internal void Enqueue (List<FragmentOp> ops)
		{
			lock (pending) {
				pending.Add (ops);
				if (scheduled)
					return;
				scheduled = true;
			}
			Looper.MainLooper.Post (() => ExecutePending ());
		}

		internal bool ExecutePending ()
		{
			lock (pending)
				scheduled = false;
			// A nested call returns false and does nothing, while Android's FragmentManager throws
			// IllegalStateException when pending transactions are executed from inside a
			// transaction already running.
			if (executing)
				return false;
			if (Parent == null)
				Activity.SyncFragments ();
			bool did = false;
			executing = true;
			try {
				while (true) {
					List<FragmentOp> ops;
					lock (pending) {
						if (pending.Count == 0)
							break;
						ops = pending [0];
						pending.RemoveAt (0);
					}
					foreach (var op in ops)
						Run (op);
					did = true;
				}
			} finally {
				executing = false;
			}
			return did;
		}

		void Run (FragmentOp op)
		{
			var r = op.Fragment.Record;
			switch (op.Kind) {
			case FragmentOpKind.Add:
				AddFragment (op.Fragment, op.ContainerId, op.Tag);
				break;
			case FragmentOpKind.Replace:
				foreach (var old in Added.ToArray ())
					if (old.Record.ContainerId == op.ContainerId && old != op.Fragment)
						RemoveFragment (old);
				if (!Added.Contains (op.Fragment))
					AddFragment (op.Fragment, op.ContainerId, op.Tag);
				break;
			case FragmentOpKind.Remove:
				RemoveFragment (op.Fragment);
				break;
			case FragmentOpKind.Hide:
				r.Hidden = true;
				if (r.View != null)
					r.View.Visibility = ViewStates.Gone;
				break;
			case FragmentOpKind.Show:
				r.Hidden = false;
				if (r.View != null)
					r.View.Visibility = ViewStates.Visible;
				break;
			case FragmentOpKind.Detach:
				r.Detached = true;
				MoveToState (op.Fragment, Math.Min (State, FragmentStates.Created));
				break;
			case FragmentOpKind.Attach:
				r.Detached = false;
				MoveToState (op.Fragment, State);
				break;
			}
		}

		void AddFragment (IHostedFragment f, int containerId, string tag)
		{
			var r = f.Record;
			if (Added.Contains (f))
				throw new Java.Lang.IllegalStateException ("Fragment already added: " + f);
			if (tag != null) {
				if (r.Tag != null && r.Tag != tag)
					throw new Java.Lang.IllegalStateException ("Can't change tag of fragment " + f + ": was " + r.Tag + " now " + tag);
				r.Tag = tag;
			}
			if (containerId != 0) {
				r.ContainerId = containerId;
				r.Id = containerId;
			}
			r.Added = true;
			Added.Add (f);
			MoveToState (f, State);
		}

		void RemoveFragment (IHostedFragment f)
		{
			if (!Added.Remove (f))
				return;
			f.Record.Added = false;
			MoveToState (f, FragmentStates.Initializing);
		}

		// Moves every added fragment (and, through them, their children) to the host's state.
		internal void DispatchState (int state)
		{
			if (State == state)
				return;
			State = state;
			foreach (var f in Added.ToArray ())
				MoveToState (f, state);
			// A destroyed host holds no fragments: FindFragmentByTag/ById find none
			if (state == FragmentStates.Initializing)
				Added.Clear ();
		}

		internal void MoveToState (IHostedFragment f, int target)
		{
			var r = f.Record;
			if (!r.Added)
				target = FragmentStates.Initializing;
			else if (r.Detached)
				target = Math.Min (target, FragmentStates.Created);
			while (r.State < target) {
				switch (r.State) {
				case FragmentStates.Initializing:
					r.Activity = Activity;
					r.Manager = this;
					r.Parent = Parent;
					f.DispatchAttach (Activity);
					if (Parent == null)
						Activity.FragmentAttached (f);
					f.DispatchCreate ();
					r.State = FragmentStates.Created;
					r.Children?.DispatchState (FragmentStates.Created);
					if (r.FromLayout)
						CreateView (f, null);
					break;
				case FragmentStates.Created:
					if (!r.FromLayout)
						CreateView (f, FindContainer (f));
					f.DispatchActivityCreated ();
					r.State = FragmentStates.ActivityCreated;
					r.Children?.DispatchState (FragmentStates.ActivityCreated);
					break;
				case FragmentStates.ActivityCreated:
					r.Children?.ExecutePending ();
					f.DispatchStart ();
					r.State = FragmentStates.Started;
					r.Children?.DispatchState (FragmentStates.Started);
					break;
				case FragmentStates.Started:
					r.Children?.ExecutePending ();
					f.DispatchResume ();
					r.State = FragmentStates.Resumed;
					r.Children?.DispatchState (FragmentStates.Resumed);
					break;
				}
				if (!r.Added && target > FragmentStates.Initializing)
					target = FragmentStates.Initializing;
			}
			while (r.State > target) {
				switch (r.State) {
				case FragmentStates.Resumed:
					r.Children?.DispatchState (FragmentStates.Started);
					f.DispatchPause ();
					r.State = FragmentStates.Started;
					break;
				case FragmentStates.Started:
					r.Children?.DispatchState (FragmentStates.ActivityCreated);
					f.DispatchStop ();
					r.State = FragmentStates.ActivityCreated;
					break;
				case FragmentStates.ActivityCreated:
					r.Children?.DispatchState (FragmentStates.Created);
					f.DispatchDestroyView ();
					if (r.View != null && r.Container != null)
						r.Container.RemoveView (r.View);
					r.View = null;
					r.Container = null;
					r.State = FragmentStates.Created;
					break;
				case FragmentStates.Created:
					r.Children?.DispatchState (FragmentStates.Initializing);
					f.DispatchDestroy ();
					f.DispatchDetach ();
					r.Children = null;
					r.Activity = null;
					r.Manager = null;
					r.Parent = null;
					r.State = FragmentStates.Initializing;
					break;
				}
			}
		}

		void CreateView (IHostedFragment f, ViewGroup container)
		{
			var r = f.Record;
			var stack = inflating ?? (inflating = new Stack<IHostedFragment> ());
			stack.Push (f);
			View view;
			try {
				view = f.DispatchCreateView (LayoutInflater.From (Activity), container);
			} finally {
				stack.Pop ();
			}
			r.View = view;
			r.Container = container;
			if (view == null)
				return;
			if (container != null)
				container.AddView (view);
			if (r.Hidden)
				view.Visibility = ViewStates.Gone;
			f.DispatchViewCreated (view);
		}

		ViewGroup FindContainer (IHostedFragment f)
		{
			var r = f.Record;
			if (r.ContainerId == 0)
				return null;
			View found;
			if (Parent != null) {
				var parentView = Parent.Record.View;
				if (parentView == null)
					throw new Java.Lang.IllegalStateException ("Fragment " + Parent + " does not have a view");
				found = parentView.FindViewById (r.ContainerId);
			} else {
				found = Activity.FindViewById (r.ContainerId);
			}
			if (found == null)
				throw new Java.Lang.IllegalArgumentException ("No view found for id 0x" + r.ContainerId.ToString ("x") + " (" + IdName (r.ContainerId) + ") for fragment " + f);
			// A found view that is not a ViewGroup gives IllegalArgumentException in this stub,
			// while Android's cast of the container fails with ClassCastException.
			return found as ViewGroup ?? throw new Java.Lang.IllegalArgumentException ("View for id 0x" + r.ContainerId.ToString ("x") + " is not a ViewGroup, for fragment " + f);
		}

		static string IdName (int id)
		{
			string kind, name;
			return Android.Content.Res.ResourceTable.TryGetName (id, out kind, out name) ? name : "unknown";
		}

		internal IHostedFragment FindById (int id)
		{
			// Only fragments in Added are searched, while Android's findFragmentById also falls
			// back to active fragments that are no longer in the added list.
			for (int i = Added.Count - 1; i >= 0; i--)
				if (Added [i].Record.Id == id)
					return Added [i];
			return null;
		}

		internal IHostedFragment FindByTag (string tag)
		{
			if (tag == null)
				return null;
			for (int i = Added.Count - 1; i >= 0; i--)
				if (Added [i].Record.EffectiveTag == tag)
					return Added [i];
			return null;
		}

		internal IHostedFragment FindBySerial (int serial)
		{
			return Added.FirstOrDefault (f => f.Record.Serial == serial);
		}

		// The child manager of a fragment, made on first use in the fragment's current state.
		internal static FragmentEngine ChildrenOf (IHostedFragment f)
		{
			var r = f.Record;
			if (r.Children == null) {
				if (r.Activity == null)
					throw new Java.Lang.IllegalStateException ("Fragment " + f + " has not been attached yet.");
				r.Children = new FragmentEngine (r.Activity, f, r.State);
			}
			return r.Children;
		}

		// LayoutInflater's hook for <fragment android:name=...>: the fragment is made, added to the manager of the
		// fragment whose view is being inflated (or of the activity) and its view is returned.
		static View InflateFromLayout (Context context, string name, int id)
		{
			Type type = FindFragmentType (name);
			var stack = inflating;
			IHostedFragment parent = stack != null && stack.Count > 0 ? stack.Peek () : null;
			FragmentEngine engine;
			if (parent != null) {
				engine = ChildrenOf (parent);
			} else {
				var activity = context as Activity ?? throw new Java.Lang.IllegalStateException ("<fragment> " + name + " inflated outside an activity");
				bool support = typeof (Android.Support.V4.App.Fragment).IsAssignableFrom (type);
				if (support) {
					var fa = activity as Android.Support.V4.App.FragmentActivity ?? throw new Java.Lang.IllegalStateException ("<fragment> " + name + " needs a FragmentActivity");
					engine = fa.SupportFragments;
				} else {
					engine = activity.AppFragments;
				}
			}
			// An existing fragment is found only by the element's id, while Android's layout
			// inflation also tries the android:tag and then the parent container's id before
			// making a new fragment.
			var existing = id != -1 ? engine.FindById (id) : null;
			if (existing != null && existing.Record.FromLayout && existing.Record.View == null && existing.Record.State >= FragmentStates.Created) {
				engine.CreateView (existing, null);
				return existing.Record.View ?? throw new Java.Lang.IllegalStateException ("Fragment " + name + " did not create a view.");
			}
			var f = (IHostedFragment) Activator.CreateInstance (type);
			var r = f.Record;
			r.FromLayout = true;
			r.Id = id;
			r.Added = true;
			engine.Added.Add (f);
			engine.MoveToState (f, Math.Max (engine.State, FragmentStates.Created));
			if (r.View == null)
				throw new Java.Lang.IllegalStateException ("Fragment " + name + " did not create a view.");
			return r.View;
		}

		static readonly Dictionary<string, Type> types = new Dictionary<string, Type> ();

		static Type FindFragmentType (string name)
		{
			lock (types) {
				Type t;
				if (types.TryGetValue (name, out t))
					return t;
				foreach (var asm in AppDomain.CurrentDomain.GetAssemblies ()) {
					Type[] all;
					try {
						all = asm.GetTypes ();
					} catch (ReflectionTypeLoadException e) {
						all = e.Types.Where (x => x != null).ToArray ();
					}
					t = all.FirstOrDefault (x => typeof (IHostedFragment).IsAssignableFrom (x) && !x.IsAbstract && string.Equals (x.FullName, name, StringComparison.OrdinalIgnoreCase));
					if (t != null)
						break;
				}
				if (t == null)
					throw new Java.Lang.IllegalArgumentException ("Binary XML: Error inflating class fragment: no fragment class " + name);
				types [name] = t;
				return t;
			}
		}
	}
}
