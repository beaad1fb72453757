// Stands in for Google Play services (Xamarin.GooglePlayServices.Maps): the value types of Android.Gms.Maps.Model.
using System;
using System.Collections.Generic;

namespace Android.Gms.Maps.Model
{
	public partial class LatLng : Java.Lang.Object
	{
		public LatLng (double latitude, double longitude)
		{
			Latitude = Math.Max (-90, Math.Min (90, latitude));
			Longitude = longitude >= -180 && longitude < 180 ? longitude : ((longitude - 180) % 360 + 360) % 360 - 180;
		}

		public double Latitude { get; }

		public double Longitude { get; }

		public override string ToString ()
		{
			return string.Format (System.Globalization.CultureInfo.InvariantCulture, "lat/lng: ({0},{1})", Latitude, Longitude);
		}
	}

	public partial class LatLngBounds : Java.Lang.Object
	{
		/// <summary>
		/// This stub accepts any pair of corners, unlike Google Maps, which throws when the
		/// southwest latitude is north of the northeast one.
		/// </summary>
		public LatLngBounds (LatLng southwest, LatLng northeast)
		{
			Southwest = southwest;
			Northeast = northeast;
		}

		public LatLng Southwest { get; }

		public LatLng Northeast { get; }

		public partial class Builder : Java.Lang.Object
		{
			double south = double.MaxValue, north = double.MinValue, west = double.MaxValue, east = double.MinValue;

			/// <summary>
			/// Longitudes are taken as a plain minimum and maximum here, unlike Google Maps, whose
			/// builder may wrap the box across the 180° meridian when that makes it narrower.
			/// </summary>
			public Builder Include (LatLng point)
			{
				south = Math.Min (south, point.Latitude);
				north = Math.Max (north, point.Latitude);
				west = Math.Min (west, point.Longitude);
				east = Math.Max (east, point.Longitude);
				return this;
			}

			public LatLngBounds Build ()
			{
				if (south > north)
					throw new InvalidOperationException ("no included points");
				return new LatLngBounds (new LatLng (south, west), new LatLng (north, east));
			}
		}
	}

	public partial class CameraPosition : Java.Lang.Object
	{
		public CameraPosition (LatLng target, float zoom, float tilt, float bearing)
		{
			Target = target;
			Zoom = zoom;
			Tilt = tilt;
			Bearing = bearing;
		}

		public LatLng Target { get; }

		public float Zoom { get; }

		public float Tilt { get; }

		public float Bearing { get; }

		public partial class Builder : Java.Lang.Object
		{
			LatLng target = new LatLng (0, 0);
			float zoom;

			public Builder Target (LatLng location)
			{
				target = location;
				return this;
			}

			public Builder Zoom (float value)
			{
				zoom = value;
				return this;
			}

			/// <summary>
			/// Tilt and bearing always come out 0 from this builder, while the Google Maps builder
			/// can also set both.
			/// </summary>
			public CameraPosition Build ()
			{
				return new CameraPosition (target, zoom, 0, 0);
			}
		}
	}

	public partial class VisibleRegion : Java.Lang.Object
	{
		public VisibleRegion (LatLng nearLeft, LatLng nearRight, LatLng farLeft, LatLng farRight, LatLngBounds latLngBounds)
		{
			NearLeft = nearLeft;
			NearRight = nearRight;
			FarLeft = farLeft;
			FarRight = farRight;
			LatLngBounds = latLngBounds;
		}

		public LatLng NearLeft { get; }

		public LatLng NearRight { get; }

		public LatLng FarLeft { get; }

		public LatLng FarRight { get; }

		public LatLngBounds LatLngBounds { get; }
	}

	public partial class BitmapDescriptor : Java.Lang.Object
	{
		internal BitmapDescriptor (string source)
		{
			Source = source;
		}

		// What the icon was made from ("default:<hue>", "resource:<id>", "bitmap:<w>x<h>"), for the host to read.
		public string Source { get; }
	}

	public static partial class BitmapDescriptorFactory
	{
		public const float HueRed = 0f;
		public const float HueGreen = 120f;
		public const float HueBlue = 240f;

