// Stands in for Google Play services (Xamarin.GooglePlayServices.Maps): Android.Gms.Maps.GoogleMap, a map that keeps its
// markers, polylines and camera and raises the clicks and camera changes that the host makes.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps
{
	public partial class GoogleMap : Java.Lang.Object
	{
		public const int MapTypeNormal = 1;

		readonly List<Marker> markers = new List<Marker> ();
		readonly List<Polyline> polylines = new List<Polyline> ();
		readonly SupportMapFragment fragment;
		int nextMarker, nextPolyline;
		CameraPosition camera = new CameraPosition (new LatLng (0, 0), 2, 0, 0);

		internal GoogleMap (SupportMapFragment fragment, GoogleMapOptions options)
		{
			this.fragment = fragment;
			UiSettings = new UiSettings ();
			if (options != null) {
				MapType = options.MapType;
				UiSettings.ZoomControlsEnabled = options.ZoomControlsEnabled;
				UiSettings.CompassEnabled = options.CompassEnabled;
			}
		}

		public event EventHandler<MarkerClickEventArgs> MarkerClick;
		public event EventHandler<InfoWindowClickEventArgs> InfoWindowClick;
		public event EventHandler<MapClickEventArgs> MapClick;
		public event EventHandler<MapLongClickEventArgs> MapLongClick;
		public event EventHandler<CameraChangeEventArgs> CameraChange;

		public int MapType { get; set; } = MapTypeNormal;

		public bool MyLocationEnabled { get; set; }

		public UiSettings UiSettings { get; }

		public CameraPosition CameraPosition {
			get { return camera; }
		}

		public Projection Projection {
			get { return new Projection (camera, ViewWidth, ViewHeight); }
		}

		// What the map holds now, for the host to read.
		public IList<Marker> Markers {
			get { return markers.ToList (); }
		}

		public IList<Polyline> Polylines {
			get { return polylines.ToList (); }
		}

		public SupportMapFragment Fragment {
			get { return fragment; }
		}

		internal int ViewWidth {
			// When the fragment's view is missing or has no size, this stub sizes the map as 1080
			// by 1920, unlike Google Maps, which works from the real view.
			get { return fragment?.View != null && fragment.View.Width > 0 ? fragment.View.Width : 1080; }
		}

		internal int ViewHeight {
			get { return fragment?.View != null && fragment.View.Height > 0 ? fragment.View.Height : 1920; }
		}

		public Marker AddMarker (MarkerOptions options)
		{
			var marker = new Marker (this, "m" + nextMarker++, options);
			markers.Add (marker);
			return marker;
		}

		public Polyline AddPolyline (PolylineOptions options)
		{
			var polyline = new Polyline ("pl" + nextPolyline++, options);
			polylines.Add (polyline);
			return polyline;
		}

		public void Clear ()
		{
			markers.Clear ();
			polylines.Clear ();
		}

		internal void RemoveMarker (Marker marker)
		{
			markers.Remove (marker);
		}

		public void MoveCamera (CameraUpdate update)
		{
			camera = update.Apply (camera, ViewWidth, ViewHeight);
			var position = camera;
			Android.OS.Looper.MainLooper.Post (() => CameraChange?.Invoke (this, new CameraChangeEventArgs (position)));
		}

		/// <summary>
		/// AnimateCamera moves the camera at once in this stub, unlike Google Maps, which moves it
		/// gradually.
		/// </summary>
		public void AnimateCamera (CameraUpdate update)
		{
			MoveCamera (update);
		}

		// The host's hand on the map: each runs on the UI thread as a touch would.
		public void ClickMarker (Marker marker)
		{
			StandIn.Host.RunOnUi (() => {
				var handler = MarkerClick;
				var args = new MarkerClickEventArgs (handler != null, marker);
				handler?.Invoke (this, args);
				if (!args.Handled) {
					marker.ShowInfoWindow ();
					MoveCamera (CameraUpdateFactory.NewLatLng (marker.Position));
				}
			});
		}

		public void ClickInfoWindow (Marker marker)
		{
			StandIn.Host.RunOnUi (() => InfoWindowClick?.Invoke (this, new InfoWindowClickEventArgs (marker)));
		}

		public void ClickMap (double latitude, double longitude)
		{
			StandIn.Host.RunOnUi (() => {
				foreach (var m in markers)
					m.HideInfoWindow ();
				MapClick?.Invoke (this, new MapClickEventArgs (new LatLng (latitude, longitude)));
			});
		}

		public void LongClickMap (double latitude, double longitude)
		{
			StandIn.Host.RunOnUi (() => MapLongClick?.Invoke (this, new MapLongClickEventArgs (new LatLng (latitude, longitude))));
		}

		public void MoveCameraTo (double latitude, double longitude, float zoom)
		{
			StandIn.Host.RunOnUi (() => MoveCamera (CameraUpdateFactory.NewLatLngZoom (new LatLng (latitude, longitude), zoom)));
		}

		public partial class MarkerClickEventArgs : EventArgs
		{
			public MarkerClickEventArgs (bool handled, Marker marker)
			{
				Handled = handled;
				Marker = marker;
			}

			public bool Handled { get; set; }

			public Marker Marker { get; }
		}

		public partial class InfoWindowClickEventArgs : EventArgs
		{
			public InfoWindowClickEventArgs (Marker marker)
			{
				Marker = marker;
			}

			public Marker Marker { get; }
		}

		public partial class MapClickEventArgs : EventArgs
		{
			public MapClickEventArgs (LatLng point)
			{
				Point = point;
			}

			public LatLng Point { get; }
		}

		public partial class MapLongClickEventArgs : EventArgs
		{
			public MapLongClickEventArgs (LatLng point)
			{
				Point = point;
			}

			public LatLng Point { get; }
		}

		public partial class CameraChangeEventArgs : EventArgs
		{
			public CameraChangeEventArgs (CameraPosition position)
			{
				Position = position;
			}

			public CameraPosition Position { get; }
		}
	}

	public partial class UiSettings : Java.Lang.Object
	{
		public bool MyLocationButtonEnabled { get; set; } = true;

		/// <summary>
		/// Zoom controls start off in this stub, here and in GoogleMapOptions, unlike Google Maps,
		/// where they are on by default.
		/// </summary>
		public bool ZoomControlsEnabled { get; set; }

		public bool CompassEnabled { get; set; } = true;
	}

	public partial class GoogleMapOptions : Java.Lang.Object
	{
		internal int MapType = GoogleMap.MapTypeNormal;
		internal bool ZoomControlsEnabled, CompassEnabled = true;

		public GoogleMapOptions InvokeMapType (int mapType)
		{
			MapType = mapType;
			return this;
		}

		public GoogleMapOptions InvokeZoomControlsEnabled (bool enabled)
		{
			ZoomControlsEnabled = enabled;
			return this;
		}

		public GoogleMapOptions InvokeCompassEnabled (bool enabled)
		{
			CompassEnabled = enabled;
			return this;
		}
	}

	public partial interface IOnMapReadyCallback
	{
		void OnMapReady (GoogleMap googleMap);
	}
}
