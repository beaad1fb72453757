/*
 * Bridges AltBeacon's Java range callback to a .NET event. The library calls
 * DidRangeBeaconsInRegion with the beacons seen in a region, and the notifier raises them again as
 * DidRangeBeaconsInRegionComplete inside a RangeEventArgs, so C# code can subscribe with an
 * ordinary handler.
 */
using System;
using System.Collections.Generic;
using Android.Runtime;
using AltBeaconOrg.BoundBeacon;

namespace AndroidAltBeaconLibrary.Sample
{
    /// <summary>
    /// Range notifier.
    /// </summary>
    public class RangeNotifier : Java.Lang.Object, IRangeNotifier
    {
        /// <summary>
        /// Occurs when did range beacons in region complete.
        /// </summary>
        public event EventHandler<RangeEventArgs> DidRangeBeaconsInRegionComplete;

        /// <summary>
        /// Initializes a new instance of the <see cref="RangeNotifier"/> class.
        /// </summary>
        public RangeNotifier()
        {
        }

        /// <summary>
        /// Raises the did range beacons in region complete event.
        /// </summary>
        /// <param name="beacons">Beacons.</param>
        /// <param name="region">Region.</param>
        public void DidRangeBeaconsInRegion(ICollection<Beacon> beacons, Region region)
        {
            OnDidRangeBeaconsInRegion(beacons, region);
        }

        /// <summary>
        /// Raises the did range beacons in region complete event.
        /// </summary>
        /// <param name="beacons">Beacons.</param>
        /// <param name="region">Region.</param>
        private void OnDidRangeBeaconsInRegion(ICollection<Beacon> beacons, Region region)
        {
            // With no subscribers the ranging result is dropped. Handlers receive the same
            // collection and region objects the library passed in.
            if (DidRangeBeaconsInRegionComplete != null)
            {
                DidRangeBeaconsInRegionComplete(this, new RangeEventArgs { Beacons = beacons, Region = region });
            }
        }
    }
}
