/*
 * Subscribes to location updates and writes each new latitude and longitude onto the application
 * object. The constructor picks a provider under lenient criteria and falls back to the first
 * enabled provider when no best one is returned. It stores the manager and the chosen provider in
 * static fields shared by all instances. The static Initialised and GetLastKnownLocation read
 * those shared fields, so they depend on a listener having been constructed first.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Android.Locations;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Newtonsoft.Json;
using Android.Runtime;

namespace Core.GeoLocation
{
	public class GeoLocationListener : Java.Lang.Object, ILocationListener
	{
        /// <summary>
        /// Shared across instances. It is overwritten only when a constructor finds a non-empty
        /// provider.
        /// </summary>
        private static string BestProvider = string.Empty;

		/// <summary>
		/// Shared across instances. Every constructor overwrites it, even when no provider was
		/// found.
		/// </summary>
		private static LocationManager Manager;
        private Android.App.Activity Activity;
	
		#region members

        private string locationProvider;
	
		#endregion	
	
		#region constructors & destructors
		
		/// <summary>
		/// Any accuracy and power use are accepted, and cost is allowed, so the provider choice is
		/// as broad as possible.
		/// </summary>
		public GeoLocationListener (LocationManager manager, Android.App.Activity activity, int updateInterval, int distanceMetres)
		{
			Criteria criteria = new Criteria();
            criteria.Accuracy = Accuracy.NoRequirement;
            criteria.PowerRequirement = Power.NoRequirement;
            criteria.CostAllowed = true;

            // Passing true restricts the choice to enabled providers.
            locationProvider = manager.GetBestProvider(criteria, true);

			// Without a best provider, the first enabled provider that matches the same criteria
			// is used. With none at all, the provider becomes empty and no updates are requested.
			if (locationProvider == null) {
					Utilities.ConsoleLog ("LocationManager did not return a best provider. Perhaps this is a Samsung Galaxy device, or GPS is just disabled?");
					Utilities.ConsoleLog ("Trying to get just the first provider...");

					// The Samsung Galaxy trick
					IList<string> providerList = manager.GetProviders (criteria, true);

					if (providerList.Any ()) { 
						locationProvider = providerList.First(); 
					} else { 
						locationProvider = string.Empty; 
					}
			}

			if (!String.IsNullOrEmpty (locationProvider)) {
				BestProvider = locationProvider;
				manager.RequestLocationUpdates(locationProvider, updateInterval, distanceMetres, this);
			}

			Manager = manager;

			// A null activity leaves the field unchanged.
			if(activity != null)
				Activity = activity;
		}
		
		#endregion

        /// <summary>
        /// Re-subscribes with the provider chosen at construction, but on the manager passed in.
        /// With no provider, it does nothing.
        /// </summary>
        public void ResumeListening(LocationManager manager, Android.App.Activity activity, int updateInterval, int distanceMetres) {
            if (!String.IsNullOrEmpty(locationProvider)) {
                manager.RequestLocationUpdates(locationProvider, updateInterval, distanceMetres, this);
            }
        }

        /// <summary>
        /// Removes whichever listener is passed, which need not be this one.
        /// </summary>
        public void PauseListening(LocationManager manager, ILocationListener listener) {
            manager.RemoveUpdates(listener);
        }

		#region ILocationListener members
		
		public void OnLocationChanged (Location location)
		{
            // Coordinates are written only when the application context is available.
            CoreApplication app = (CoreApplication)CoreApplication.Context;
            if (app != null)
            {
                app.LocationLatitude = location.Latitude;
                app.LocationLongitude = location.Longitude;
            }
		}

		public void OnProviderDisabled (string provider)
		{
			// Do nothing
		}

		public void OnProviderEnabled (string provider)
		{
			// Do nothing
		}

		public void OnStatusChanged (string provider, Availability status, Bundle extras)
		{
			// Do nothing
		}	
		
		#endregion

        /// <summary>
        /// True only once a constructor has stored a manager and some constructor has found a
        /// non-empty provider.
        /// </summary>
        public static bool Initialised { get { return Manager != null && !String.IsNullOrEmpty(BestProvider); } }

        public static Android.Locations.Location GetLastKnownLocation() {

            try
            {
                // Returns null if the lookup throws, for example when no listener has yet set
                // Manager.
                return Manager.GetLastKnownLocation(BestProvider);
            }
            catch (Exception e)
            {
                return null;
            }

        }


	}
}
