using System;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using System.Collections.Generic;
using Android.Locations;
using Android.Content;
using Android.Content.PM;
using Android.Support.V4.Content;
using Android.Util;
using Core.GeoLocation;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Android.Graphics;
using Android.Net;

namespace Core
{
	public class Browser_GeoTagMap_Fragment : Browser_Base_Fragment, View.IOnTouchListener, GestureDetector.IOnGestureListener
	{
		public CoreApplication app;

		private float parentWidthPx;
		private GoogleMap _map; // Might be null if Google Play services APK is not available.
		private SupportMapFragment _mapFragment;
		public Node.GeoTag nodeGeoTag;
		private LatLng nodeLatLng;
		private string parentMarkerId;
		public List<INode> listGeoPointNodes;
		public List<GeoPointV2> listGeoPoints;
		public ImageView imgView;
		public Browser_VerticalSpacer_Fragment spacer;
		GestureDetector _gestureDetector;
		private Base_ActionBarActivity activity;
		public bool showUserLocation = false;
		public Button btnNavigate;
		private bool isFullScreen = false;
		public bool hideParentMarker = false;
		public bool excludeParentNode = false;
		public string regionChangePartUri = string.Empty;
		public string regionChangeMessage = string.Empty;
		public List<INode> listInitialGeoPointNodes;
		public List<GeoPointV2> listInitialGeoPoints;
		private bool _gettingMap;
		public string nodeID;
		public bool cameraHasChangedOnLoad = false;

		public Browser_GeoTagMap_Fragment ()
		{
		}

		public static Browser_GeoTagMap_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0, Browser_VerticalSpacer_Fragment _spacer = null)
		{
			var newFragment = new Browser_GeoTagMap_Fragment ();
			newFragment.node = _node;
			newFragment.tagName = _tagName;
			newFragment.parentWidthPx = _parentWidthPx;
			newFragment.spacer = _spacer;

			return newFragment;
		}

		public override void OnAttach (Android.App.Activity _activity)
		{
			base.OnAttach (_activity);

			activity = (Base_ActionBarActivity)_activity;

			try {
				var browserActivity = (ABS_Browser_Activity)_activity;
				browserActivity.refresher.Enabled = false;
				browserActivity.activitySwipeRefreshDisabled = true;
			} catch {
			}
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)activity.Application;

			if (activity != null) {
				if (activity.GetType () == typeof(MapActivity)) {
					isFullScreen = true;
				}
			}

			if (isFullScreen) {
				fragmentView = inflater.Inflate (Resource.Layout.Browser_GeoTagMap_FullScreen, container, false);
			} else {
				fragmentView = inflater.Inflate (Resource.Layout.Browser_GeoTagMap, container, false);
			}

			RestoreStateFromBundle (bundle, app);

			if (node != null) {
				nodeGeoTag = node as Node.GeoTag;

				nodeLatLng = new LatLng (nodeGeoTag.Lat, nodeGeoTag.Long);

				if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey ("GeoTag.RegionChangeUri")) {
					regionChangePartUri = nodeGeoTag.Tags ["GeoTag.RegionChangeUri"];
				}

