// Stands in for the device's location fix as Play services sees it: the position the host sets
// (StandIn.Host.SetLocation), and great-circle distance for geofences.
using System;

namespace Android.Gms.Location
{
	static class HostPosition
	{
		static HostPosition ()
		{
			StandIn.Host.LocationChanged += fix => Changed?.Invoke ();
		}

		// Raised on the thread that moved the device.
		public static event Action Changed;

		public static Android.Locations.Location Current (string provider)
		{
			return StandIn.Host.GetLocation (provider);
		}

		// Metres between two points (haversine, mean Earth radius).
		public static double Distance (double lat1, double lon1, double lat2, double lon2)
		{
			double rad = Math.PI / 180;
			double dLat = (lat2 - lat1) * rad, dLon = (lon2 - lon1) * rad;
			double a = Math.Sin (dLat / 2) * Math.Sin (dLat / 2) + Math.Cos (lat1 * rad) * Math.Cos (lat2 * rad) * Math.Sin (dLon / 2) * Math.Sin (dLon / 2);
			return 6371008.8 * 2 * Math.Atan2 (Math.Sqrt (a), Math.Sqrt (1 - a));
		}
	}
}
