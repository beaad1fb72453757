/*
 * Carries a ranged region and the beacons seen in it, for RangeNotifier's event.
 */
using System;
using System.Collections.Generic;
using AltBeaconOrg.BoundBeacon;

namespace AndroidAltBeaconLibrary.Sample
{
    public class RangeEventArgs : EventArgs
    {
        public RangeEventArgs()
        {
        }

        public Region Region { get; set; }

        public ICollection<Beacon> Beacons { get; set; }
    }
}
