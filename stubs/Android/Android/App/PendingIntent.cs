// Stands in for Mono.Android: Android.App.PendingIntent, keeping the intent and starting it when sent.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.App
{
	[Flags]
	public enum PendingIntentFlags
	{
		Immutable = 0x04000000,
		UpdateCurrent = 0x08000000,
		CancelCurrent = 0x10000000,
		NoCreate = 0x20000000,
		OneShot = 0x40000000,
		Mutable = 0x02000000,
	}

	public partial class PendingIntent : Java.Lang.Object
	{
		internal enum Kind
		{
			Activity,
			Service,
			Broadcast,
		}

		static readonly List<PendingIntent> live = new List<PendingIntent> ();

		readonly Kind kind;
		readonly int requestCode;
		Intent intent;
		bool oneShot;
		bool canceled;

		PendingIntent (Kind kind, int requestCode, Intent intent, PendingIntentFlags flags)
		{
			this.kind = kind;
			this.requestCode = requestCode;
			this.intent = intent;
			// Only OneShot is read: Immutable is ignored, so a fill-in's extras are still merged
			// on send, whereas Android ignores fill-in intents for an immutable PendingIntent.
			oneShot = (flags & PendingIntentFlags.OneShot) != 0;
		}

		public Intent Intent {
			get { return intent; }
		}

		public static PendingIntent GetActivity (Context context, int requestCode, Intent intent, PendingIntentFlags flags)
		{
			return Get (Kind.Activity, requestCode, intent, flags);
		}

		public static PendingIntent GetService (Context context, int requestCode, Intent intent, PendingIntentFlags flags)
		{
			return Get (Kind.Service, requestCode, intent, flags);
		}

		public static PendingIntent GetBroadcast (Context context, int requestCode, Intent intent, PendingIntentFlags flags)
		{
			return Get (Kind.Broadcast, requestCode, intent, flags);
		}

		static PendingIntent Get (Kind kind, int requestCode, Intent intent, PendingIntentFlags flags)
		{
			var copy = new Intent (intent);
			lock (live) {
				var existing = live.Find (p => p.kind == kind && p.requestCode == requestCode && SameTarget (p.intent, copy));
				if (existing != null && (flags & PendingIntentFlags.CancelCurrent) != 0) {
					existing.Cancel ();
					existing = null;
				}
				if (existing != null) {
					if ((flags & PendingIntentFlags.UpdateCurrent) != 0)
						existing.intent = copy;
					return existing;
				}
				if ((flags & PendingIntentFlags.NoCreate) != 0)
					return null;
				var created = new PendingIntent (kind, requestCode, copy, flags);
				live.Add (created);
				return created;
			}
		}

		// Intent.filterEquals: action, data, type, class and categories.
		static bool SameTarget (Intent a, Intent b)
		{
			return a.Action == b.Action && a.DataString == b.DataString && a.Type == b.Type && a.ComponentType == b.ComponentType
				&& string.Join ("\n", a.Categories ?? new string [0]) == string.Join ("\n", b.Categories ?? new string [0]);
		}

		public void Cancel ()
		{
			canceled = true;
			lock (live)
				live.Remove (this);
		}

		public void Send ()
		{
			// A canceled PendingIntent is skipped silently here; Android's send throws
			// PendingIntent.CanceledException instead.
			if (canceled)
				return;
			if (oneShot)
				Cancel ();
			var app = StandIn.Host.Application;
			var sent = new Intent (intent);
			switch (kind) {
			case Kind.Activity:
				sent.AddFlags (ActivityFlags.NewTask);
				StandIn.Host.StartActivity (app, sent, -1, null);
				break;
			case Kind.Service:
				StandIn.Host.StartService (sent);
				break;
			case Kind.Broadcast:
				StandIn.Host.SendBroadcast (app, sent);
				break;
			}
		}

		public override string ToString ()
		{
			return "PendingIntent{" + kind + " " + requestCode + " " + intent + "}";
		}
	}
}
