// Stands in for Mono.Android: Java.Lang.IRunnable, Runnable and Thread (a .NET thread underneath).
using System;
using Android.Runtime;

namespace Java.Lang
{
	public partial interface IRunnable : IJavaObject
	{
		void Run ();
	}

	public partial class Runnable : Object, IRunnable
	{
		readonly Action handler;

		public Runnable ()
		{
		}

		public Runnable (Action handler)
		{
			this.handler = handler;
		}

		public virtual void Run ()
		{
			handler?.Invoke ();
		}
	}

	public partial class Thread : Object, IRunnable
	{
		readonly Action body;
		System.Threading.Thread thread;

		public Thread ()
		{
		}

		public Thread (Action runHandler)
		{
			body = runHandler;
		}

		public Thread (IRunnable runnable)
		{
			if (runnable != null)
				body = runnable.Run;
		}

		public virtual void Run ()
		{
			body?.Invoke ();
		}

		public virtual void Start ()
		{
			// Runs as a background thread, unlike Java's default non-daemon thread. A second Start
			// runs the body again, where Java throws.
			thread = new System.Threading.Thread (Run) { IsBackground = true };
			thread.Start ();
		}

		public static void Sleep (long millis)
		{
			System.Threading.Thread.Sleep (TimeSpan.FromMilliseconds (millis));
		}
	}
}
