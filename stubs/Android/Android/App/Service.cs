// Stands in for Mono.Android: Android.App.Service and IntentService (started by StandIn.Host; IntentService works on a worker thread).
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.OS;

namespace Android.App
{
	public enum StartCommandResult
	{
		StickyCompatibility = 0,
		Sticky = 1,
		NotSticky = 2,
		RedeliverIntent = 3,
	}

	[Flags]
	public enum StartCommandFlags
	{
		Redelivery = 1,
		Retry = 2,
	}

	public abstract partial class Service
	{
		internal int LastStartId;

		public Service ()
		{
		}

		public Application Application {
			get { return StandIn.Host.Application; }
		}

		public virtual void OnCreate ()
		{
		}

		public virtual StartCommandResult OnStartCommand (Intent intent, StartCommandFlags flags, int startId)
		{
			return StartCommandResult.Sticky;
		}

		public abstract IBinder OnBind (Intent intent);

		public virtual void OnDestroy ()
		{
		}

		public void StopSelf ()
		{
			StandIn.Host.StopServiceInstance (this);
		}
	}

	public abstract partial class IntentService
	{
		readonly Queue<Intent> work = new Queue<Intent> ();
		bool working;

		public IntentService ()
		{
		}

		/// <summary>
		/// The name is ignored and the thread takes the class name; Android names the worker thread
		/// with it.
		/// </summary>
		public IntentService (string name)
		{
		}

		protected abstract void OnHandleIntent (Intent intent);

		public override StartCommandResult OnStartCommand (Intent intent, StartCommandFlags flags, int startId)
		{
			lock (work) {
				work.Enqueue (intent);
				if (!working) {
					working = true;
					new Thread (Work) { IsBackground = true, Name = GetType ().Name }.Start ();
				}
			}
			return StartCommandResult.NotSticky;
		}

		public override IBinder OnBind (Intent intent)
		{
			return null;
		}

		void Work ()
		{
			while (true) {
				Intent intent;
				lock (work) {
					if (work.Count == 0) {
						working = false;
						break;
					}
					intent = work.Dequeue ();
				}
				try {
					OnHandleIntent (intent);
				} catch (Exception ex) {
					// Caught and reported so the worker goes on; on Android an uncaught exception
					// here ends the process.
					StandIn.Host.ReportException (ex);
				}
			}
			StopSelf ();
		}
	}
}
