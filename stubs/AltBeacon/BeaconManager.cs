// Stands in for the AltBeacon library (AltBeaconOrg.BoundBeacon): ranging reports, about once a second on the UI
// thread, the beacons that the host puts in range (StandIn.Host.SetBeacons).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.OS;

namespace AltBeaconOrg.BoundBeacon
{
	public partial interface IBeaconConsumer
	{
		void OnBeaconServiceConnect ();
	}

	public partial interface IRangeNotifier
	{
		void DidRangeBeaconsInRegion (ICollection<Beacon> beacons, Region region);
	}

	public partial class Identifier : Java.Lang.Object
	{
		readonly string value;

		Identifier (string value)
		{
			this.value = value;
		}

		public static Identifier Parse (string stringValue)
		{
			var s = stringValue.Trim ().ToLowerInvariant ();
			if (Guid.TryParse (s, out var uuid))
				return new Identifier (uuid.ToString ("D"));
			if (s.StartsWith ("0x"))
				return new Identifier (s);
			return new Identifier (int.Parse (s).ToString ());
		}

		public override string ToString ()
		{
			return value;
		}

		public override bool Equals (object obj)
		{
			return obj is Identifier other && other.value == value;
		}

		public override int GetHashCode ()
		{
			return value.GetHashCode ();
		}
	}

	public partial class Beacon : Java.Lang.Object
	{
		internal Beacon (Identifier id1, Identifier id2, Identifier id3, double distance)
		{
			Id1 = id1;
			Id2 = id2;
			Id3 = id3;
			Distance = distance;
		}

		public Identifier Id1 { get; }

		public Identifier Id2 { get; }

		public Identifier Id3 { get; }

		public double Distance { get; }

		public override string ToString ()
		{
			return "id1: " + Id1 + " id2: " + Id2 + " id3: " + Id3;
		}
	}

	public partial class Region : Java.Lang.Object
	{
		public Region (string uniqueId, Identifier id1, Identifier id2, Identifier id3)
		{
			UniqueId = uniqueId;
			Id1 = id1;
			Id2 = id2;
			Id3 = id3;
		}

		public string UniqueId { get; }

		public Identifier Id1 { get; }

		public Identifier Id2 { get; }

		public Identifier Id3 { get; }

		public bool MatchesBeacon (Beacon beacon)
		{
			return (Id1 == null || Id1.Equals (beacon.Id1)) && (Id2 == null || Id2.Equals (beacon.Id2)) && (Id3 == null || Id3.Equals (beacon.Id3));
		}
	}

	public partial class BeaconParser : Java.Lang.Object
	{
		public string Layout { get; private set; }

		public BeaconParser SetBeaconLayout (string beaconLayout)
		{
			// Stores the layout string without parsing or checking it, unlike the library, which
			// parses the layout here and rejects one it cannot read.
			Layout = beaconLayout;
			return this;
		}
	}

	public partial class BeaconManager : Java.Lang.Object
	{
		static BeaconManager instance;

		readonly List<IBeaconConsumer> consumers = new List<IBeaconConsumer> ();
		readonly List<IRangeNotifier> notifiers = new List<IRangeNotifier> ();
		readonly List<Region> ranged = new List<Region> ();
		Timer timer;

		BeaconManager ()
		{
		}

		public static BeaconManager GetInstanceForApplication (Context context)
		{
			lock (typeof (BeaconManager))
				return instance ?? (instance = new BeaconManager ());
		}

		public IList<BeaconParser> BeaconParsers { get; } = new List<BeaconParser> ();

		public bool BackgroundMode { get; private set; }

		public long ForegroundBetweenScanPeriod { get; private set; }

		public long BackgroundBetweenScanPeriod { get; private set; } = 300000;

		public void Bind (IBeaconConsumer consumer)
		{
			lock (consumers) {
				if (consumers.Contains (consumer))
					return;
				consumers.Add (consumer);
				// A fixed one-second timer drives ranging, and the stored scan periods and
				// background mode never change it, whereas in the library they set how often scans
				// run.
				if (timer == null)
					timer = new Timer (_ => Looper.MainLooper.Post (Range), null, 1000, 1000);
			}
			Looper.MainLooper.Post (consumer.OnBeaconServiceConnect);
		}

		public void Unbind (IBeaconConsumer consumer)
		{
			lock (consumers) {
				consumers.Remove (consumer);
				if (consumers.Count == 0 && timer != null) {
					timer.Dispose ();
					timer = null;
				}
			}
		}

		public bool IsBound (IBeaconConsumer consumer)
		{
			lock (consumers)
				return consumers.Contains (consumer);
		}

		public void SetBackgroundMode (bool backgroundMode)
		{
			BackgroundMode = backgroundMode;
		}

		public void SetForegroundBetweenScanPeriod (long millis)
		{
			ForegroundBetweenScanPeriod = millis;
		}

		public void SetBackgroundBetweenScanPeriod (long millis)
		{
			BackgroundBetweenScanPeriod = millis;
		}

		public void SetRangeNotifier (IRangeNotifier notifier)
		{
			lock (notifiers) {
				notifiers.Clear ();
				if (notifier != null)
					notifiers.Add (notifier);
			}
		}

		public void AddRangeNotifier (IRangeNotifier notifier)
		{
			lock (notifiers)
				notifiers.Add (notifier);
		}

		public void StartRangingBeaconsInRegion (Region region)
		{
			lock (ranged) {
				ranged.RemoveAll (r => r.UniqueId == region.UniqueId);
				ranged.Add (region);
			}
		}

		public void StopRangingBeaconsInRegion (Region region)
		{
			lock (ranged)
				ranged.RemoveAll (r => r.UniqueId == region.UniqueId);
		}

		void Range ()
		{
			List<Region> regions;
			List<IRangeNotifier> targets;
			lock (ranged)
				regions = ranged.ToList ();
			lock (notifiers)
				targets = notifiers.ToList ();
			var inRange = StandIn.Host.BeaconsInRange;
			foreach (var region in regions) {
				ICollection<Beacon> seen = inRange.Where (region.MatchesBeacon).ToList ();
				foreach (var notifier in targets)
					notifier.DidRangeBeaconsInRegion (seen, region);
			}
		}
	}
}

namespace AltBeaconOrg.BoundBeacon.Powersave
{
	public partial class BackgroundPowerSaver : Java.Lang.Object
	{
		/// <summary>
		/// Empty here, so nothing switches background mode as activities come and go, unlike the
		/// library, whose constructor registers activity lifecycle callbacks to do that.
		/// </summary>
		public BackgroundPowerSaver (Context context)
		{
		}
	}
}
