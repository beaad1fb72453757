// Stands in for Google Play services (Xamarin.GooglePlayServices.Location): geofencing — enter and exit worked out
// from the host's position against the registered circles, sent through the app's PendingIntent.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Gms.Common.Apis;

namespace Android.Gms.Location
{
	public partial interface IGeofence
	{
		string RequestId { get; }
	}

	public static partial class Geofence
	{
		public const int GeofenceTransitionEnter = 1;
		public const int GeofenceTransitionExit = 2;
		public const int GeofenceTransitionDwell = 4;
		public const long NeverExpire = -1;
	}

	public static partial class GeofenceStatusCodes
	{
		public const int GeofenceNotAvailable = 1000;
		public const int GeofenceTooManyGeofences = 1001;
		public const int GeofenceTooManyPendingIntents = 1002;
	}

	sealed class CircleGeofence : Java.Lang.Object, IGeofence
	{
		public string RequestId { get; set; }
		public double Latitude, Longitude;
		public float Radius;
		public long ExpirationDuration = Geofence.NeverExpire;
		public int TransitionTypes;
	}

	public partial class GeofenceBuilder : Java.Lang.Object
	{
		readonly CircleGeofence fence = new CircleGeofence ();

		public GeofenceBuilder SetRequestId (string requestId)
		{
			fence.RequestId = requestId;
			return this;
		}

		public GeofenceBuilder SetCircularRegion (double latitude, double longitude, float radius)
		{
			fence.Latitude = latitude;
			fence.Longitude = longitude;
			fence.Radius = radius;
			return this;
		}

		public GeofenceBuilder SetExpirationDuration (long durationMillis)
		{
			fence.ExpirationDuration = durationMillis;
			return this;
		}

		public GeofenceBuilder SetTransitionTypes (int transitionTypes)
		{
			fence.TransitionTypes = transitionTypes;
			return this;
		}

		public IGeofence Build ()
		{
			// No field is checked before building. Play services' builder throws when the request
			// id, the circular region or the transition types were not set, but this one builds
			// the fence as it stands.
			return new CircleGeofence {
				RequestId = fence.RequestId,
				Latitude = fence.Latitude,
				Longitude = fence.Longitude,
				Radius = fence.Radius,
				ExpirationDuration = fence.ExpirationDuration,
				TransitionTypes = fence.TransitionTypes,
			};
		}
	}

	public partial class GeofencingRequest : Java.Lang.Object
	{
		public const int InitialTriggerEnter = 1;
		public const int InitialTriggerExit = 2;
		public const int InitialTriggerDwell = 4;

		GeofencingRequest (IList<IGeofence> geofences, int initialTrigger)
		{
			Geofences = geofences;
			InitialTrigger = initialTrigger;
		}

		public IList<IGeofence> Geofences { get; }

		public int InitialTrigger { get; }

		public partial class Builder : Java.Lang.Object
		{
			readonly List<IGeofence> geofences = new List<IGeofence> ();
			int initialTrigger = InitialTriggerEnter | InitialTriggerDwell;

			public Builder SetInitialTrigger (int value)
			{
				initialTrigger = value;
				return this;
			}

			public Builder AddGeofences (IList<IGeofence> list)
			{
				geofences.AddRange (list);
				return this;
			}

			public GeofencingRequest Build ()
			{
				if (geofences.Count == 0)
					throw new ArgumentException ("No geofence has been added to this request.");
				return new GeofencingRequest (geofences.ToList (), initialTrigger);
			}
		}
	}

	public partial class GeofencingEvent : Java.Lang.Object
	{
		internal const string ExtraTransition = "com.google.android.location.intent.extra.transition";
		internal const string ExtraGeofences = "com.google.android.location.intent.extra.geofence_list";
		internal const string ExtraError = "gms_error_code";

		GeofencingEvent ()
		{
		}

