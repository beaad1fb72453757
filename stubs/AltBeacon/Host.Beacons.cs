// Stands in for the beacon radio: the beacons in range, which AltBeacon ranging reports.
using System.Collections.Generic;
using System.Linq;
using AltBeaconOrg.BoundBeacon;

namespace StandIn
{
	public static partial class Host
	{
		static List<Beacon> beaconsInRange = new List<Beacon> ();

		public static IList<Beacon> BeaconsInRange {
			get { return beaconsInRange.AsReadOnly (); }
		}

		// Replaces the beacons in range; major and minor are the 2-byte identifiers, distance in metres.
		public static void SetBeacons (params (string Uuid, int Major, int Minor, double Distance)[] beacons)
		{
			beaconsInRange = beacons.Select (b => new Beacon (Identifier.Parse (b.Uuid), Identifier.Parse (b.Major.ToString ()), Identifier.Parse (b.Minor.ToString ()), b.Distance)).ToList ();
		}

		public static void ClearBeacons ()
		{
			beaconsInRange = new List<Beacon> ();
		}
	}
}
