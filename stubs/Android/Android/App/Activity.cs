// Stands in for Mono.Android: Android.App.Activity's lifecycle, intents, results, permissions and back handling (driven by StandIn.Host).
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
	public enum Result
	{
		Canceled = 0,
		FirstUser = 1,
		Ok = -1,
	}

	internal enum ActivityState
	{
		New,
		Created,
		Started,
		Resumed,
		Paused,
		Stopped,
		Destroyed,
	}

	public partial class Activity
	{
		internal ActivityState State;
		internal bool Finishing;
		internal bool NoHistory;
		internal Activity Caller;
		internal int RequestCode = -1;
		internal Result ResultCode = Result.Canceled;
		internal Intent ResultData;
		bool backTracking;

		public Activity ()
		{
		}

		public virtual Intent Intent { get; set; }

		public Application Application {
			get { return StandIn.Host.Application; }
		}

		public bool IsFinishing {
			get { return Finishing; }
		}

		public bool IsDestroyed {
			get { return State == ActivityState.Destroyed; }
		}

		public string Title { get; set; }

		/// <summary>
		/// Only stored here; on Android, setting it makes the system turn the activity to that
		/// orientation.
		/// </summary>
		public virtual ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;

		protected virtual void OnCreate (Bundle savedInstanceState)
		{
		}

		protected virtual void OnPostCreate (Bundle savedInstanceState)
		{
		}

		protected virtual void OnStart ()
		{
		}

		protected virtual void OnRestart ()
		{
		}

		protected virtual void OnResume ()
		{
		}

		protected virtual void OnPause ()
		{
		}

		protected virtual void OnStop ()
		{
		}

		protected virtual void OnDestroy ()
		{
		}

		protected virtual void OnNewIntent (Intent intent)
		{
		}

		protected virtual void OnSaveInstanceState (Bundle outState)
		{
		}

		protected virtual void OnRestoreInstanceState (Bundle savedInstanceState)
		{
		}

		protected virtual void OnActivityResult (int requestCode, Result resultCode, Intent data)
		{
		}

		public virtual void OnRequestPermissionsResult (int requestCode, string [] permissions, Permission [] grantResults)
		{
		}

		public virtual void OnWindowFocusChanged (bool hasFocus)
		{
		}

		public virtual void OnConfigurationChanged (Android.Content.Res.Configuration newConfig)
		{
		}

		public virtual void OnBackPressed ()
		{
			Finish ();
		}

		public virtual bool OnKeyDown (Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back) {
				backTracking = true;
				return true;
			}
			return false;
		}

		public virtual bool OnKeyUp (Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back && backTracking) {
				backTracking = false;
				OnBackPressed ();
				return true;
			}
			return false;
		}

		public override void StartActivity (Intent intent)
		{
			StandIn.Host.StartActivity (this, intent, -1, this);
		}

		public override void StartActivity (Intent intent, Bundle options)
		{
			// The options bundle is ignored here, so nothing it describes is applied; Android uses
			// it for the launch transition.
			StandIn.Host.StartActivity (this, intent, -1, this);
		}

		public virtual void StartActivityForResult (Intent intent, int requestCode)
		{
			StandIn.Host.StartActivity (this, intent, requestCode, this);
		}

		public void SetResult (Result resultCode)
		{
			SetResult (resultCode, null);
		}

		public void SetResult (Result resultCode, Intent data)
		{
			ResultCode = resultCode;
			ResultData = data;
		}

		public virtual void Finish ()
		{
			if (Finishing || State == ActivityState.Destroyed)
				return;
			Finishing = true;
			Looper.MainLooper.Post (() => StandIn.Host.CompleteFinish (this));
		}

		public virtual void FinishAffinity ()
		{
			// Finishes every activity the host lists, while Android finishes only the activities
			// below this one in the same task that share its affinity.
			foreach (var a in StandIn.Host.Activities)
				if (a != this)
					a.Finish ();
			Finish ();
		}

		/// <summary>
		/// Does nothing here; Android uses the two animations for the next activity transition.
		/// </summary>
		public virtual void OverridePendingTransition (int enterAnim, int exitAnim)
		{
		}

		public void RunOnUiThread (Action action)
		{
			if (Looper.OnMainThread)
				action ();
			else
				Looper.MainLooper.Post (action);
		}

		internal void PerformCreate (Bundle state)
		{
			State = ActivityState.Created;
			OnCreate (state);
			SyncFragments ();
		}

		internal void PerformStart (bool restart)
		{
			if (restart)
				OnRestart ();
			State = ActivityState.Started;
			OnStart ();
			SyncFragments ();
		}

		internal void PerformPostCreate (Bundle state)
		{
			OnPostCreate (state);
		}

		internal void PerformResume ()
		{
			State = ActivityState.Resumed;
			OnResume ();
			SyncFragments ();
			OnWindowFocusChanged (true);
		}

		internal void PerformPause ()
		{
			State = ActivityState.Paused;
			OnWindowFocusChanged (false);
			OnPause ();
			SyncFragments ();
		}

		internal void PerformStop ()
		{
			if (!Finishing)
				OnSaveInstanceState (new Bundle ());
			State = ActivityState.Stopped;
			OnStop ();
			SyncFragments ();
		}

		internal void PerformDestroy ()
		{
			State = ActivityState.Destroyed;
			OnDestroy ();
			SyncFragments ();
		}

		internal void PerformNewIntent (Intent intent)
		{
			OnNewIntent (intent);
		}

		internal void PerformActivityResult (int requestCode, Result resultCode, Intent data)
		{
			OnActivityResult (requestCode, resultCode, data);
		}

		internal void PerformKey (Keycode keyCode)
		{
			backTracking = false;
			OnKeyDown (keyCode, new KeyEvent (KeyEventActions.Down, keyCode));
			OnKeyUp (keyCode, new KeyEvent (KeyEventActions.Up, keyCode));
		}
	}

	public partial class ActivityOptions : Java.Lang.Object
	{
		public static ActivityOptions MakeScaleUpAnimation (View source, int startX, int startY, int width, int height)
		{
			// Returns options that describe no animation, unlike Android, which records the
			// scale-up source rectangle.
			return new ActivityOptions ();
		}

		public Bundle ToBundle ()
		{
			return new Bundle ();
		}
	}
}