		/// <summary>
		/// Any hue is accepted here, unlike Google Maps, which throws for a hue outside 0 to 360.
		/// </summary>
		public static BitmapDescriptor DefaultMarker (float hue)
		{
			return new BitmapDescriptor ("default:" + hue.ToString (System.Globalization.CultureInfo.InvariantCulture));
		}

		public static BitmapDescriptor FromResource (int resourceId)
		{
			return new BitmapDescriptor ("resource:" + resourceId);
		}

		public static BitmapDescriptor FromBitmap (Android.Graphics.Bitmap image)
		{
			return new BitmapDescriptor ("bitmap:" + image.Width + "x" + image.Height);
		}
	}

	public partial class MarkerOptions : Java.Lang.Object
	{
		internal string title, snippet;
		internal LatLng position;
		internal BitmapDescriptor icon;
		internal bool visible = true;

		public MarkerOptions SetTitle (string value)
		{
			title = value;
			return this;
		}

		public MarkerOptions SetSnippet (string value)
		{
			snippet = value;
			return this;
		}

		public MarkerOptions SetPosition (LatLng value)
		{
			position = value;
			return this;
		}

		public MarkerOptions SetIcon (BitmapDescriptor value)
		{
			icon = value;
			return this;
		}

		public MarkerOptions InvokeIcon (BitmapDescriptor value)
		{
			return SetIcon (value);
		}

		public MarkerOptions Visible (bool value)
		{
			visible = value;
			return this;
		}
	}

	public partial class Marker : Java.Lang.Object
	{
		readonly GoogleMap map;

		internal Marker (GoogleMap map, string id, MarkerOptions options)
		{
			this.map = map;
			Id = id;
			Title = options.title;
			Snippet = options.snippet;
			Position = options.position;
			Icon = options.icon;
			Visible = options.visible;
		}

		public string Id { get; }

		public string Title { get; set; }

		public string Snippet { get; set; }

		public LatLng Position { get; set; }

		public bool Visible { get; set; }

		public bool IsInfoWindowShown { get; private set; }

		// The icon last set, and the anchor, for the host to read.
		public BitmapDescriptor Icon { get; private set; }

		public float AnchorU { get; private set; } = 0.5f;

		public float AnchorV { get; private set; } = 1f;

		public void SetIcon (BitmapDescriptor icon)
		{
			Icon = icon;
		}

		public void SetAnchor (float u, float v)
		{
			AnchorU = u;
			AnchorV = v;
		}

		public void ShowInfoWindow ()
		{
			if (!Visible)
				return;
			foreach (var other in map.Markers)
				other.IsInfoWindowShown = false;
			IsInfoWindowShown = true;
		}

		public void HideInfoWindow ()
		{
			IsInfoWindowShown = false;
		}

		public void Remove ()
		{
			IsInfoWindowShown = false;
			map.RemoveMarker (this);
		}

		public override string ToString ()
		{
			return Id;
		}
	}

	public partial class PolylineOptions : Java.Lang.Object
	{
		internal readonly List<LatLng> points = new List<LatLng> ();
		internal bool visible = true;
		internal int color = unchecked ((int) 0xff000000);
		internal float width = 10;

		public PolylineOptions Add (params LatLng[] points)
		{
			this.points.AddRange (points);
			return this;
		}

		public PolylineOptions Visible (bool value)
		{
			visible = value;
			return this;
		}

		public PolylineOptions InvokeColor (int value)
		{
			color = value;
			return this;
		}

		public PolylineOptions InvokeWidth (float value)
		{
			width = value;
			return this;
		}
	}

	public partial class Polyline : Java.Lang.Object
	{
		internal Polyline (string id, PolylineOptions options)
		{
			Id = id;
			Points = new List<LatLng> (options.points);
			Visible = options.visible;
			Color = options.color;
			Width = options.width;
		}

		public string Id { get; }

		public IList<LatLng> Points { get; set; }

		public bool Visible { get; set; }

		public int Color { get; set; }

		public float Width { get; set; }
	}

	public partial class CircleOptions : Java.Lang.Object
	{
		LatLng center;
		double radius;

		public CircleOptions InvokeCenter (LatLng value)
		{
			center = value;
			return this;
		}

		public CircleOptions InvokeRadius (double value)
		{
			radius = value;
			return this;
		}
	}
}
