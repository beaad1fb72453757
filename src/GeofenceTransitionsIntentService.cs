/*
 * Receives the geofence events that Play Services delivers through the pending intent built in
 * GeofencingService. It logs event errors and forwards each triggering geofence of an enter or
 * exit transition to CoreApplication.GeofenceTransition, labelled "enter" or "exit". Other
 * transition types are only logged.
 */
using Android.App;
using Android.Content;
using Android.Gms.Location;
using Android.Util;

using Java.Lang;
using Exception = System.Exception;

namespace Core
{
    [Service]
    public class GeofenceTransitionsIntentService : IntentService
    {
        protected const string TAG = "geofence-transitions-service";

        /// <summary>
        /// IntentService uses this name for its worker thread, where OnHandleIntent runs.
        /// </summary>
        public GeofenceTransitionsIntentService() : base(TAG)
        {
        }

        protected override void OnHandleIntent(Intent intent)
        {
            try
            {
                var geofencingEvent = GeofencingEvent.FromIntent(intent);
                if (geofencingEvent.HasError)
                {
                    string errorMessage = GeofenceErrorMessages.GetErrorString(this, geofencingEvent.ErrorCode);
                    Android.Util.Log.Error(TAG, errorMessage);
                    return;
                }

                // A non-CoreApplication context makes this cast throw, and the catch below logs
                // it; the null check guards only against a null context.
                var app = (CoreApplication)ApplicationContext;

                if (app != null)
                {
                    int geofenceTransition = geofencingEvent.GeofenceTransition;

                    if (geofenceTransition == Geofence.GeofenceTransitionEnter ||
                        geofenceTransition == Geofence.GeofenceTransitionExit)
                    {
                        var triggeringGeofences = geofencingEvent.TriggeringGeofences;
                        if (triggeringGeofences != null && triggeringGeofences.Count > 0)
                        {
                            // Every geofence in one event shares the same transition type, so each
                            // gets the same label.
                            triggeringGeofences.ForEach((geoFence) =>
                            {
                                string type = geofenceTransition == Geofence.GeofenceTransitionEnter ? "enter" : "exit";
                                app.GeofenceTransition(geoFence, type);
                            });
                        }
                    }
                    else
                    {
                        // Log the error.
                        Android.Util.Log.Error(TAG, GetString(Resource.String.geofence_transition_invalid_type, new Integer(geofenceTransition)));
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged and swallowed so that one bad event does not end the
                // service; the text says "null error" whatever the exception type.
                Android.Util.Log.Error(TAG, "null error caught - " + ex.ToString());
            }
        }
    }
}
