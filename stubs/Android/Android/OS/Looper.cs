// Stands in for Mono.Android: Android.OS.Looper, the UI thread's message queue (one main looper on a host thread).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Android.OS
{
	public partial class Looper
	{
		sealed class Entry
		{
			public long Due;
			public long Seq;
			public Action Run;
			public object Owner;
			public object Key;
		}

		static readonly Stopwatch clock = Stopwatch.StartNew ();
		static Looper main;

		readonly List<Entry> queue = new List<Entry> ();
		readonly object gate = new object ();
		Thread thread;
		long seq;
		bool busy;
		long quietSince;

		public static Looper MainLooper {
			get {
				lock (clock) {
					if (main == null) {
						// The main looper is made on first use and runs on its own background
						// thread, unlike Android, where it is the thread the app starts on.
						main = new Looper ();
						main.StartThread ();
					}
					return main;
				}
			}
		}

		internal static long Now {
			get { return clock.ElapsedMilliseconds; }
		}

		internal bool IsCurrentThread {
			get { return System.Threading.Thread.CurrentThread == thread; }
		}

		internal static bool OnMainThread {
			get { return main != null && main.IsCurrentThread; }
		}

		void StartThread ()
		{
			thread = new System.Threading.Thread (Loop) { IsBackground = true, Name = "main" };
			thread.Start ();
		}

		// Queues an action on this looper; owner/key let RemoveCallbacks find it again.
		internal void Post (Action action, long delayMillis = 0, object owner = null, object key = null)
		{
			lock (gate) {
				var e = new Entry { Due = Now + Math.Max (0, delayMillis), Seq = seq++, Run = action, Owner = owner, Key = key ?? action };
				int i = queue.Count;
				while (i > 0 && queue [i - 1].Due > e.Due)
					i--;
				queue.Insert (i, e);
				Monitor.PulseAll (gate);
			}
		}

		internal void PostAtFront (Action action)
		{
			lock (gate) {
				queue.Insert (0, new Entry { Due = 0, Seq = seq++, Run = action, Key = action });
				Monitor.PulseAll (gate);
			}
		}

		internal void Remove (object owner, object key)
		{
			lock (gate)
				queue.RemoveAll (e => (owner == null || e.Owner == owner) && (key == null || Equals (e.Key, key)));
		}

		// True when nothing is running and nothing is due within windowMillis, and the queue has been quiet for quietMillis.
		internal bool IsIdle (long windowMillis, long quietMillis)
		{
			lock (gate) {
				if (busy)
					return false;
				long now = Now;
				if (queue.Count > 0 && queue [0].Due <= now + windowMillis)
					return false;
				return now - quietSince >= quietMillis;
			}
		}

		void Loop ()
		{
			SynchronizationContext.SetSynchronizationContext (new UiSynchronizationContext (this));
			while (true) {
				Entry e;
				lock (gate) {
					while (true) {
						long now = Now;
						if (queue.Count > 0 && queue [0].Due <= now) {
							e = queue [0];
							queue.RemoveAt (0);
							break;
						}
						int wait = queue.Count > 0 ? (int) Math.Min (int.MaxValue, queue [0].Due - now) : Timeout.Infinite;
						Monitor.Wait (gate, wait);
					}
					busy = true;
				}
				try {
					e.Run ();
				} catch (Exception ex) {
					// An exception from a queued action is reported to the host and the loop goes
					// on, unlike Android, where it ends the app.
					StandIn.Host.ReportUiException (ex);
				}
				lock (gate) {
					busy = false;
					quietSince = Now;
				}
			}
		}

		sealed class UiSynchronizationContext : SynchronizationContext
		{
			readonly Looper looper;

			public UiSynchronizationContext (Looper looper)
			{
				this.looper = looper;
			}

			public override void Post (SendOrPostCallback d, object state)
			{
				looper.Post (() => d (state));
			}

			public override void Send (SendOrPostCallback d, object state)
			{
				if (looper.IsCurrentThread)
					d (state);
				else
					StandIn.Host.RunOnUi (() => d (state));
			}

			public override SynchronizationContext CreateCopy ()
			{
				return this;
			}
		}
	}
}
