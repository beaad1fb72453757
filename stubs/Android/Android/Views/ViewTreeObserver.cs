// Stands in for Mono.Android: Android.Views.ViewTreeObserver (global layout raised after each layout pass of a window).
using System;
using System.Collections.Generic;
using Android.Runtime;

namespace Android.Views
{
	public sealed partial class ViewTreeObserver : Java.Lang.Object
	{
		readonly Window window;
		readonly List<object> globalLayout = new List<object> ();

		internal ViewTreeObserver (Window window)
		{
			this.window = window;
		}

		/// <summary>
		/// Always true, even after Merge, whereas in Android a merged observer is no longer alive.
		/// </summary>
		public bool IsAlive {
			get { return true; }
		}

		public void AddOnGlobalLayoutListener (IOnGlobalLayoutListener listener)
		{
			Add (listener);
		}

		public void RemoveOnGlobalLayoutListener (IOnGlobalLayoutListener victim)
		{
			globalLayout.Remove (victim);
		}

		public void RemoveGlobalOnLayoutListener (IOnGlobalLayoutListener victim)
		{
			globalLayout.Remove (victim);
		}

		public event EventHandler GlobalLayout {
			add { Add (value); }
			remove { globalLayout.Remove (value); }
		}

		void Add (object listener)
		{
			if (listener == null)
				return;
			globalLayout.Add (listener);
			// Adding a listener schedules a window layout here; Android adds it without asking for
			// a layout.
			if (window != null)
				window.ScheduleLayout ();
		}

		internal void Merge (ViewTreeObserver floating)
		{
			foreach (var l in floating.globalLayout)
				globalLayout.Add (l);
			floating.globalLayout.Clear ();
		}

		internal bool HasGlobalLayoutListeners {
			get { return globalLayout.Count > 0; }
		}

		public void DispatchOnGlobalLayout ()
		{
			foreach (var l in globalLayout.ToArray ()) {
				if (!globalLayout.Contains (l))
					continue;
				if (l is IOnGlobalLayoutListener listener)
					listener.OnGlobalLayout ();
				else
					((EventHandler) l) (this, EventArgs.Empty);
			}
		}

		public interface IOnGlobalLayoutListener : IJavaObject
		{
			void OnGlobalLayout ();
		}
	}

	internal static class UiThread
	{
		static Android.OS.Handler handler;

		static Android.OS.Handler Handler {
			get { return handler ?? (handler = new Android.OS.Handler (Android.OS.Looper.MainLooper)); }
		}

		public static void Post (Action action)
		{
			Handler.Post (action);
		}

		public static void PostDelayed (Action action, long delayMillis)
		{
			Handler.PostDelayed (action, delayMillis);
		}
	}
}
