/*
 * Raises Starting, Stopping and Destroying events only after the matching base lifecycle callback
 * has run. Other objects can then react to this activity's lifecycle without subclassing it. Each
 * event fires only when it has at least one subscriber.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;

namespace ProcessImage
{
	/**
	 * A base Activity class that help us monitor the activity status.
	 */
	public class MonitoredActivity : Android.Support.V7.App.ActionBarActivity
	{
		public MonitoredActivity()
		{
		}

		public event EventHandler Destroying;

		public event EventHandler Stopping;

		public event EventHandler Starting;

		protected override void OnDestroy()
		{
			base.OnDestroy();

			if (Destroying != null)
			{
				Destroying(this, EventArgs.Empty);
			}
		}


		protected override void OnStop()
		{
			base.OnStop();
			if (Stopping != null)
			{
				Stopping(this, EventArgs.Empty);
			}
		}

		protected override void OnStart()
		{
			base.OnStart();
			if (Starting != null)
			{
				Starting(this, EventArgs.Empty);
			}
		}
	}
}
