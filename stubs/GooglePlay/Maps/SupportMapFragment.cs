// Stands in for Google Play services (Xamarin.GooglePlayServices.Maps): Android.Gms.Maps.SupportMapFragment, a support
// fragment whose view is a plain frame and whose map is handed out on the UI thread while that view lives.
using System.Collections.Generic;
using Android.OS;
using Android.Views;

namespace Android.Gms.Maps
{
	public partial class SupportMapFragment : Android.Support.V4.App.Fragment
	{
		GoogleMapOptions options;
		GoogleMap map;

		public static SupportMapFragment NewInstance ()
		{
			return new SupportMapFragment ();
		}

		public static SupportMapFragment NewInstance (GoogleMapOptions options)
		{
			return new SupportMapFragment { options = options };
		}

		public GoogleMap Map {
			get {
				if (map == null) {
					map = new GoogleMap (this, options);
					lock (StandIn.Host.Maps)
						StandIn.Host.Maps.Add (map);
				}
				return map;
			}
		}

		public void GetMapAsync (IOnMapReadyCallback callback)
		{
			Looper.MainLooper.Post (() => {
				if (View != null)
					callback.OnMapReady (Map);
			});
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return new Android.Widget.FrameLayout (inflater.Context);
		}

		public override void OnDestroy ()
		{
			base.OnDestroy ();
			if (map != null)
				lock (StandIn.Host.Maps)
					StandIn.Host.Maps.Remove (map);
		}
	}
}
