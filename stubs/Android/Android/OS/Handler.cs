// Stands in for Mono.Android: Android.OS.Handler, posting runnables to the UI looper.
using System;

namespace Android.OS
{
	public partial class Handler
	{
		readonly Looper looper;

		public Handler ()
			: this (Looper.MainLooper)
		{
		}

		public Handler (Looper looper)
		{
			this.looper = looper ?? Looper.MainLooper;
		}

		public Looper Looper {
			get { return looper; }
		}

		public bool Post (Action action)
		{
			return PostDelayed (action, 0);
		}

		public bool Post (Java.Lang.IRunnable r)
		{
			return PostDelayed (r, 0);
		}

		public bool PostDelayed (Action action, long delayMillis)
		{
			looper.Post (action, delayMillis, this, action);
			return true;
		}

		public bool PostDelayed (Java.Lang.IRunnable r, long delayMillis)
		{
			looper.Post (r.Run, delayMillis, this, r);
			return true;
		}

		public void RemoveCallbacks (Action action)
		{
			looper.Remove (this, action);
		}

		public void RemoveCallbacks (Java.Lang.IRunnable r)
		{
			looper.Remove (this, r);
		}

		public void RemoveCallbacksAndMessages (Java.Lang.Object token)
		{
			// Ignores the token, dropping all this handler's callbacks; Android does so only for a
			// null token.
			looper.Remove (this, null);
		}
	}
}
