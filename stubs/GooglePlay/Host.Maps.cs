// Stands in for the device's map renderer: the live Google maps, for the launcher and tests to read and drive
// (GoogleMap.ClickMarker, ClickInfoWindow, ClickMap, MoveCameraTo).
using System.Collections.Generic;
using Android.Gms.Maps;

namespace StandIn
{
	public static partial class Host
	{
		// Maps whose fragment has not been destroyed, oldest first; lock the list to read it off the UI thread.
		public static readonly List<GoogleMap> Maps = new List<GoogleMap> ();
	}
}
