// Stands in for Mono.Android: Android.App.AlarmManager; alarms fire their PendingIntent on the UI thread at their time (StandIn.Host.Alarms).
using System;
using System.Threading;

namespace Android.App
{
	public enum AlarmType
	{
		RtcWakeup = 0,
		Rtc = 1,
		ElapsedRealtimeWakeup = 2,
		ElapsedRealtime = 3,
	}

	public partial class AlarmManager : Java.Lang.Object
	{
		public void Set (AlarmType type, long triggerAtMillis, PendingIntent operation)
		{
			Cancel (operation);
			// Every alarm type fires at its time here; from API 19 Android may defer or batch
			// alarms set this way, and it holds non-wakeup types while the device sleeps.
			long delay = type == AlarmType.Rtc || type == AlarmType.RtcWakeup
				? triggerAtMillis - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds ()
				: triggerAtMillis - Android.OS.SystemClock.ElapsedRealtime ();
			var alarm = new StandIn.Alarm (DateTimeOffset.UtcNow.AddMilliseconds (Math.Max (0, delay)), operation);
			lock (StandIn.Host.Alarms)
				StandIn.Host.Alarms.Add (alarm);
			alarm.Arm ();
		}

		public void Cancel (PendingIntent operation)
		{
			lock (StandIn.Host.Alarms) {
				foreach (var a in StandIn.Host.Alarms.ToArray ())
					if (a.Operation == operation) {
						a.Disarm ();
						StandIn.Host.Alarms.Remove (a);
					}
			}
		}
	}
}

namespace StandIn
{
	// An alarm set through AlarmManager; Fire sends its PendingIntent now (the launcher and tests can call it).
	public sealed class Alarm
	{
		Timer timer;

		internal Alarm (DateTimeOffset at, Android.App.PendingIntent operation)
		{
			At = at;
			Operation = operation;
		}

		public DateTimeOffset At { get; }

		public Android.App.PendingIntent Operation { get; }

		internal void Arm ()
		{
			long due = (long) Math.Max (0, (At - DateTimeOffset.UtcNow).TotalMilliseconds);
			timer = new Timer (_ => Android.OS.Looper.MainLooper.Post (Fire), null, Math.Min (due, uint.MaxValue - 1L), Timeout.Infinite);
		}

		internal void Disarm ()
		{
			timer?.Dispose ();
		}

		public void Fire ()
		{
			Disarm ();
			lock (Host.Alarms)
				Host.Alarms.Remove (this);
			Operation.Send ();
		}
	}
}
