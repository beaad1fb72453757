// Stands in for Google Play services (Xamarin.GooglePlayServices.Location): fused location and geofencing, fed by the
// position that the host sets.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Gms.Common.Apis;
using Android.OS;

namespace Android.Gms.Location
{
	public partial interface ILocationListener
	{
		void OnLocationChanged (Android.Locations.Location location);
	}

	public partial class LocationRequest : Java.Lang.Object
	{
		public const int PriorityHighAccuracy = 100;
		public const int PriorityBalancedPowerAccuracy = 102;
		public const int PriorityLowPower = 104;
		public const int PriorityNoPower = 105;

		public long Interval { get; private set; } = 3600000;

		public long FastestInterval { get; private set; } = 600000;

		public int Priority { get; private set; } = PriorityBalancedPowerAccuracy;

		public LocationRequest SetInterval (long millis)
		{
			Interval = millis;
			return this;
		}

		public LocationRequest SetFastestInterval (long millis)
		{
			FastestInterval = millis;
			return this;
		}

		public LocationRequest SetPriority (int priority)
		{
			Priority = priority;
			return this;
		}
	}

	public partial interface IFusedLocationProviderApi
	{
		PendingResult RequestLocationUpdates (GoogleApiClient client, LocationRequest request, ILocationListener listener);

		PendingResult RemoveLocationUpdates (GoogleApiClient client, ILocationListener listener);

		Android.Locations.Location GetLastLocation (GoogleApiClient client);
	}

	public partial interface IGeofencingApi
	{
		PendingResult AddGeofences (GoogleApiClient client, GeofencingRequest geofencingRequest, PendingIntent pendingIntent);
	}

	public static partial class LocationServices
	{
		public static readonly Api API = new Api ("LocationServices.API");

		public static readonly IFusedLocationProviderApi FusedLocationApi = new FusedLocation ();

		public static readonly IGeofencingApi GeofencingApi = new Geofencing ();
	}

	// Delivers the host's position to each listener on the UI thread: once when it asks, then on every change.
	sealed class FusedLocation : IFusedLocationProviderApi
	{
		readonly List<KeyValuePair<GoogleApiClient, ILocationListener>> listeners = new List<KeyValuePair<GoogleApiClient, ILocationListener>> ();

		public FusedLocation ()
		{
			HostPosition.Changed += () => {
				foreach (var l in Snapshot ())
					Deliver (l.Key, l.Value);
			};
		}

		List<KeyValuePair<GoogleApiClient, ILocationListener>> Snapshot ()
		{
			lock (listeners)
				return listeners.ToList ();
		}

		public PendingResult RequestLocationUpdates (GoogleApiClient client, LocationRequest request, ILocationListener listener)
		{
			if (!client.IsConnected)
				throw new InvalidOperationException ("GoogleApiClient is not connected yet.");
			lock (listeners) {
				if (!listeners.Any (l => l.Value == listener)) {
					listeners.Add (new KeyValuePair<GoogleApiClient, ILocationListener> (client, listener));
					client.Disconnected += () => Remove (listener);
				}
			}
			// The request's interval, fastest interval and priority are never used. The listener
			// gets the current position once now, and then again on every move of the host,
			// however close together the moves are.
			Deliver (client, listener);
			return new PendingResult (new Statuses (0));
		}

		public PendingResult RemoveLocationUpdates (GoogleApiClient client, ILocationListener listener)
		{
			Remove (listener);
			return new PendingResult (new Statuses (0));
		}

		void Remove (ILocationListener listener)
		{
			lock (listeners)
				listeners.RemoveAll (l => l.Value == listener);
		}

		void Deliver (GoogleApiClient client, ILocationListener listener)
		{
			// Delivery is always posted to the main looper. Play services calls the listener on
			// the looper of the thread that asked for updates.
			Looper.MainLooper.Post (() => {
				var location = HostPosition.Current ("fused");
				bool live;
				lock (listeners)
					live = listeners.Any (l => l.Value == listener);
				if (location != null && live && client.IsConnected)
					listener.OnLocationChanged (location);
			});
		}

		public Android.Locations.Location GetLastLocation (GoogleApiClient client)
		{
			return HostPosition.Current ("fused");
		}
	}
}
