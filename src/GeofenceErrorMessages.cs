/*
 * Turns a Play Services geofencing status code into a localised message from the app's string
 * resources, for logging by the transitions service.
 */
using Android.Content;
using Android.Gms.Location;

namespace Core
{
    /**
     * Geofence Error messages.
     */
    public static class GeofenceErrorMessages
    {
        /**
         * Returns the error string for a geofencing error code.
         */
        public static string GetErrorString(Context context, int errorCode)
        {
            var mResources = context.Resources;
            switch (errorCode)
            {
                case GeofenceStatusCodes.GeofenceNotAvailable:
                    return mResources.GetString(Core.Resource.String.geofence_not_available);
                case GeofenceStatusCodes.GeofenceTooManyGeofences:
                    return mResources.GetString(Core.Resource.String.geofence_too_many_geofences);
                case GeofenceStatusCodes.GeofenceTooManyPendingIntents:
                    return mResources.GetString(Core.Resource.String.geofence_too_many_pending_intents);
                // Any code not listed above, including a success code, gets the generic
                // unknown-error string.
                default:
                    return mResources.GetString(Core.Resource.String.geofence_unknown_error);
            }
        }
    }
}