		public static GeofencingEvent FromIntent (Intent intent)
		{
			if (intent == null)
				return null;
			var ids = intent.GetExtra (ExtraGeofences) as string[];
			return new GeofencingEvent {
				ErrorCode = intent.GetExtra (ExtraError) is int error ? error : -1,
				GeofenceTransition = intent.GetExtra (ExtraTransition) is int transition ? transition : -1,
				TriggeringGeofences = ids == null ? null : ids.Select (Geofencing.Find).ToList (),
			};
		}

		public bool HasError {
			get { return ErrorCode != -1; }
		}

		public int ErrorCode { get; private set; }

		public int GeofenceTransition { get; private set; }

		public List<IGeofence> TriggeringGeofences { get; private set; }
	}

	// The registered circles; each time the host's position moves, the ones crossed are sent, grouped by
	// PendingIntent and transition, as the platform does.
	sealed class Geofencing : IGeofencingApi
	{
		sealed class Watch
		{
			public CircleGeofence Fence;
			public PendingIntent Intent;
			public DateTime ExpiresAt;
			public int InitialTrigger;
			public bool? Inside;
		}

		static readonly List<Watch> watches = new List<Watch> ();

		public Geofencing ()
		{
			HostPosition.Changed += () => Android.OS.Looper.MainLooper.Post (Check);
		}

		internal static IGeofence Find (string requestId)
		{
			lock (watches)
				return (IGeofence) watches.FirstOrDefault (w => w.Fence.RequestId == requestId)?.Fence ?? new CircleGeofence { RequestId = requestId };
		}

		public PendingResult AddGeofences (GoogleApiClient client, GeofencingRequest geofencingRequest, PendingIntent pendingIntent)
		{
			lock (watches) {
				// The client is ignored, whether it is connected or not. There is also no limit on
				// how many fences are registered, so the too-many status codes are never returned.
				foreach (CircleGeofence fence in geofencingRequest.Geofences) {
					watches.RemoveAll (w => w.Fence.RequestId == fence.RequestId);
					watches.Add (new Watch {
						Fence = fence,
						Intent = pendingIntent,
						ExpiresAt = fence.ExpirationDuration < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds (fence.ExpirationDuration),
						InitialTrigger = geofencingRequest.InitialTrigger,
					});
				}
			}
			Check ();
			return new PendingResult (new Statuses (0));
		}

		static void Check ()
		{
			var location = HostPosition.Current ("fused");
			if (location == null)
				return;
			var sends = new List<Tuple<PendingIntent, int, string>> ();
			lock (watches) {
				watches.RemoveAll (w => w.ExpiresAt < DateTime.UtcNow);
				foreach (var w in watches) {
					bool inside = HostPosition.Distance (location.Latitude, location.Longitude, w.Fence.Latitude, w.Fence.Longitude) <= w.Fence.Radius;
					int transition = 0;
					// Dwell is never produced here; only enter and exit are worked out, on each
					// change of position. Play services sends dwell once the device has stayed
					// inside a fence for its loitering delay.
					if (w.Inside == null) {
						if (inside && (w.InitialTrigger & GeofencingRequest.InitialTriggerEnter) != 0)
							transition = Geofence.GeofenceTransitionEnter;
						else if (!inside && (w.InitialTrigger & GeofencingRequest.InitialTriggerExit) != 0)
							transition = Geofence.GeofenceTransitionExit;
					} else if (inside != w.Inside)
						transition = inside ? Geofence.GeofenceTransitionEnter : Geofence.GeofenceTransitionExit;
					w.Inside = inside;
					if (transition != 0 && (w.Fence.TransitionTypes & transition) != 0)
						sends.Add (Tuple.Create (w.Intent, transition, w.Fence.RequestId));
				}
			}
			foreach (var group in sends.GroupBy (s => Tuple.Create (s.Item1, s.Item2))) {
				var fillIn = new Intent ();
				fillIn.PutExtra (GeofencingEvent.ExtraTransition, group.Key.Item2);
				fillIn.PutExtra (GeofencingEvent.ExtraGeofences, group.Select (s => s.Item3).ToArray ());
				group.Key.Item1.Send (Android.App.Application.Context, Result.Ok, fillIn);
			}
		}
	}
}
