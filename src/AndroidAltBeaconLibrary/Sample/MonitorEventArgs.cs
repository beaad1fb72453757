/*
 * Holds a monitored region and the integer State reported for it.
 */
using System;
using AltBeaconOrg.BoundBeacon;

namespace AndroidAltBeaconLibrary.Sample
{
    public class MonitorEventArgs : EventArgs
    {
        public MonitorEventArgs()
        {
        }

        public Region Region { get; set; }

        public int State { get; set; }
    }
}
