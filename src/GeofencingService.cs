/*
 * Sticky background service that registers circular geofences with Play Services. OnCreate reads
 * the application's monitor regions of type "geofence", builds a geofence for each, and only then
 * connects the API client, so OnConnected finds the list ready. Once connected, it adds the
 * geofences with a pending intent aimed at GeofenceTransitionsIntentService, which handles the
 * transitions. Regions are read once per service instance, so later changes apply only after the
 * service is recreated.
 */
using AltBeaconOrg.BoundBeacon;
using Android.App;
using Android.Content;
using Android.Gms.Common;
using Android.Gms.Common.Apis;
using Android.Gms.Location;
using Android.OS;
using Android.Util;
using Java.Util.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;
using Environment = System.Environment;

namespace Core
{
    [Service]
    public class GeofencingService : Service
        , GoogleApiClient.IConnectionCallbacks
        , GoogleApiClient.IOnConnectionFailedListener
        , IResultCallback
    {
        protected GoogleApiClient mGoogleApiClient;
        private PendingIntent mGeofencePendingIntent;

        /// <summary>
        /// Filled only in OnCreate; empty means OnConnected registers nothing.
        /// </summary>
        private List<IGeofence> listGeoFences = new List<IGeofence>();

        public GeofencingService()
        {
        }

        public override StartCommandResult OnStartCommand(Android.Content.Intent intent, StartCommandFlags flags, int startId)
        {
            // Sticky asks the system to recreate the service after it is killed; the intent is
            // ignored because all setup happens in OnCreate.
            return StartCommandResult.Sticky;
        }

        public override void OnCreate()
        {
            base.OnCreate();

            try
            {
                var app = (CoreApplication)ApplicationContext;

                if (app != null)
                {
                    // The type match ignores case. A region whose type is null throws here, and
                    // the catch below logs it.
                    List<CoreApplication.MonitorRegion> regions = app.listMonitorRegions.Where<CoreApplication.MonitorRegion>(r => r.type.ToLowerInvariant() == "geofence").ToList();

                    if (regions != null && regions.Count > 0)
                    {
                        foreach (CoreApplication.MonitorRegion region in regions)
                        {
                            listGeoFences.Add(new GeofenceBuilder()
                                .SetRequestId(region.id)
                                .SetCircularRegion(
                                    region.location.latitude,
                                    region.location.longitude,
                                    region.radius
                                )
                                .SetExpirationDuration(43200000)
                                .SetTransitionTypes(Geofence.GeofenceTransitionEnter | Geofence.GeofenceTransitionExit)
                                .Build());
                        }
                    }

                    // The client is built and connected even when no geofence matched; OnConnected
                    // then returns early.
                    mGoogleApiClient = new GoogleApiClient.Builder(this)
                        .AddConnectionCallbacks(this)
                        .AddOnConnectionFailedListener(this)
                        .AddApi(LocationServices.API)
                        .Build();

                    mGoogleApiClient.Connect();
                }
            }
            catch (Exception ex)
            {
                Log.Error("GeofencingService", ex.ToString());
            }
        }

        public void OnResult(Java.Lang.Object x0)
        {
        }

        public void OnConnected(Bundle bundle)
        {
            if (listGeoFences.Count == 0)
            {
                return;
            }
            // The result callback is this class's OnResult, which does nothing, so the outcome of
            // registration is not checked.
            LocationServices.GeofencingApi
              .AddGeofences(
                  mGoogleApiClient,
                  GetGeofencingRequest(),
                  GetGeofencePendingIntent()
              ).SetResultCallback(this); // Result processed in onResult().
        }

        public void OnConnectionSuspended(int i)
        {
        }

        public void OnConnectionFailed(ConnectionResult connectionResult)
        {
        }

        private GeofencingRequest GetGeofencingRequest()
        {
            GeofencingRequest.Builder builder = new GeofencingRequest.Builder();
            // With an enter initial trigger, geofences the device is already inside fire an enter
            // event as soon as they are added.
            builder.SetInitialTrigger(GeofencingRequest.InitialTriggerEnter);

            builder.AddGeofences(listGeoFences);
            return builder.Build();
        }

        private PendingIntent GetGeofencePendingIntent()
        {
            // Reuse the PendingIntent if we already have it.
            if (mGeofencePendingIntent != null)
            {
                return mGeofencePendingIntent;
            }
            // Targets the transitions service. Request code 0 with UpdateCurrent returns the same
            // pending intent for the same target, updating its extras.
            Intent intent = new Intent(this, typeof(GeofenceTransitionsIntentService));
            // We use FLAG_UPDATE_CURRENT so that we get the same pending intent back when calling
            // addGeofences() and removeGeofences().
            return PendingIntent.GetService(this, 0, intent,
                PendingIntentFlags.UpdateCurrent);
        }

        /// <summary>
        /// Started-only service; binding is not supported.
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override void OnDestroy()
        {
            if (mGoogleApiClient != null)
            {
                mGoogleApiClient.Disconnect();
            }
            base.OnDestroy();
        }
    }
}
