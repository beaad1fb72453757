// Stands in for Mono.Android: Android.Locations.LocationManager; the fix is the one the host sets (StandIn.Host.SetLocation).
using System.Collections.Generic;
using System.Linq;

namespace Android.Locations
{
	public partial class LocationManager : Java.Lang.Object
	{
		public const string GpsProvider = "gps";
		public const string NetworkProvider = "network";
		public const string PassiveProvider = "passive";

		static readonly string[] providers = { PassiveProvider, GpsProvider, NetworkProvider };

		internal LocationManager ()
		{
		}

		public IList<string> AllProviders {
			get { return providers.ToList (); }
		}

		public IList<string> GetProviders (bool enabledOnly)
		{
			return providers.ToList ();
		}

		public IList<string> GetProviders (Criteria criteria, bool enabledOnly)
		{
			return providers.Where (p => p != PassiveProvider).ToList ();
		}

		public string GetBestProvider (Criteria criteria, bool enabledOnly)
		{
			// Always gps whatever the criteria and enabledOnly, where Android picks by criteria
			// and can return null.
			return GpsProvider;
		}

		public bool IsProviderEnabled (string provider)
		{
			return providers.Contains (provider);
		}

		public void RequestLocationUpdates (string provider, long minTime, float minDistance, ILocationListener listener)
		{
			StandIn.Host.AddLocationListener (provider, listener);
		}

		public void RemoveUpdates (ILocationListener listener)
		{
			StandIn.Host.RemoveLocationListener (listener);
		}

		public Location GetLastKnownLocation (string provider)
		{
			return StandIn.Host.GetLocation (provider);
		}
	}
}