				if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey ("GeoTag.RegionChangeMessage")) {
					regionChangeMessage = nodeGeoTag.Tags ["GeoTag.RegionChangeMessage"];
				}

				try {
					InitMapFragment ();
					ConfigureNavigateButton ();

					FragmentViewTag viewTag = new FragmentViewTag (node, tagName);
					fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (viewTag);

					if (!isFullScreen) {
						FrameLayout listLayout = fragmentView.FindViewById (Resource.Id.map_BrowserGeoTagMapFrame) as FrameLayout;
						FrameLayout touchLayout = new FrameLayout (Activity);
						touchLayout.SetBackgroundColor (Resources.GetColor (Resource.Color.clearColour));
						listLayout.AddView (touchLayout, new ViewGroup.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
						touchLayout.SetOnTouchListener (this);
					}

					if (spacer != null) {
						SetSpacerHeight ();
					}

					_gestureDetector = new GestureDetector (this);
				} catch {
				}
			}

			return fragmentView;
		}

		public void SetSpacerHeight()
		{
			int renderedHeight = 0;
			GlobalLayoutListener gll = null;
			gll = new GlobalLayoutListener (() => {
				renderedHeight = fragmentView.Height;
				spacer.View.SetMinimumHeight (renderedHeight);
				fragmentView.ViewTreeObserver.RemoveGlobalOnLayoutListener(gll);
			});
			fragmentView.ViewTreeObserver.AddOnGlobalLayoutListener(gll);
		}

		public override void OnResume ()
		{
			base.OnResume ();
			SetUpMapIfNeeded ();

			if (_map != null) {
				AddLocationAndClickHandlers ();
			}
		}

		public override void OnPause()
		{
			base.OnPause();

			try {
				if (_map != null) {
					if (showUserLocation) {
						_map.MyLocationEnabled = false;
					}
					_map.MarkerClick -= MapOnMarkerClick;
					_map.InfoWindowClick -= HandleInfoWindowClick;
					_map.MapClick -= MapClick;
				}		
				
			} catch {
			}
		}

		private void MapClick (object sender, GoogleMap.MapClickEventArgs eventArgs)
		{
			if (!isFullScreen) {
				var intent = new Intent (activity, typeof(MapActivity));
				intent.PutExtra ("nodeID", node.ID);
				if ((int)Android.OS.Build.VERSION.SdkInt >= 16) {
					var view = fragmentView;
					ActivityOptions options = ActivityOptions.MakeScaleUpAnimation (view,
																0,
																0,
																view.Width,
																view.Height);
					activity.StartActivity (intent, options.ToBundle ());
				} else {
					activity.StartActivity (intent);
				}
			}
		}

		private void MapLongClick (object sender, GoogleMap.MapLongClickEventArgs eventArgs)
		{
		}

		public bool OnTouch (View v, MotionEvent e)
		{
			_gestureDetector.OnTouchEvent(e);

			if (!isFullScreen) {
				var fragment = base.ParentFragment as CoreListFragment;
				ScrollView scrollView = fragment?.scrollView;
				if (scrollView != null) {
					switch (e.Action) {
					case MotionEventActions.Down:
						scrollView.RequestDisallowInterceptTouchEvent (true);
						return false;
					case MotionEventActions.Up:
						scrollView.RequestDisallowInterceptTouchEvent (false);
						return false;
					case MotionEventActions.Move:
						scrollView.RequestDisallowInterceptTouchEvent (true);
						return false;
					}
					return true;
				}
			}
            
			v.OnTouchEvent(e);
			return true;
		}

		public bool OnDown (MotionEvent e)
		{
			return false;
		}

		public bool OnFling (MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
		{
			return false;
		}

		public void OnLongPress (MotionEvent e)
		{
		}

		public bool OnScroll (MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
		{
			return false;
		}

		public void OnShowPress (MotionEvent e)
		{
		}

		public bool OnSingleTapUp (MotionEvent e)
		{
			return false;
		}

		public void InitMapFragment()
		{
			//Find the fragment if it is already attached to the Activity and assign it to our global _mapFragment
			_mapFragment = this.ChildFragmentManager.FindFragmentById (Resource.Id.mapfragment) as SupportMapFragment;
		}

		public void SetMapViewHeight (int h)
		{
			FrameLayout mapFrame = fragmentView.FindViewById (Resource.Id.map_BrowserGeoTagMapFrame) as FrameLayout;

			mapFrame.LayoutParameters.Height = h;
			mapFrame.Invalidate ();

			_mapFragment = ChildFragmentManager.FindFragmentByTag ("map") as SupportMapFragment;
			var mapParams = _mapFragment.View.LayoutParameters;
			mapParams.Height = h;
			_mapFragment.View.LayoutParameters = mapParams;
			_mapFragment.View.Invalidate ();
			_mapFragment.View.RequestLayout ();
		}

		//Method bound to the fragment controller
		private void ConfigureMap()
		{
			listGeoPointNodes = new List<INode> ();
			listGeoPoints = new List<GeoPointV2> ();

			//Check if the GeoTag is a point and can't have sub-points, or if the parent geotag is a location reference
			if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey ("Style.GeoTag.HideParentPoint")) {
				hideParentMarker = true;
			}

			if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey ("Style.Icon.Hide")) {
				excludeParentNode = true;
			}

			if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey ("Style.GeoTag.ShowUserLocation")) {
				showUserLocation = true;
			}

			//Create our map markers
			PopulateNodeAndGeoPointLists(nodeGeoTag);
			AddMarkersToMap ();
			ShowPath ();

			//Configure our intial display of the map
			//Check if only one point is available, if it is, change the initial map position

			if (listGeoPointNodes.Count () == 1) {
				//There is only one point - show it in the centre of the map)
				PanMapOutForSinglePoint ();
			} else {	
				PanMapOutForMultiplePoints ();
			}

			_map.CameraChange += (sender, e) => {
				if (cameraHasChangedOnLoad) {
					//Check if there is a partURI which can be accessed to retreive nodes
					//for the new region - only call this method if we've actually moved
					//and the new zoom is large enough to show the extra points nearby
					if (!string.IsNullOrEmpty (regionChangePartUri)) {
						if (e.Position.Zoom > 13) {
							if (Utilities.DeviceIsConnected (activity) == Utilities.DeviceConnectionStatus.Connected) {
								HandleRegionChange (sender, e, regionChangePartUri);
							}
						} else if (e.Position.Zoom <= 13) {
							if (listInitialGeoPoints != null && listInitialGeoPointNodes != null
							    && listInitialGeoPoints.Count > 0 && listInitialGeoPointNodes.Count > 0) {
								listGeoPoints.Clear ();
								listGeoPoints.AddRange (listInitialGeoPoints);
								listGeoPointNodes.Clear ();
								listGeoPointNodes.AddRange (listInitialGeoPointNodes);
								_map.Clear ();

								for (int i = 0; i < listGeoPoints.Count; i++) {
									var geoPoint = listGeoPoints [i];

									activity.RunOnUiThread (delegate {
										CreateMarker (geoPoint);
									});
								}
							}
						}
					}
				}
				cameraHasChangedOnLoad = true;
			};

			//Add all our map function handlers
			AddLocationAndClickHandlers ();
		}

		private void AddLocationAndClickHandlers ()
		{
			try {
				if (_map != null) {
					_map.MarkerClick += MapOnMarkerClick;
					_map.InfoWindowClick += HandleInfoWindowClick;
					_map.MapClick += MapClick;

					if (showUserLocation == true) {
						// Check Permissions Now
						var coarsePermission = ContextCompat.CheckSelfPermission (base.Activity, Android.Manifest.Permission.AccessCoarseLocation);
						var finePermission = ContextCompat.CheckSelfPermission (base.Activity, Android.Manifest.Permission.AccessFineLocation);

						if (coarsePermission == Permission.Granted && finePermission == Permission.Granted) {
							_map.MyLocationEnabled = true;
						}
					}
				}
			} catch {
			}
		}

		void SetUpMapIfNeeded ()
		{
			if (_map != null || _gettingMap) {
				return;
			}

			var onMapReady = new MyOnMapReady ();
			onMapReady.MapReady += (object sender, EventArgs args) => {
				var s = (MyOnMapReady)sender;
				this._map = s.Map;
				ConfigureMap();

				_gettingMap = false;
			};

			_gettingMap = true;

			_mapFragment.GetMapAsync (onMapReady);
		}

		public void HandleRegionChange (object sender, GoogleMap.CameraChangeEventArgs e, string regionChangePartUri)
		{
			var latLngCenter = new LatLng (e.Position.Target.Latitude, e.Position.Target.Longitude);
			var visibleRegion = _map.Projection.VisibleRegion;
			var bounds = visibleRegion.LatLngBounds;
			var radius = (float)(DistanceFrom (visibleRegion.FarLeft.Latitude, visibleRegion.FarLeft.Longitude, visibleRegion.FarRight.Latitude, visibleRegion.FarRight.Longitude, 'K') * 1000d) / 2f;

			Communications.GetRegionChangedGeoTags (activity, regionChangePartUri, latLngCenter.Latitude, latLngCenter.Longitude, radius, delegate(IEnumerable<INode> nodes) {
				//Show a quick toast if we have a message.. easy way to find out when the API is
				//being called / has completed
				if (!string.IsNullOrEmpty (regionChangeMessage)) {

					activity.RunOnUiThread (() => {
						Toast.MakeText (activity, regionChangeMessage, ToastLength.Short).Show ();
					});
				}
				AddRegionChangedNodes (nodes);
			}, OnRegionChangedFailed); 
		}

		public double DistanceFrom (double lat1, double lon1, double lat2, double lon2, char unit = 'K')
		{
			double lat1Rad = Math.PI * lat1 / 180;
			double lat2Rad = Math.PI * lat2 / 180;
			double theta = lon1 - lon2;
			double thetaRad = Math.PI * theta / 180;
			double dist = Math.Sin(lat1Rad) * Math.Sin(lat2Rad) + Math.Cos(lat1Rad) * Math.Cos(lat2Rad) * Math.Cos(thetaRad);
			dist = Math.Acos(dist);
			dist = dist * 180 / Math.PI;
			dist = dist * 60 * 1.1515;
			switch (unit) {
			case 'K':
				{
					return (dist * 1.609344);
				}
			case 'N':
				{
					return (dist * 0.8684);
				}
			case 'M':
				{
					return (dist);
				}
			}

			return dist;
		}

		//This method is responsible for taking the new node or list of nodes and displaying
		//on the map with the existing list of nodes
		//The task method which will take nodes and convert them to GeoPoints
		//and then present them on the map - also storing them in the fragment for reference
		public async Task AddRegionChangedNodes (IEnumerable<INode> _nodes)
		{
			await Task.Run (() => activity.RunOnUiThread (() => {
				if (_nodes.Count () > 1) {
					//Remove the first object as this will be the existing parent node
					var nodes = _nodes.ToList ();
					nodes.RemoveAt (0);

					//Clear our list of geopoints in the fragment so we don't
					//create multiple map objects on each update
					List<GeoPointV2> oldPoints = new List<GeoPointV2>();
					oldPoints.AddRange(listGeoPoints);
					listGeoPoints.Clear ();

					listGeoPointNodes.Clear ();
					//Add the nodes the new nodes to our point list
					listGeoPointNodes.AddRange (nodes); 

					//The parent keeps the first place so the children keep their own colour, then its point is dropped
					var newGeoPoints = GenerateGeoPoints (false, _nodes.Where (n => n.Type == "Node.GeoTag").ToList ()).Skip (1).ToList ();
					listGeoPoints.AddRange (newGeoPoints);
	
					for (int i = 0; i < newGeoPoints.Count; i++) {
						var geoPoint = newGeoPoints [i];
						activity.RunOnUiThread (delegate {
							CreateMarker (geoPoint);
						});
					}

					oldPoints.ForEach (geoPoint => {
						try {
							activity.RunOnUiThread (delegate {
								geoPoint.marker.Remove ();
							});
						} catch (Exception ex) {
							Console.WriteLine (ex.ToString ());
						}
					});
				}
			}));
		}

		public void OnRegionChangedFailed ()
		{
			Console.WriteLine ("failed");
		}

		public void PopulateNodeAndGeoPointLists (INode nodeGeoTag)
		{
			listGeoPointNodes.Clear ();
			listGeoPoints.Clear ();

			if (!excludeParentNode) {
				listGeoPointNodes.Add(nodeGeoTag); 
			}
			listGeoPointNodes.AddRange(app.NodeStore.Children (nodeGeoTag.ID, "Node.GeoTag").OrderBy(node => node.SortOrder).ToList());
			listGeoPoints.AddRange(GenerateGeoPoints (hideParentMarker, listGeoPointNodes));

			//If we are doing a region change, we need to keep a resource of the base points
			//for when we zoom back out
			if (!string.IsNullOrEmpty (regionChangePartUri)) {
				listInitialGeoPointNodes = new List<INode> ();
				listInitialGeoPoints = new List<GeoPointV2>();

				listInitialGeoPointNodes.AddRange (listGeoPointNodes); 
				listInitialGeoPoints.AddRange (listGeoPoints);
			}
		}

		public List<GeoPointV2> GenerateGeoPoints (bool hideParentMarker, List<INode> _listGeoPointNodes)
		{
			List<GeoPointV2> listGeoPoints = new List<GeoPointV2> ();
			int i = 0;
			_listGeoPointNodes.ForEach (node => {
				Node.GeoTag nodeItem = (Node.GeoTag)node;
				var latDouble = nodeItem.Lat;
				var longDouble = nodeItem.Long; 
				BitmapDescriptor iconDescriptor; 

				string markerIconFilePath = GetMarkerIconFilePath (nodeItem, activity.activityDensity);

				Bitmap bMap;
				Display display = ((Android.App.Activity)Activity).WindowManager.DefaultDisplay; 
				DisplayMetrics outMetrics = new DisplayMetrics ();
				display.GetMetrics (outMetrics);    
				int mDpi = (int)outMetrics.DensityDpi;

				bool removeReticle = false;

				if (!string.IsNullOrEmpty (markerIconFilePath)) {
					removeReticle = true;
				
					Utilities.ConsoleLog (nodeItem.SortOrder);

					//Instead of using a marker, let's use an image
					bMap = BitmapFactory.DecodeFile (markerIconFilePath);

					bMap.Density = 160;
					var bMapNew = AdjustImageByDensityDpi (bMap, mDpi);

					iconDescriptor = BitmapDescriptorFactory.FromBitmap (bMapNew);
				} else {
					if (i == 0) {
						if (hideParentMarker) {
							//Use a blank icon
							iconDescriptor = BitmapDescriptorFactory.FromResource (Resource.Drawable.icon_blank);
						} else {
							iconDescriptor = BitmapDescriptorFactory.DefaultMarker (BitmapDescriptorFactory.HueRed);
						}
					} else {
						iconDescriptor = BitmapDescriptorFactory.DefaultMarker (BitmapDescriptorFactory.HueGreen);
					}
				} 

				listGeoPoints.Add (new GeoPointV2 (nodeItem.ID, nodeItem.Name, nodeItem.Subtitle, nodeItem.SortOrder, new LatLng (latDouble, longDouble), null, iconDescriptor));

				i++;
			});
			
			return listGeoPoints;
		}

		public void AddMarkersToMap ()
		{
			//See if we want to show the child GeoTag Markers
			bool showChildMarkers = false;
			if (nodeGeoTag.Tags != null && !nodeGeoTag.Tags.ContainsKey ("Style.GeoTag.HidePathMarkers")) {
				showChildMarkers = true;
			}

			for (int i = 0; i < listGeoPoints.Count; i++) {
				var geoPoint = listGeoPoints [i];

				if (!showChildMarkers) {
					//Only show the first geoTag
					if (geoPoint.sortOrder == 0) {
						CreateMarker (geoPoint);
					}
				} else {
					CreateMarker (geoPoint);
				}
			}
		}

		public Marker CreateMarker (GeoPointV2 geoPoint) {
			//Add marker to the map
			Marker marker = _map.AddMarker (new MarkerOptions ()
				.SetTitle (geoPoint.title)
				.SetSnippet (geoPoint.snippet)
				.SetPosition (geoPoint.position)
				.InvokeIcon (geoPoint.icon));

			//Set any anchor offsets
			try {
				if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey ("Style.Icon.VerticalOffset")) {
					var offset = float.Parse (nodeGeoTag.Tags ["Style.Icon.VerticalOffset"], System.Globalization.CultureInfo.InvariantCulture);

					//Setting both points to vertically centre, it will then slide only down on zoom
					//0 will its default but no decrease necessary
					//1 is then zero margin (showing left fragment of the image
					if (offset == 0) {
						marker.SetAnchor (0.5f, 0.5f);
					} else {	
						var marginOffset = (0.5f * offset) + 0.5f;
						marker.SetAnchor (0.5f, marginOffset);
					}
				}
			}
			catch {
			}

			geoPoint.marker = marker;

			return marker;
		}

		public void ShowPath ()
		{
			//If user wants to show polyline path
			if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey ("Style.GeoTag.ShowPath")) {
				var polyOptions = new PolylineOptions ();
				polyOptions.Visible (true);

				//Set color
				Color color = Color.Gray;
				if (nodeGeoTag.Tags.ContainsKey ("Style.GeoTag.PathColor")) {
					color = Utilities.GetColorFromHexString (nodeGeoTag.Tags ["Style.GeoTag.PathColor"]);
				}
				polyOptions.InvokeColor ((int)color);
				polyOptions.InvokeWidth (10);

				foreach (GeoPointV2 geoPoint in listGeoPoints) {
					//First marker added shouldn't be included in the polyline as this is the parent
					if (geoPoint.sortOrder != 0) {
						polyOptions.Add (geoPoint.position);
					}
				}

				Polyline polyline = _map.AddPolyline (polyOptions);
			}
		}

		public void PanMapOutForSinglePoint ()
		{
			var mapView = ChildFragmentManager.FindFragmentById (Resource.Id.mapfragment).View;
			if (mapView.ViewTreeObserver.IsAlive) {
				GlobalLayoutListener gll = null;
				gll = new GlobalLayoutListener(() => {

					//Get the bounds which could encapsulate all our geopoints
					LatLngBounds.Builder bounds = new LatLngBounds.Builder();
					listGeoPoints.ForEach(geoPoint => {
						bounds.Include(geoPoint.position);
					});

					//Remove global layout only if we have an alive view
					#pragma warning disable
					mapView.ViewTreeObserver.RemoveGlobalOnLayoutListener (gll);

					//The MapView is rendered so the map is onscreen
					//Set a small zoom, we don't need to see the whole country, realistically
					CameraPosition cameraPosition = new CameraPosition.Builder()
						.Target(nodeLatLng)
						.Zoom(15)
						.Build();
					
					CameraUpdate cameraZoom = CameraUpdateFactory.NewCameraPosition(cameraPosition);
					_map.MoveCamera(cameraZoom);
				});
				mapView.ViewTreeObserver.AddOnGlobalLayoutListener(gll);
			}
		}

		public void PanMapOutForMultiplePoints ()
		{
			if (listGeoPoints.Count () > 1) {
				var mapView = ChildFragmentManager.FindFragmentById (Resource.Id.mapfragment).View;
				if (mapView.ViewTreeObserver.IsAlive) {
					GlobalLayoutListener gll = null;
					gll = new GlobalLayoutListener(() => {

						//Get the bounds which could encapsulate all our geopoints
						LatLngBounds.Builder bounds = new LatLngBounds.Builder();
						listGeoPoints.ForEach(geoPoint => {
							bounds.Include(geoPoint.position);
						});

						//Remove global layout only if we have an alive view
						#pragma warning disable
						mapView.ViewTreeObserver.RemoveGlobalOnLayoutListener (gll);
						CameraUpdate cu = CameraUpdateFactory.NewLatLngBounds (bounds.Build (), 50);
						_map.MoveCamera (cu);
					});
					mapView.ViewTreeObserver.AddOnGlobalLayoutListener(gll);
				}
			}
		}

		private void MapOnMarkerClick(object sender, GoogleMap.MarkerClickEventArgs markerClickEventArgs)
		{
			markerClickEventArgs.Handled = true;
			var marker = markerClickEventArgs.Marker;

			if (hideParentMarker && nodeGeoTag.ID == marker.Id) {
				//Don't show anything, it will mess up the UX (map flickering)
				return;
			}

			if (!marker.IsInfoWindowShown) {
				marker.ShowInfoWindow ();
			} else {
				marker.HideInfoWindow ();
			}
		}

		private void HandleInfoWindowClick(object sender, GoogleMap.InfoWindowClickEventArgs infoWindowClickEventArgs) {
			var circleOptions = new CircleOptions();
			circleOptions.InvokeCenter(nodeLatLng);
			circleOptions.InvokeRadius(100);

			var markerClicked = infoWindowClickEventArgs.Marker;

			string nodeClickedID = string.Empty;
			if (listGeoPoints.Count > 0) {
				nodeClickedID = listGeoPoints.Where (g => g.marker != null)
				.Where (g => markerClicked.Id.Equals (g.marker.Id))
				.FirstOrDefault ().nodeID; 
			}

			if (nodeClickedID != nodeGeoTag.ID) {
				NavigateToNode (nodeClickedID);
			}
		}

		public void NavigateToNode (string _nodeID)
		{
			try {
				if (listGeoPointNodes != null) {
					var childrenCount = 0;
					var node = listGeoPointNodes.ToList ().Where (n => n.ID == _nodeID).FirstOrDefault ();
					if (node != null) {
						childrenCount = app.NodeStore.Children (node.ID).ToList ().Count;
					}
					if (childrenCount > 0) {
						//go into the first item below the parent node
						var firstChild = app.NodeStore.Children (node.ID).FirstOrDefault ();

						if (firstChild is Node.Link) {
							//for the selected child node of the tapped point, get it's first child
							//this will be a link, open it up			
							NavigationProcessor.StartNavigationIntent (firstChild, activity);		
						} else {
							NavigationProcessor.StartNavigationIntent (node, activity);		
						}
					} else {
						//Because in my head I'm thinking in a hierarchical way, I want it to be easy
						//to see the children of one node below it, however this doesn't always work if
						//the child has children below it, in this case we need to check a couple of depths
						//deep for anything, it not, just goto next node
						INode nodeToUse = listGeoPointNodes.Where (childNode => childNode.ParentID == node.ID && childNode is Node.Link).FirstOrDefault();
						if (nodeToUse != null) {
							NavigationProcessor.StartNavigationIntent (nodeToUse, activity);
						}
					}
				}
			}
			catch {
			}
		}

		public void ConfigureNavigateButton()
		{
			btnNavigate = fragmentView.FindViewById (Resource.Id.btnNavigate) as Button;
			btnNavigate.Click += delegate {
				try
				{
					//Navigate from the last known location of the user to the passed in lat long
					Location location = GeoLocationListener.GetLastKnownLocation ();
					if (location != null) {
						string uri = string.Format (System.Globalization.CultureInfo.InvariantCulture, "http://maps.google.com/maps?saddr={0},{1}&daddr={2},{3}", location.Latitude, location.Longitude, nodeGeoTag.Lat, nodeGeoTag.Long);
						Intent intent = new Intent (Intent.ActionView, Android.Net.Uri.Parse (uri));
						activity.StartActivity (intent);
					} else {
						var alert = new AlertDialog.Builder (activity);
						alert.SetTitle (app.Localisation.GetStringWithKey ("Information"));
						alert.SetMessage (app.Localisation.GetStringWithKey ("LocationCannotBeEstablished"));					
						alert.SetPositiveButton (app.Localisation.GetStringWithKey ("OpenSettings"), delegate(object s, DialogClickEventArgs ea) {
							Intent settingsIntent = new Intent (Android.Provider.Settings.ActionLocationSourceSettings);
							activity.StartActivity (settingsIntent);	
							((Dialog)s).Dismiss ();
						}); 
						alert.SetNegativeButton (app.Localisation.GetStringWithKey ("Cancel"), delegate(object s, DialogClickEventArgs ea) {
							((Dialog)s).Dismiss ();
						});
						alert.Show ();
					}
				}
				catch {
				}
			};
		}

		public override void UpdateContent(INode _node)
		{
			try {
				node = _node;
				nodeGeoTag = node as Node.GeoTag;

				FragmentViewTag viewTag = new FragmentViewTag (node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (viewTag);

				activity.RunOnUiThread((() => {
					//Recreate our map markers
					_map.Clear();
					PopulateNodeAndGeoPointLists(nodeGeoTag);
					AddMarkersToMap ();
					ShowPath ();
					PanMapOutForMultiplePoints ();
				}));
			} catch {
			}
		}

		public override void OnActivityCreated (Bundle bundle)
		{
			base.OnActivityCreated (bundle);
		}

		public override void OnDestroyView ()
		{
			base.OnDestroyView();
		}

		public override void OnCreateContextMenu (IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
		{
			base.OnCreateContextMenu(menu, view, menuInfo);
		}

		public override void OnDestroy()
		{
			GC.Collect();
			base.OnDestroy();
		}

		protected Bitmap AdjustImageByDensityDpi(Bitmap image, int mDpi)
		{
			int bitmapDensity = image.Density;
			int scaledWidth = ((image.Width * mDpi + (bitmapDensity / 2)) / bitmapDensity) / app.MapPinScaleFactor;
			int scaledHeight = ((image.Height * mDpi + (bitmapDensity / 2)) / bitmapDensity) / app.MapPinScaleFactor;

			var scaled = Bitmap.CreateScaledBitmap(image, scaledWidth, scaledHeight, true);
			scaled.Density = mDpi;
			return scaled;
		}

		private static string GetMarkerIconFilePath (INode geoTag, float _displayDensity)
		{
			if (geoTag.Tags.ContainsKey ("Style.Icon")) {
				var baseUri = geoTag.Tags ["Style.Icon"];
				var subdirectory = System.Environment.GetFolderPath (System.Environment.SpecialFolder.Personal);

				var file = BrowserViewHelper.GenerateCachedFilePath (subdirectory, baseUri, ".png");

				var fileInfo = new System.IO.FileInfo (file);
				if (fileInfo.Exists) {
					string iconUri = file;
					return iconUri;
				} else {
					return null;
				}
			} else {
				return null;
			}
		}

		#region JavaTypes
		//To obtain the reference to the instance, we are using a callback method
		//We need to do this because we need to pass the map object so the map 
		//can asynchronously load, this type allows this
		private class MyOnMapReady :  Java.Lang.Object, IOnMapReadyCallback
		{
			public GoogleMap Map { get; private set; }

			public event EventHandler MapReady;

			//Upon the callback occurance this event is fired
			public void OnMapReady (GoogleMap googleMap)
			{
				Map = googleMap;

				var eh = MapReady;
				if (eh != null) {
					eh (this, EventArgs.Empty);
				}
			}
		}
		#endregion
	}

}
