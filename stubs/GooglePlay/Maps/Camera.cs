// Stands in for Google Play services (Xamarin.GooglePlayServices.Maps): CameraUpdate, CameraUpdateFactory and Projection,
// worked out on a Web Mercator plane of 256 << zoom pixels over the map view's size.
using System;
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps
{
	public partial class CameraUpdate : Java.Lang.Object
	{
		readonly Func<CameraPosition, int, int, CameraPosition> apply;

		internal CameraUpdate (Func<CameraPosition, int, int, CameraPosition> apply)
		{
			this.apply = apply;
		}

		internal CameraPosition Apply (CameraPosition current, int width, int height)
		{
			return apply (current, width, height);
		}
	}

	public static partial class CameraUpdateFactory
	{
		public static CameraUpdate NewCameraPosition (CameraPosition cameraPosition)
		{
			return new CameraUpdate ((c, w, h) => cameraPosition);
		}

		public static CameraUpdate NewLatLng (LatLng latLng)
		{
			return new CameraUpdate ((c, w, h) => new CameraPosition (latLng, c.Zoom, c.Tilt, c.Bearing));
		}

		public static CameraUpdate NewLatLngZoom (LatLng latLng, float zoom)
		{
			return new CameraUpdate ((c, w, h) => new CameraPosition (latLng, Mercator.Clamp (zoom), c.Tilt, c.Bearing));
		}

		public static CameraUpdate NewLatLngBounds (LatLngBounds bounds, int padding)
		{
			return new CameraUpdate ((c, w, h) => {
				double west = Mercator.X (bounds.Southwest.Longitude), east = Mercator.X (bounds.Northeast.Longitude);
				if (east < west)
					east += 1;
				double north = Mercator.Y (bounds.Northeast.Latitude), south = Mercator.Y (bounds.Southwest.Latitude);
				double fitW = Math.Max (1, w - 2 * padding) / (256.0 * Math.Max (east - west, 1e-12));
				double fitH = Math.Max (1, h - 2 * padding) / (256.0 * Math.Max (south - north, 1e-12));
				float zoom = Mercator.Clamp ((float) Math.Log (Math.Min (fitW, fitH), 2));
				var center = new LatLng (Mercator.Latitude ((north + south) / 2), Mercator.Longitude ((west + east) / 2));
				return new CameraPosition (center, zoom, c.Tilt, c.Bearing);
			});
		}
	}

	public partial class Projection : Java.Lang.Object
	{
		readonly CameraPosition camera;
		readonly int width, height;

		internal Projection (CameraPosition camera, int width, int height)
		{
			this.camera = camera;
			this.width = width;
			this.height = height;
		}

		double Scale {
			get { return 256.0 * Math.Pow (2, camera.Zoom); }
		}

		/// <summary>
		/// Tilt and bearing are not taken into account, so points are placed as if the camera
		/// looked straight down with north up. The map Google renders would rotate and tilt them.
		/// </summary>
		public Android.Graphics.Point ToScreenLocation (LatLng location)
		{
			double dx = Mercator.X (location.Longitude) - Mercator.X (camera.Target.Longitude);
			if (dx > 0.5)
				dx -= 1;
			else if (dx < -0.5)
				dx += 1;
			double dy = Mercator.Y (location.Latitude) - Mercator.Y (camera.Target.Latitude);
			return new Android.Graphics.Point ((int) Math.Round (width / 2.0 + dx * Scale), (int) Math.Round (height / 2.0 + dy * Scale));
		}

		public LatLng FromScreenLocation (Android.Graphics.Point point)
		{
			double x = Mercator.X (camera.Target.Longitude) + (point.X - width / 2.0) / Scale;
			double y = Mercator.Y (camera.Target.Latitude) + (point.Y - height / 2.0) / Scale;
			return new LatLng (Mercator.Latitude (Math.Max (0, Math.Min (1, y))), Mercator.Longitude (x));
		}

		public VisibleRegion VisibleRegion {
			get {
				var farLeft = FromScreenLocation (new Android.Graphics.Point (0, 0));
				var farRight = FromScreenLocation (new Android.Graphics.Point (width, 0));
				var nearLeft = FromScreenLocation (new Android.Graphics.Point (0, height));
				var nearRight = FromScreenLocation (new Android.Graphics.Point (width, height));
				return new VisibleRegion (nearLeft, nearRight, farLeft, farRight, new LatLngBounds (nearLeft, farRight));
			}
		}
	}

	static class Mercator
	{
		public static float Clamp (float zoom)
		{
			// Every camera is held to zoom 2..21 here. Google's maps take their zoom limits from
			// the map type and the location shown.
			return Math.Max (2f, Math.Min (21f, zoom));
		}

		// Longitude to the 0..1 plane.
		public static double X (double longitude)
		{
			return (longitude + 180) / 360;
		}

		public static double Y (double latitude)
		{
			double s = Math.Sin (Math.Max (-85.05112878, Math.Min (85.05112878, latitude)) * Math.PI / 180);
			return 0.5 - Math.Log ((1 + s) / (1 - s)) / (4 * Math.PI);
		}

		public static double Longitude (double x)
		{
			return x * 360 - 180;
		}

		public static double Latitude (double y)
		{
			return 90 - 360 * Math.Atan (Math.Exp ((y - 0.5) * 2 * Math.PI)) / Math.PI;
		}
	}
}
