// Stands in for the device's map renderer: the live Google maps, for the launcher and tests to read and drive
// (GoogleMap.ClickMarker, ClickInfoWindow, ClickMap, MoveCameraTo).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content.Res;
using Android.Gms.Maps;

namespace StandIn
{
	public static partial class Host
	{
		// Maps whose fragment has not been destroyed, oldest first; lock the list to read it off the UI thread.
		public static readonly List<GoogleMap> Maps = new List<GoogleMap> ();

		// The maps the activity shows now (their fragment's view is on screen), oldest first. On the UI thread.
		public static List<GoogleMap> ShownMaps (Activity activity)
		{
			List<GoogleMap> maps;
			lock (Maps)
				maps = Maps.ToList ();
			var shown = VisibleViews (activity.Window.DecorView).ToList ();
			return maps.Where (m => m.Fragment?.Activity == activity && m.Fragment.View != null && shown.Contains (m.Fragment.View) && OnScreen (m.Fragment.View)).ToList ();
		}

		// The map as the screen shows it: camera, then each visible marker (id, title, snippet, position, icon, open info window).
		public static string DescribeMap (GoogleMap map)
		{
			var sb = new StringBuilder ();
			var camera = map.CameraPosition;
			sb.Append ("camera ").Append (LatLng (camera.Target)).Append (" zoom ").Append (camera.Zoom.ToString (CultureInfo.InvariantCulture)).Append ('\n');
			foreach (var m in map.Markers.Where (m => m.Visible)) {
				sb.Append ("   marker ").Append (m.Id).Append (" \"").Append (m.Title).Append ('"');
				if (!string.IsNullOrEmpty (m.Snippet))
					sb.Append (" | ").Append (m.Snippet);
				sb.Append (" at ").Append (LatLng (m.Position)).Append (" icon ").Append (Icon (m.Icon));
				if (m.IsInfoWindowShown)
					sb.Append (" [info window]");
				sb.Append ('\n');
			}
			return sb.ToString ();
		}

		static string LatLng (Android.Gms.Maps.Model.LatLng p)
		{
			return p == null ? "?" : p.Latitude.ToString ("0.#####", CultureInfo.InvariantCulture) + "," + p.Longitude.ToString ("0.#####", CultureInfo.InvariantCulture);
		}

		// "default:<hue>", "@drawable/<name>" (blank when it is the blank icon), or "bitmap:<w>x<h>".
		static string Icon (Android.Gms.Maps.Model.BitmapDescriptor icon)
		{
			if (icon == null)
				return "default";
			string kind, name;
			if (icon.Source.StartsWith ("resource:") && ResourceTable.TryGetName (int.Parse (icon.Source.Substring (9)), out kind, out name))
				return "@" + kind + "/" + name + (name.Contains ("blank") ? " (blank)" : "");
			return icon.Source;
		}
	}
}
