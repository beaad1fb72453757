// Stands in for Mono.Android: Android.Locations.Location, Criteria and their enums.
using System;
using Android.OS;

namespace Android.Locations
{
	public partial class Location : Java.Lang.Object, IParcelable
	{
		public Location (string provider)
		{
			Provider = provider;
		}

		public Location (Location l)
		{
			// Only these five values are copied; Android's copy constructor also copies altitude,
			// speed, bearing and extras.
			Provider = l.Provider;
			Latitude = l.Latitude;
			Longitude = l.Longitude;
			Accuracy = l.Accuracy;
			Time = l.Time;
		}

		public string Provider { get; set; }

		public double Latitude { get; set; }

		public double Longitude { get; set; }

		public float Accuracy { get; set; }

		// Milliseconds since the Unix epoch.
		public long Time { get; set; }

		public override string ToString ()
		{
			return FormattableString.Invariant ($"Location[{Provider} {Latitude:0.000000},{Longitude:0.000000} acc={Accuracy}]");
		}
	}

	public enum Accuracy
	{
		NoRequirement = 0,
		Fine = 1,
		Low = 1,
		Coarse = 2,
		Medium = 2,
		High = 3,
	}

	public enum Power
	{
		NoRequirement = 0,
		Low = 1,
		Medium = 2,
		High = 3,
	}

	public enum Availability
	{
		OutOfService = 0,
		TemporarilyUnavailable = 1,
		Available = 2,
	}

	public partial class Criteria : Java.Lang.Object
	{
		public Accuracy Accuracy { get; set; }

		public Power PowerRequirement { get; set; }

		public bool CostAllowed { get; set; }
	}

	public partial interface ILocationListener : Android.Runtime.IJavaObject
	{
		void OnLocationChanged (Location location);
		void OnProviderDisabled (string provider);
		void OnProviderEnabled (string provider);
		void OnStatusChanged (string provider, Availability status, Bundle extras);
	}
}
