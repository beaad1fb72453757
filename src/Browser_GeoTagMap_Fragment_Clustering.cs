/*
 * Shows a Google map for a GeoTag node inside an Android support fragment, either embedded in a
 * scrolling list or full screen inside MapActivity_Clustering. OnCreateView reads the node's tags
 * into display flags, and OnResume asks for the map asynchronously. When the map arrives,
 * ConfigureMap builds listGeoPointNodes and listGeoPoints, draws single or cluster markers and an
 * optional path, and places the camera. Later camera moves can fetch nearby GeoTags through
 * Communications.GetRegionChangedGeoTags and redraw the map, and a request tracker makes sure only
 * the newest reply is drawn. Marker taps select points, expand clusters, toggle info windows or
 * navigate, while OnPause and OnResume detach and reattach the map event handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Locations;
using System.IO;
using System.Globalization;
using Java.IO;
namespace Core
{
	/// <summary>
	/// Implements View.IOnTouchListener for the extra view added to the map layout, and
	/// GestureDetector.IOnGestureListener so that a GestureDetector can be fed from OnTouch.
	/// </summary>
	public class Browser_GeoTagMap_Fragment_Clustering : Browser_Base_Fragment, View.IOnTouchListener, GestureDetector.IOnGestureListener
	{
		public CoreApplication app;

		/// <summary>
		/// These display flags start with the defaults shown here and are overridden from the
		/// node's tags in OnCreateView and ConfigureMap. For showUserLocation, hideParentMarker and
		/// excludeParentNode, the tag's mere presence turns the flag on, whatever its value.
		/// </summary>
		public bool showUserLocation = false;
		public bool showNavigateButton = true;
		public bool showFullScreenButton = true;
		bool isFullScreen = false;
		public bool disableMapExpansion = false;
		public bool hideParentMarker = false;
		public bool excludeParentNode = false;

		/// <summary>
		/// Set from the GeoTag.RegionChangeUri tag. While it is empty, camera moves never fetch new
		/// GeoTags and the initial lists are not saved.
		/// </summary>
		public string regionChangePartUri = string.Empty;
		public string regionChangeMessage = string.Empty;
		public bool useClustering = false;
		/// <summary>
		/// Updated from the camera on each region change and passed to GenerateClusteredGeoPoints,
		/// which truncates it to an int.
		/// </summary>
		public float currentZoomLevel = 12;

		public Node.GeoTag nodeGeoTag;

		/// <summary>
		/// A fraction of the activity height, taken from Style.Cell.Height; 0 leaves the layout
		/// height alone. For example, 0.4 on a 1600 px activity gives 640 px in InitMapFragment.
		/// </summary>
		public double mapHeight = 0;
		/// <summary>
		/// The first CameraChange after ConfigureMap comes from placing the camera at load and only
		/// sets this flag; region fetches start from the second change.
		/// </summary>
		public bool cameraHasChangedOnLoad = false;

		public ImageView imgView;
		public Button btnNavigate;
		public ImageButton btnRelocateMe;
		public ImageButton btnExpandMap;
		/// <summary>
		/// Cleared after a cluster marker tap so that the camera move it causes does not fetch a
		/// new region; OnTouch sets it back on every finger Down.
		/// </summary>
		public bool allowRegionChange = true;

		public CoreListFragment parentListFragment = null;
		public ScrollView parentScrollView = null;

		float parentWidthPx;

		GoogleMap _map;
		SupportMapFragment _mapFragment;
		LatLng nodeLatLng;

		/// <summary>
		/// Marker icons cached by resource name or icon file path. GetBitmapDescriptor fills it and
		/// OnDestroy disposes its entries.
		/// </summary>
		IDictionary<string, BitmapDescriptor> _dictIconBitmapDescriptorCache = new Dictionary<string, BitmapDescriptor>();
		public IDictionary<string, BitmapDescriptor> IconBitmapDescriptorCache { get { return _dictIconBitmapDescriptorCache; } }

		String parentMarkerId;

		public List<INode> listGeoPointNodes;
		public List<BaseGeoPoint> listGeoPoints;

		GestureDetector _gestureDetector;
		Base_ActionBarActivity activity;

		public GeoPoint selectedGeoPoint;

		double clusteringDensityCalibration = 1;
		int maxClusters = 10;

		/// <summary>
		/// When clustering is on, only node lists longer than this go to the clusterer; shorter
		/// lists get one marker per node.
		/// </summary>
		int maxGeoPointsToRender = 50;

		/// <summary>
		/// Read from Style.GeoTag.AutoZoomCalibration. Any value other than 1 replaces the fixed
		/// bounds padding in PanMapOutForMultiplePoints.
		/// </summary>
		double autoZoomCalibration = 1;

		public List<INode> listInitialGeoPointNodes;
		public List<BaseGeoPoint> listInitialGeoPoints;

		public string nodeID;

		/// <summary>
		/// True while GetMapAsync is pending, so SetUpMapIfNeeded does not ask for the map a second
		/// time.
		/// </summary>
		bool _gettingMap;

		/// <summary>
		/// Holds one GUID per region request. Only the reply whose GUID is the last entry is drawn,
		/// so older replies that arrive late are dropped.
		/// </summary>
		public List<string> listRegionChangeRequestTracker;

		public Marker currentLocationMarker;

		/// <summary>
		/// Called to create instance of this fragment
		/// </summary>
		/// <param name="_node"></param>
		/// <param name="_tagName"></param>
		/// <param name="_parentWidthPx"></param>
		/// <returns></returns>
		public static Browser_GeoTagMap_Fragment_Clustering newInstance(INode _node, string _tagName, float _parentWidthPx = 0)
		{
			var fragment = new Browser_GeoTagMap_Fragment_Clustering()
			{
				node = _node,
				tagName = _tagName,
				parentWidthPx = _parentWidthPx
			};
			return fragment;
		}

		/// <summary>
		/// Fragment lifecycle event - attach
		/// </summary>
		/// <param name="_activity"></param>
		public override void OnAttach(Activity _activity)
		{
			base.OnAttach(_activity);
			// Kept typed as Base_ActionBarActivity because later code reads Application,
			// activityHeightPx and activityDensity from it.
			activity = (Base_ActionBarActivity)_activity;

			// Turns off pull-to-refresh on the host so that a downward drag on the map does not
			// start a refresh. If the host is not an ABS_Browser_Activity, the cast throws and the
			// exception is ignored.
			try
			{
				((ABS_Browser_Activity)_activity).refresher.Enabled = false;
				((ABS_Browser_Activity)_activity).activitySwipeRefreshDisabled = true;
			}
			catch { }
		}

		/// <summary>
		/// Called to do initial creation of a fragment
		/// </summary>
		/// <param name="inflater"></param>
		/// <param name="container"></param>
		/// <param name="bundle"></param>
		/// <returns></returns>
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)activity.Application;

			// Being hosted in MapActivity_Clustering means full-screen mode: a different layout,
			// no expand button and no parent scroll view handling.
			if (activity != null && activity.GetType() == typeof(MapActivity_Clustering))
			{
				isFullScreen = true;
			}

			if (isFullScreen)
			{
				fragmentView = inflater.Inflate(Resource.Layout.Browser_GeoTagMap_FullScreen, container, false);
			}
			else
			{
				fragmentView = inflater.Inflate(Resource.Layout.Browser_GeoTagMap, container, false);
			}

			RestoreStateFromBundle(bundle, app);

			if (node != null)
			{
				// The node is cast to Node.GeoTag. Its coordinates become nodeLatLng, which
				// PanMapOutForSinglePoint uses as the camera target.
				nodeGeoTag = node as Core.Node.GeoTag;
				nodeLatLng = new LatLng(nodeGeoTag.Lat, nodeGeoTag.Long);

				if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey("GeoTag.RegionChangeUri"))
				{
					regionChangePartUri = nodeGeoTag.Tags["GeoTag.RegionChangeUri"];
				}
				if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey("GeoTag.RegionChangeMessage"))
				{
					regionChangeMessage = nodeGeoTag.Tags["GeoTag.RegionChangeMessage"];
				}
					
				if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey("Style.GeoTag.Cluster"))
				{
					useClustering = true;
				}

				// double.TryParse sets the field to 0 when the text does not parse, replacing the
				// default of 1. The same holds for the other parsed tags below.
				if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey("Style.GeoTag.ClusteringDensityCalibration"))
				{
					double.TryParse(nodeGeoTag.Tags["Style.GeoTag.ClusteringDensityCalibration"], NumberStyles.Float, CultureInfo.InvariantCulture, out clusteringDensityCalibration);
				}

				if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey("Style.GeoTag.AutoZoomCalibration"))
				{
					double.TryParse(nodeGeoTag.Tags["Style.GeoTag.AutoZoomCalibration"], NumberStyles.Float, CultureInfo.InvariantCulture, out autoZoomCalibration);
				}

				if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey("Style.GeoTag.ShowUserLocation"))
				{
					showUserLocation = true;
				}

				// Only the exact values "1" and "0" change the flag, and any other value keeps the
				// default; the two tags that follow work the same way.
				if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey("Style.GeoTag.DisplayNavigateButton"))
				{
					if (nodeGeoTag.Tags["Style.GeoTag.DisplayNavigateButton"] == "1")
					{
						showNavigateButton = true;
					}
					else if (nodeGeoTag.Tags["Style.GeoTag.DisplayNavigateButton"] == "0")
					{
						showNavigateButton = false;
					}
				}

				if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey("Style.GeoTag.DisplayFullScreenButton"))
				{
					if (nodeGeoTag.Tags["Style.GeoTag.DisplayFullScreenButton"] == "1")
					{
						showFullScreenButton = true;
					}
					else if (nodeGeoTag.Tags["Style.GeoTag.DisplayFullScreenButton"] == "0")
					{
						showFullScreenButton = false;
					}
				}

				if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey("Style.DisableExpansion"))
				{
					if (nodeGeoTag.Tags["Style.DisableExpansion"] == "1")
					{
						disableMapExpansion = true;
					}
					else if (nodeGeoTag.Tags["Style.DisableExpansion"] == "0")
					{
						disableMapExpansion = false;
					}
				}

				if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey("Style.Cell.Height"))
				{
					double.TryParse(nodeGeoTag.Tags["Style.Cell.Height"], NumberStyles.Float, CultureInfo.InvariantCulture, out mapHeight);
				}

				// Created only when a node exists; HandleRegionChange adds to it on every region
				// request.
				listRegionChangeRequestTracker = new List<string>();

				// An embedded map takes the scroll view of its CoreListFragment parent so that
				// OnTouch can stop it scrolling while the map is dragged. The scroll view stays
				// null when the parent is of another type.
				if (!isFullScreen)
				{
					parentListFragment = ParentFragment as CoreListFragment;
					parentScrollView = parentListFragment?.scrollView;
				}

				// Any failure while wiring the buttons, the touch view or the gesture detector is
				// swallowed, and the view is returned as far as it got.
				try
				{
					InitMapFragment();
					ConfigureNavigateButton();

					FragmentViewTag tag = new FragmentViewTag(node, tagName);
					fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);

					// A child view filled with the overlay colour is added to the
					// rl_MapTransparentForZoom layout, and this fragment becomes its touch
					// listener.
					FrameLayout mapTransparentOverlay = fragmentView.FindViewById(Resource.Id.rl_MapTransparentForZoom) as FrameLayout;
					FrameLayout v = new FrameLayout(Activity);
					v.SetBackgroundColor(Resources.GetColor(Resource.Color.ac_map_transparent_overlay));
					mapTransparentOverlay.AddView(v, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
					v.SetOnTouchListener(this);

					if (!isFullScreen)
					{
						ConfigureExpandMapButton();
					}

					_gestureDetector = new GestureDetector(this);

				}
				catch { }

			}

			return fragmentView;
		}

		public override void OnResume()
		{
			base.OnResume();

			// On the first resume the map is only requested, and ConfigureMap attaches the
			// handlers once it arrives. The call below therefore runs only when the map already
			// exists, restoring what OnPause removed.
			SetUpMapIfNeeded();

			if (_map != null)
			{
				AddLocationAndClickHandlers();
			}
		}

		public override void OnPause()
		{
			base.OnPause();

			try
			{
				// Handlers are detached here and attached again in OnResume; pairing the two keeps
				// each event subscribed once.
				if (_map != null)
				{
					if (showUserLocation)
					{
						_map.MyLocationEnabled = false;
					}

					_map.MarkerClick -= HandleMarkerClick;
					_map.InfoWindowClick -= HandleInfoWindowClick;
					_map.MapClick -= MapClick;
				}
			}
			catch { }
		}

		/// <summary>
		/// Add the current phone loc to map if device has gps
		/// </summary>
		public void AddCurrentLocationMarker()
		{
			// Removes any earlier location marker so only one is shown, then places the new one at
			// the location last stored on the application.
			if (_map != null)
			{
				if (currentLocationMarker != null)
				{
					currentLocationMarker.Remove();
				}
				var icon = GetBitmapDescriptor("res", "currentlocation", Resource.Drawable.myposition);
				currentLocationMarker = _map.AddMarker(new MarkerOptions().SetTitle("title")
					.SetSnippet("snippet")
					.SetPosition(new LatLng(app.LocationLatitude, app.LocationLongitude))
					.SetIcon(icon)
				);

			}
		}

		private void MapClick(object sender, GoogleMap.MapClickEventArgs eventArgs)
		{
			// A tap on an embedded map opens the full-screen activity unless expansion is
			// disabled. Any map tap also clears the selected marker.
			if (!isFullScreen && !disableMapExpansion)
			{
				ShowLargeMapActivity();
			}

			if (selectedGeoPoint != null)
			{
				DeselectSelectedMarker();
			}
		}

		public void ShowLargeMapActivity()
		{
			var intent = new Intent(Activity, typeof(MapActivity_Clustering));
			intent.PutExtra("nodeID", node.ID);

			// On JellyBean and later, the new activity scales up from the bounds of this
			// fragment's view; earlier versions start it without an animation.
			if ((int)Android.OS.Build.VERSION.SdkInt >= (int)Android.OS.BuildVersionCodes.JellyBean)
			{
				var view = fragmentView;
				var options = ActivityOptions.MakeScaleUpAnimation(view, 0, 0, view.Width, view.Height);
				Activity.StartActivity(intent, options.ToBundle());
			}
			else
			{
				Activity.StartActivity(intent);
			}
		}

		private void MapLongClick(object sender, GoogleMap.MapLongClickEventArgs eventArgs)
		{
		}

		public bool OnTouch(View v, MotionEvent e)
		{
			// Every event goes to the detector first, but the listener methods below all return
			// false and change nothing.
			_gestureDetector.OnTouchEvent(e);

			// Down and Move stop the parent ScrollView from intercepting touches, so a drag pans
			// the map instead of the list, and Up gives control back. Returning false leaves these
			// events unconsumed; every other action returns true and is consumed here.
			switch (e.Action)
			{
                case MotionEventActions.Down:
                    allowRegionChange = true;
					if (parentScrollView != null)
					{
						parentScrollView.RequestDisallowInterceptTouchEvent(true);
					}
					return false;

                case MotionEventActions.Up:
					if (parentScrollView != null)
					{
						parentScrollView.RequestDisallowInterceptTouchEvent(false);	
					}
					return false;

                case MotionEventActions.Move:
					if (parentScrollView != null)
					{
						parentScrollView.RequestDisallowInterceptTouchEvent(true);
					}
					return false;

				default:
					return true;
			}
		}

		public bool OnDown(MotionEvent e)
		{

			return false;
		}

		public bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
		{
			return false;
		}

		public void OnLongPress(MotionEvent e)
		{
		}

		public bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
		{
			return false;
		}

		public void OnShowPress(MotionEvent e)
		{
		}

		public bool OnSingleTapUp(MotionEvent e)
		{
			return false;
		}

		public void InitMapFragment()
		{
			// Finds the SupportMapFragment declared in the layout; SetUpMapIfNeeded later calls
			// GetMapAsync on it.
			_mapFragment = ChildFragmentManager.FindFragmentById(Resource.Id.map) as SupportMapFragment;

			// Only embedded maps that have a Style.Cell.Height fraction are resized; full-screen
			// maps keep their layout height.
			if (!isFullScreen && mapHeight != 0)
			{
				int newHeight = (int)(activity.activityHeightPx * mapHeight);
				SetMapViewHeight(newHeight);
			}
		}

		public void SetMapViewHeight(int h)
		{
			// Converts 56 dp to pixels with rounding: at density 2, 56 × 2 + 0.5 = 112.5, cast to
			// 112 px. The overlay gets the requested height minus this padding.
			var paddingPx = (int)(56 * Activity.Resources.DisplayMetrics.Density + 0.5f);

			var mapTransparentOverlay = fragmentView.FindViewById(Resource.Id.rl_MapTransparentForZoom) as FrameLayout;
			mapTransparentOverlay.LayoutParameters.Height = h - paddingPx;
			mapTransparentOverlay.Invalidate();
		}

		private void ConfigureMap()
		{
			// Runs once the map is ready, and rebuilds both lists from scratch before the parent
			// node and its children are loaded.
			listGeoPointNodes = new List<INode>();
			listGeoPoints = new List<BaseGeoPoint>();

			// These two flags are read here and not in OnCreateView, so they must be set before
			// PopulateNodeAndGeoPointLists uses them.
			if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey("Style.GeoTag.HideParentPoint"))
			{
				hideParentMarker = true;
			}

			if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey("Style.Icon.Hide"))
			{
				excludeParentNode = true;
			}

			PopulateNodeAndGeoPointLists(nodeGeoTag);	
			// The order matters: markers and the path need listGeoPoints to be filled, and the
			// camera is placed last from the same list.
			AddMarkersToMap();

			ShowPath();

			// A lone node centres the map on the node at a fixed zoom; otherwise the camera fits
			// the bounds of all points.
			if (listGeoPointNodes.Count() == 1)
			{
				PanMapOutForSinglePoint();
			}
			else
			{
				PanMapOutForMultiplePoints();
			}

			// Every camera change after the first may fetch GeoTags for the new view, but only
			// when a region URI is set, the device is connected and allowRegionChange is true.
			_map.CameraChange += (sender, e) =>
			{

				if (cameraHasChangedOnLoad && !string.IsNullOrEmpty(regionChangePartUri) && Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connected)
				{
					if (allowRegionChange)
					{
						HandleRegionChange(sender, e, regionChangePartUri);
					}
				}

				cameraHasChangedOnLoad = true;

			};

			AddLocationAndClickHandlers();

		}

		/// <summary>
		/// Subscribes the marker, info window and map click handlers. When user location is wanted
		/// and both location permissions are granted, it turns on the map's own location layer
		/// without the built-in my-location button. Any failure is swallowed.
		/// </summary>
		void AddLocationAndClickHandlers()
		{
			try
			{
				if (_map != null)
				{
					_map.MarkerClick += HandleMarkerClick;
					_map.InfoWindowClick += HandleInfoWindowClick;
					_map.MapClick += MapClick;

					if (showUserLocation)
					{
						Permission locPermissionFine = ContextCompat.CheckSelfPermission(Activity, Android.Manifest.Permission.AccessFineLocation);
						Permission locPermissionCoarse = ContextCompat.CheckSelfPermission(Activity, Android.Manifest.Permission.AccessCoarseLocation);

						if (locPermissionCoarse == Permission.Granted && locPermissionFine == Permission.Granted)
						{
							_map.MyLocationEnabled = true;
							_map.UiSettings.MyLocationButtonEnabled = false;
						}
					}
				}
			}
			catch { }
		}

		private void SetUpMapIfNeeded()
		{
			// Returns at once if the map is already held or is still being requested.
			if (_map != null || _gettingMap)
			{
				return;
			}

			var callback = new MyOnMapReady();
			// The callback stores the map, builds its content through ConfigureMap and then clears
			// the pending flag.
			callback.MapReady += (sender, args) =>
			{
				var gotMap = (MyOnMapReady)sender;

				_map = gotMap.Map;
				ConfigureMap();
				_gettingMap = false;
			};
			_gettingMap = true;
			_mapFragment.GetMapAsync(callback);

		}

		/// <summary>
		/// CameraChange event - retrieve new GeoTags
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void HandleRegionChange(object sender, GoogleMap.CameraChangeEventArgs e, string regionChangePartUri)
		{
			// The zoom is saved when the request is made, so the clustering of the newest reply
			// uses the zoom of the view that asked for it.
			currentZoomLevel = e.Position.Zoom;


			LatLng centerOfCamera = new LatLng(e.Position.Target.Latitude, e.Position.Target.Longitude);

			var visibleRegion = _map.Projection.VisibleRegion;
			LatLngBounds bounds = visibleRegion.LatLngBounds;

			// Measures the width of the top edge of the visible area, from the far-left to the
			// far-right corner, in kilometres and converts it to metres; half of it becomes the
			// search radius. A view 2 km wide gives 2000 m and a 1000 m radius.
			double distanceInKM = DistanceFrom(
				(double)visibleRegion.FarLeft.Latitude,
				(double)visibleRegion.FarLeft.Longitude,
				(double)visibleRegion.FarRight.Latitude,
				(double)visibleRegion.FarRight.Longitude,
				'K'
			) * 1000;

			float distInM = (float)distanceInKM / 2;

			// Each request appends a fresh GUID before it is sent.
			string regionChangedRequestID = System.Guid.NewGuid().ToString();
			listRegionChangeRequestTracker.Add(regionChangedRequestID);

			Communications.GetRegionChangedGeoTags(
				activity,
				regionChangePartUri,
				centerOfCamera.Latitude,
				centerOfCamera.Longitude,
				distInM,
				new Action<IEnumerable<INode>>(nodes =>
				{
					// The calibration tag is read from the first node of every reply, even from
					// replies that are later dropped as out of date; without the tag, the value
					// resets to 1.
					if (nodes.FirstOrDefault().Tags != null && nodes.FirstOrDefault().Tags.ContainsKey("Style.GeoTag.ClusteringDensityCalibration"))
					{
						double.TryParse(nodes.FirstOrDefault().Tags["Style.GeoTag.ClusteringDensityCalibration"], NumberStyles.Float, CultureInfo.InvariantCulture, out clusteringDensityCalibration);
					}
					else
					{
						clusteringDensityCalibration = 1;
					}

					// Only the reply to the newest request is drawn, and a toast with the region
					// message, if one is set, is shown first on the UI thread.
					if (regionChangedRequestID == listRegionChangeRequestTracker.LastOrDefault())
					{

						if (!string.IsNullOrEmpty(regionChangeMessage))
						{
							activity.RunOnUiThread(() =>
							{
								Toast.MakeText(activity, regionChangeMessage, ToastLength.Short).Show();
							});
						}

						// Drawing is handed to a task so this callback returns at once;
						// AddRegionChangedNodes does its real work on the UI thread.
						Task regionTask = new Task(async () =>
						{
							await AddRegionChangedNodes(nodes);
						});
						regionTask.Start();

					}
				}), () => { }
			);
		}

		public async Task AddRegionChangedNodes(IEnumerable<INode> _nodes)
		{
			// All list and map work runs inside RunOnUiThread because map objects must be used on
			// the UI thread; Task.Run only posts it there.
			await Task.Run(() => activity.RunOnUiThread(() =>
			{
				try
				{
					// A reply with one node or none leaves the map unchanged.
					if (_nodes.Count() > 1)
					{
						if (listGeoPoints != null)
						{
							// Old points lose their marker and cluster references before the lists
							// are replaced; _map.Clear below removes the markers themselves.
							listGeoPoints.ForEach(p =>
							{
								p.marker = null;

								if (p.GetType() == typeof(GeoPointCluster))
								{
									GeoPointCluster cp = (GeoPointCluster)p;
									cp.listGeoTags = null;
								}

							});
						}

						// listGeoPointNodes keeps every node of the reply, but the points leave
						// out the first Node.GeoTag in it. In the unclustered branch, the next
						// GeoTag becomes index 0 in GenerateGeoPoints and gets the index 0 icon:
						// transparent when hideParentMarker is set, hue 0 otherwise.
						listGeoPoints = new List<BaseGeoPoint>();
						listGeoPointNodes = new List<INode>();
						listGeoPointNodes.AddRange(_nodes);

						if (!useClustering)
						{
							listGeoPoints.AddRange(
								GenerateGeoPoints(
									hideParentMarker, 
									_nodes.Where(n => n.Type == "Node.GeoTag").Skip(1).ToList()
								)
							);
						}
						else if (_nodes.Count() > maxGeoPointsToRender)
						{

							// With clustering on, replies longer than maxGeoPointsToRender are
							// clustered at currentZoomLevel. Smaller replies get one GeoPoint each
							// at index -1 and so show the hue 120 default marker.
							listGeoPoints.AddRange(
								GenerateClusteredGeoPoints(
									_nodes.Where(n => n.Type == "Node.GeoTag").Skip(1).ToList(), 
									currentZoomLevel
								)
							);
						}
						else
						{
							listGeoPoints.AddRange(
								_nodes.Where(n => n.Type == "Node.GeoTag").Skip(1)
									.Select(n => (BaseGeoPoint)CreateGeoPoint(-1, true, (Node.GeoTag)n))
							);
						}

						// The clear is posted before the markers, and posts run in order on the UI
						// thread, so the new markers are added after the old ones are removed.
						activity.RunOnUiThread(() =>
						{
							_map.Clear();
						});

						listGeoPoints.ForEach(baseGeoPoint =>
						{
							if(baseGeoPoint != null)
							{
								activity.RunOnUiThread(() =>
								{
									if(baseGeoPoint.GetType() == typeof(GeoPointCluster))
									{
										GeoPointCluster clusterPoint = (GeoPointCluster)baseGeoPoint;
										CreateClusterMarker(clusterPoint);
									}
									else
									{
										GeoPoint geoPoint = (GeoPoint)baseGeoPoint;
										CreateMarker(geoPoint);
									}
								});

							}
						});
					}

				}
				catch { }

				// A full collection is forced after every redraw, including one that threw.
				GC.Collect();
			}));
		}

		/// <summary>
		/// Computes the great-circle distance with the spherical law of cosines. The central angle
		/// in degrees × 60 nautical miles per degree × 1.1515 gives statute miles; 'K' converts
		/// these to kilometres and 'N' to nautical miles. Two equator points one degree of
		/// longitude apart give acos(cos 1°) = 1°, then 60 × 1.1515 = 69.09 miles, × 1.609344 ≈
		/// 111.2 km.
		/// </summary>
		public double DistanceFrom(double lat1, double lon1, double lat2, double lon2, char unit = 'K')
		{
			double rlat1 = Math.PI * lat1 / 180;
			double rlat2 = Math.PI * lat2 / 180;
			double theta = lon1 - lon2;
			double rtheta = Math.PI * theta / 180;
			double dist =
				Math.Sin(rlat1) * Math.Sin(rlat2) + Math.Cos(rlat1) *
				Math.Cos(rlat2) * Math.Cos(rtheta);
			dist = Math.Acos(dist);
			dist = dist * 180 / Math.PI;
			dist = ((dist * 60) * 1.1515);

			switch (unit)
			{
				case 'K':
					return dist * 1.609344;
				case 'N':
					return dist * 0.8684;
				case 'M':
					return dist;
				default:
					// 'M' and any unknown unit both return statute miles.
					return dist;
			}
		}

		public void PopulateNodeAndGeoPointLists(INode nodeGeoTag)
		{
			// The parent node comes first unless Style.Icon.Hide excluded it, followed by its
			// Node.GeoTag children from the NodeStore in SortOrder order.
			listGeoPointNodes.Clear();
			listGeoPoints.Clear();

			if (!excludeParentNode)
			{
				listGeoPointNodes.Add(nodeGeoTag);
			}

			listGeoPointNodes.AddRange(((CoreApplication)Activity.Application).NodeStore
					.Children(nodeGeoTag.ID, "Node.GeoTag")
					.OrderBy(node => node.SortOrder).ToList()
			);

			// Without clustering, every node, the parent included, becomes a point, and only the
			// first one gets the index 0 icon. The clustered branches skip the parent when it is
			// in the list. The count compared with maxGeoPointsToRender includes the parent, so 50
			// children plus the parent gives 51 and is clustered.
			if (!useClustering)
			{
				listGeoPoints.AddRange(GenerateGeoPoints(hideParentMarker, listGeoPointNodes));
			}
			else if (listGeoPointNodes.Count() > maxGeoPointsToRender)
			{
				listGeoPoints.AddRange(GenerateClusteredGeoPoints(listGeoPointNodes.Where(n=>n.Type == "Node.GeoTag").Skip(excludeParentNode ? 0 : 1).ToList()));
			}
			else
			{
				listGeoPoints.AddRange(listGeoPointNodes.Where(n=>n.Type == "Node.GeoTag").Skip(excludeParentNode ? 0 : 1).Select(n => (BaseGeoPoint)CreateGeoPoint(-1, true, (Node.GeoTag)n)));
			}

			// Save initial nodes and points
			if (!string.IsNullOrEmpty(regionChangePartUri))
			{
				listInitialGeoPointNodes = new List<INode>();
				listInitialGeoPoints = new List<BaseGeoPoint>();
				listInitialGeoPointNodes.AddRange(listGeoPointNodes);
				listInitialGeoPoints.AddRange(listGeoPoints);
			}

		}

		public List<BaseGeoPoint> GenerateClusteredGeoPoints(List<INode> listGeoPointNodes, float zoom = 12)
		{
			// Each node becomes a Point for GeoTagClusterer, which clusters at the zoom truncated
			// to an int; for example, 12.7 becomes 12.
			GeoTagClusterer clusterer = new GeoTagClusterer();

			List<Point> pointList = new List<Point>();
			foreach(var node in listGeoPointNodes)
			{
				Point point = new Point((Node.GeoTag)node);
				pointList.Add(point);
			}

			List<ClusterPoint> clusterPoints = clusterer.Cluster(pointList, (int)zoom);

			List<BaseGeoPoint> listBaseGeoPoints = new List<BaseGeoPoint>();

			foreach (var cluster in clusterPoints)
			{
				// Cluster members are mapped back to their nodes by ID, so listGeoTags keeps the
				// order in which the clusterer lists them.
				List<INode> listGeoTags = new List<INode>();
				cluster.PointsInCluster.ForEach(_point =>
				{
					listGeoTags.Add(listGeoPointNodes.Where(n => n.ID == _point.Id).FirstOrDefault());
				});

				BitmapDescriptor clusterIcon = null;

				// The icon shows the member count: an exact image for 2 to 10, then one image for
				// each band of ten (11–19, 20–29 … 90–99) and one for 100 or more. A count of 25
				// picks map_cluster_marker_20plus. A cluster with fewer than two members matches
				// no branch, gets no icon and is not added.
				if(listGeoTags.Count == 2)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_2",
						Resource.Drawable.map_cluster_marker_2
					);
				}
				else if (listGeoTags.Count == 3)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_3",
						Resource.Drawable.map_cluster_marker_3
					);
				}
				else if (listGeoTags.Count == 4)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_4",
						Resource.Drawable.map_cluster_marker_4
					);
				}
				else if (listGeoTags.Count == 5)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_5",
						Resource.Drawable.map_cluster_marker_5
					);
				}
				else if (listGeoTags.Count == 6)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_6",
						Resource.Drawable.map_cluster_marker_6
					);
				}
				else if (listGeoTags.Count == 7)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_7",
						Resource.Drawable.map_cluster_marker_7
					);
				}
				else if (listGeoTags.Count == 8)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_8",
						Resource.Drawable.map_cluster_marker_8
					);
				}
				else if (listGeoTags.Count == 9)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_9",
						Resource.Drawable.map_cluster_marker_9
					);
				}
				else if (listGeoTags.Count == 10)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_10",
						Resource.Drawable.map_cluster_marker_10
					);
				}
				else if (listGeoTags.Count > 10 && listGeoTags.Count < 20)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_10plus",
						Resource.Drawable.map_cluster_marker_10plus
					);
				}
				else if (listGeoTags.Count >= 20 && listGeoTags.Count < 30)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_20plus",
						Resource.Drawable.map_cluster_marker_20plus
					);
				}
				else if (listGeoTags.Count >= 30 && listGeoTags.Count < 40)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_30plus",
						Resource.Drawable.map_cluster_marker_30plus
					);
				}
				else if (listGeoTags.Count >= 40 && listGeoTags.Count < 50)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_40plus",
						Resource.Drawable.map_cluster_marker_40plus
					);
				}
				else if (listGeoTags.Count >= 50 && listGeoTags.Count < 60)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_50plus",
						Resource.Drawable.map_cluster_marker_50plus
					);
				}
				else if (listGeoTags.Count >= 60 && listGeoTags.Count < 70)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_60plus",
						Resource.Drawable.map_cluster_marker_60plus
					);
				}
				else if (listGeoTags.Count >= 70 && listGeoTags.Count < 80)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_70plus",
						Resource.Drawable.map_cluster_marker_70plus
					);
				}
				else if (listGeoTags.Count >= 80 && listGeoTags.Count < 90)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_80plus",
						Resource.Drawable.map_cluster_marker_80plus
					);
				}
				else if (listGeoTags.Count >= 90 && listGeoTags.Count < 100)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_90plus",
						Resource.Drawable.map_cluster_marker_90plus
					);
				}
				else if (listGeoTags.Count >= 100)
				{
					clusterIcon = GetBitmapDescriptor(
						"res",
						"map_cluster_marker_100plus",
						Resource.Drawable.map_cluster_marker_100plus
					);
				}

				if (clusterIcon != null)
				{
					// The cluster point sits at the position the clusterer returns and carries its
					// member count as text. HandleMarkerClick treats a marker whose snippet equals
					// "system:cluster" as a cluster.
					listBaseGeoPoints.Add(new GeoPointCluster(
						"", 
						(cluster.PointsInCluster.Count).ToString(), 
						"system:cluster", 
						_icon: clusterIcon, 
						_position: new LatLng(cluster.Lat, cluster.Long),
						_marker: null,
						_listGeoTags: listGeoTags
					));
				}

			}

			// Nodes that belong to no cluster are added after all the cluster points, as single
			// points at index -1.
			listBaseGeoPoints.AddRange(listGeoPointNodes.Where(n => !clusterPoints.Any(c => c.PointsInCluster.Any(p => p.Id == n.ID))).Select(n => (BaseGeoPoint)CreateGeoPoint(-1, true, (Node.GeoTag)n)));

			clusterPoints = null;
			GC.Collect();
			return listBaseGeoPoints;
		}

		private BitmapDescriptor GetBitmapDescriptor(string type, string id, int resource = -1)
		{
			BitmapDescriptor bitmapDescriptor = null;

			// A cache hit returns the stored descriptor whatever type is asked for, so one id must
			// always stand for the same image.
			if (IconBitmapDescriptorCache.ContainsKey(id))
			{
				bitmapDescriptor = IconBitmapDescriptorCache[id];
			}
			else
			{
				if (type == "res")
				{
					bitmapDescriptor = BitmapDescriptorFactory.FromResource(resource);
				}
				else if (type == "file")
				{
					// A file icon is decoded, marked with the default density and rescaled to the
					// display density by AdjustImageByDensityDpi before it becomes a descriptor.
					Android.Graphics.Bitmap androidBitmap;
					var display = Activity.WindowManager.DefaultDisplay;
					Android.Util.DisplayMetrics outMetrics = new Android.Util.DisplayMetrics();
					display.GetMetrics(outMetrics);
					int displayDensityDpi = (int)outMetrics.DensityDpi;

					androidBitmap = Android.Graphics.BitmapFactory.DecodeFile(id);

					// set the default density
					androidBitmap.Density = (int)Android.Util.DisplayMetricsDensity.Default;

					// get the bitmap adjusted by displayDensityDpi
					Android.Graphics.Bitmap bmp = AdjustImageByDensityDpi(androidBitmap, displayDensityDpi);
					bitmapDescriptor = BitmapDescriptorFactory.FromBitmap(bmp);
				}

				// Any other type leaves the descriptor null, and that null is cached under the id
				// as well.
				IconBitmapDescriptorCache[id] = bitmapDescriptor;
			}

			return bitmapDescriptor;
		}

		/// <summary>
		/// Draws the count in dark grey, 16 dp high, centred on a mutable copy of a circle image.
		/// The baseline at y = (height + text height) / 2 centres the text vertically: a 200 px
		/// image with text bounds of 30 × 20 px gives x = 85 and y = 110.
		/// </summary>
		public Android.Graphics.Bitmap CreateClusterIcon(string txtCount)
		{
			Bitmap bitmap = BitmapFactory.DecodeResource(Resources, Resource.Drawable.circle_210px_yellow_with_shadow);
			Bitmap.Config bitmapConfig = bitmap.GetConfig();
			float scale = Resources.DisplayMetrics.Density;

			// GetConfig can return null for some bitmap formats; ARGB_8888 is then used for the
			// copy.
			if(bitmapConfig == null)
			{
				bitmapConfig = Bitmap.Config.Argb8888;
			}

			// resource bitmaps are imutable, 
			// so we need to convert it to mutable one
			bitmap = bitmap.Copy(bitmapConfig, true);
			Canvas canvas = new Canvas(bitmap);

			// new antialised Paint
			Paint paint = new Paint(PaintFlags.AntiAlias);
			// text color - #3D3D3D
			paint.Color = Color.Rgb(61, 61, 61);
			// text size in pixels
			paint.TextSize = (int)(16 * scale);

			// draw download count
			string text = txtCount;

			// measure text width
			Rect bounds = new Rect();
			paint.GetTextBounds(text, 0, text.Length, bounds);

			int x = (bitmap.Width - bounds.Width()) / 2;
			int y = (bitmap.Height + bounds.Height()) / 2;

			canvas.DrawText(text, x, y, paint);

			return bitmap;
		}

		public Marker CreateClusterMarker(GeoPointCluster clusterPoint)
		{
			// The new marker is stored on the cluster point so that clicks can be matched back to
			// it by marker ID.
			return clusterPoint.marker = _map.AddMarker(new MarkerOptions().SetTitle(clusterPoint.title)
				.SetSnippet(clusterPoint.snippet)
				.SetPosition(clusterPoint.position)
				.SetIcon(clusterPoint.icon)
			);
			
		}

		public List<BaseGeoPoint> GenerateGeoPoints(bool hideParentMarker, List<INode> _listGeoPointNodes)
		{
			List<BaseGeoPoint> listGeoPoints = new List<BaseGeoPoint>();

			// Only the first node in the list gets index 0; every later node gets a higher index
			// and the hue 120 marker, unless it has its own icon file.
			int index = 0;

			_listGeoPointNodes.ForEach(node =>
			{
				Node.GeoTag geoTag = (Node.GeoTag)node;
				listGeoPoints.Add(CreateGeoPoint(index, hideParentMarker, geoTag));
				++index;
			});

			return listGeoPoints;
		}

		public GeoPoint CreateGeoPoint(int index, bool hideParentMarker, Node.GeoTag geoTag)
		{
			BitmapDescriptor markerIcon;

			// A Style.Icon whose file is already cached on disk is used first. Otherwise index 0
			// gets a transparent 1 px image when hideParentMarker is set, or the hue 0 default
			// marker when it is not, and every other index, -1 included, gets the hue 120 default.
			string markerIconFilePath = GetMarkerIconFilePath(geoTag, activity.activityDensity);
			if (!string.IsNullOrEmpty(markerIconFilePath))
			{
				markerIcon = GetBitmapDescriptor("file", markerIconFilePath);
			}
			else
			{
				if (index == 0)
				{
					if (hideParentMarker)
					{
						markerIcon = GetBitmapDescriptor("res", "transparent1px", Resource.Drawable.transparent1px);
					}
					else
					{
						markerIcon = BitmapDescriptorFactory.DefaultMarker(0);
					}
				}
				else
				{
					markerIcon = BitmapDescriptorFactory.DefaultMarker(120);
				}
			}

			// The selected icon defaults to the hue 240 marker and is replaced only when
			// Style.Icon.Selected names a file that is already cached.
			BitmapDescriptor iconSelected = BitmapDescriptorFactory.DefaultMarker(240);
			string clickAction = string.Empty;
			string nodeID = string.Empty;
			string clickFormValueKeyValue = string.Empty;

			if (geoTag.HasTags())
			{
				if (geoTag.Tags.ContainsKey("Style.Icon.Selected"))
				{
					string markerSelectedIconFilePath = GetMarkerSelectedIconFilePath(geoTag, activity.activityDensity);
					if (!string.IsNullOrEmpty(markerSelectedIconFilePath))
					{
						iconSelected = GetBitmapDescriptor("file", markerSelectedIconFilePath);
					}
					else
					{
						iconSelected = BitmapDescriptorFactory.DefaultMarker(240);
					}
				}

				if (geoTag.Tags.ContainsKey("ClickAction"))
				{
					clickAction = geoTag.Tags["ClickAction"];
				}

				if (geoTag.Tags.ContainsKey("ClickLinkUri"))
				{
					nodeID = geoTag.Tags["ClickLinkUri"];
				}

				// Every tag that starts with ClientAction.Forms.SetValue becomes "key|value",
				// where the key is the text after the last dot; with several such tags, the last
				// one read wins. For example, ClientAction.Forms.SetValue.Size = "L" gives
				// "Size|L".
				var allTags = geoTag.GetAllTags();
				foreach (var kvp in allTags)
				{
					if (kvp.Key.StartsWith("ClientAction.Forms.SetValue"))
					{
						string[] keyArray = kvp.Key.Split('.');
						string key = keyArray[keyArray.Length - 1];

						string value = kvp.Value;

						clickFormValueKeyValue = key + "|" + value;

					}
				}
			}

			return new GeoPoint(

				geoTag.ID,
				geoTag.Name,
				geoTag.Subtitle,
				geoTag.SortOrder,
				_icon: markerIcon, 
				_iconSelected: iconSelected, 
				_position: new LatLng(geoTag.Lat, geoTag.Long), _marker: null,
				_clickAction: clickAction,
				_clickLinkUri: nodeID,
				_clickFormValueKeyValue: clickFormValueKeyValue
			);

		}
	
		public void AddMarkersToMap()
		{
			// Markers for GeoPoints with a non-zero sortOrder are drawn only when the node has
			// tags and none of them is Style.GeoTag.HidePathMarkers; otherwise only points with
			// sortOrder 0 get a marker. Cluster points always get one.
			bool showMarkersOnPath = false;
			if (nodeGeoTag.Tags != null)
			{
				if (!nodeGeoTag.Tags.ContainsKey("Style.GeoTag.HidePathMarkers"))
				{
					showMarkersOnPath = true;
				}
			}

			listGeoPoints.ForEach(baseGeoPoint =>
			{
				if(baseGeoPoint.GetType() == typeof(GeoPointCluster))
				{
					GeoPointCluster clusterPoint = (GeoPointCluster)baseGeoPoint;
					CreateClusterMarker(clusterPoint);
				}
				else
				{
					GeoPoint geoPoint = (GeoPoint)baseGeoPoint;
					if (!showMarkersOnPath)
					{
						if (geoPoint.sortOrder == 0)
						{
							CreateMarker(geoPoint);
						}
					}
					else
					{
						CreateMarker(geoPoint);
					}
				}
			});
		}
		
		public Marker CreateMarker(GeoPoint geoPoint)
		{
			Marker marker = _map.AddMarker(new MarkerOptions().SetTitle(geoPoint.title)
				.SetSnippet(geoPoint.snippet)
				.SetPosition(geoPoint.position)
				.SetIcon(geoPoint.icon)
			);

			try
			{
				// Style.Icon.VerticalOffset moves the anchor. An offset of 0 centres the icon on
				// the position; any other offset gives v = 0.5 × offset + 0.5, so 1 gives 1.0
				// (bottom edge) and −1 gives 0 (top edge). A value that does not parse is ignored
				// and the default anchor stays.
				if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey("Style.Icon.VerticalOffset"))
				{
					float iconOffset = float.Parse(nodeGeoTag.Tags["Style.Icon.VerticalOffset"], CultureInfo.InvariantCulture);

					if (iconOffset == 0)
					{
						marker.SetAnchor(0.5f, 0.5f);
					}
					else
					{
						float pointOnMarker = (0.5f * iconOffset) + 0.5f;
						marker.SetAnchor(0.5f, pointOnMarker);
					}
				}
			}
			catch { }

			// Stored so the click handlers can find this point from the marker ID.
			geoPoint.marker = marker;

			return marker;
		}

		public void ShowPath()
		{
			// The path joins every single GeoPoint with a non-zero sortOrder, in list order, 10 px
			// wide. It is grey unless Style.GeoTag.PathColor gives a hex colour.
			if (nodeGeoTag.Tags != null && nodeGeoTag.Tags.ContainsKey("Style.GeoTag.ShowPath"))
			{
				Color color = Color.Gray;
				if (nodeGeoTag.Tags.ContainsKey("Style.GeoTag.PathColor"))
				{
					color = Utilities.GetColorFromHexString(nodeGeoTag.Tags["Style.GeoTag.PathColor"]);
				}

				var polylineOptions = new PolylineOptions()
						.Visible(true)
						.InvokeColor((int)color)
						.InvokeWidth(10);

				foreach (GeoPoint geoPoint in this.listGeoPoints.OfType<GeoPoint>())
				{
					if (geoPoint.sortOrder != 0)
					{
						polylineOptions.Add(geoPoint.position);
					}
				}

				var polyline = _map.AddPolyline(polylineOptions);
			}

		}

		public void PanMapOutForSinglePoint()
		{
			// The camera moves only on a global layout of the map view; the listener removes
			// itself on its first call, so it runs once.
			var mapView = ChildFragmentManager.FindFragmentById(Resource.Id.map).View;
			if (mapView.ViewTreeObserver.IsAlive)
			{
				GlobalLayoutListener gll = null;
				gll = new GlobalLayoutListener(() =>
				{
					var bounds = new LatLngBounds.Builder();

					listGeoPoints.ForEach((geoPoint) =>
					{
						bounds.Include(geoPoint.position);
					});

					mapView.ViewTreeObserver.RemoveGlobalOnLayoutListener(gll);

					try
					{
						// Uses zoom 15 unless Style.GeoTag.DefaultZoomLevel is set. Because the
						// whole block is inside the try, a value that fails to parse skips the
						// camera move altogether.
						float defaultZoomLevel = 15;
						if (nodeGeoTag.HasTags() && nodeGeoTag.Tags.ContainsKey("Style.GeoTag.DefaultZoomLevel"))
						{
							defaultZoomLevel = float.Parse(nodeGeoTag.Tags["Style.GeoTag.DefaultZoomLevel"], CultureInfo.InvariantCulture);
						}

						CameraPosition cameraPosition = new CameraPosition.Builder()
							.Target(nodeLatLng)
							.Zoom(defaultZoomLevel)
							.Build();

						CameraUpdate update = CameraUpdateFactory.NewCameraPosition(cameraPosition);
						_map.MoveCamera(update);
					}
					catch { }

				});

				mapView.ViewTreeObserver.AddOnGlobalLayoutListener(gll);
			}
		}

		public void PanMapOutForMultiplePoints()
		{
			// Runs only for two or more points. It waits for layout because NewLatLngBounds needs
			// the map view to have a size.
			if (listGeoPoints != null && listGeoPoints.Count() > 1)
			{
				var mapView = ChildFragmentManager.FindFragmentById(Resource.Id.map).View;
				if (mapView != null && mapView.ViewTreeObserver.IsAlive)
				{
					GlobalLayoutListener gll = null;
					gll = new GlobalLayoutListener(() =>
					{
						var bounds = new LatLngBounds.Builder();

						listGeoPoints.ForEach((geoPoint) =>
						{
							bounds.Include(geoPoint.position);
						});

						mapView.ViewTreeObserver.RemoveGlobalOnLayoutListener(gll);

						// The padding is 50 px by default. Any other calibration sets it to −width
						// × (1 − calibration): on a 1000 px wide map, 0.5 gives −500, and a
						// calibration above 1 gives a positive padding.
						int padding = 50;
						if (autoZoomCalibration != 1)
						{
							try
							{
								int p =	(int)(mapView.Width * (1 - autoZoomCalibration)) * -1;
								padding = p;
							}
							catch {}
						}

						CameraUpdate cu = CameraUpdateFactory.NewLatLngBounds(bounds.Build(), padding);
						try
						{
							// Any failure of the camera move is ignored.
							_map.MoveCamera(cu);
						}
						catch { }
					});

					mapView.ViewTreeObserver.AddOnGlobalLayoutListener(gll);
				}
			}
		}

		/// <summary>
		/// The marker that HandleMarkerClick handled last; the next click compares against it to
		/// decide whether to clear the current selection.
		/// </summary>
		public Marker lastMarkerClicked = null;

		void HandleMarkerClick(object sender, GoogleMap.MarkerClickEventArgs markerClickEventArgs)
		{
			try
			{
				// Marking the event as handled stops the map's default marker behaviour, so only
				// this method decides on info windows and camera moves.
				markerClickEventArgs.Handled = true;

				Marker markerClicked = markerClickEventArgs.Marker;

				// Tapping a different marker clears the selection first; tapping the same marker
				// leaves it to SelectMarker to toggle it.
				if (lastMarkerClicked != null)
				{
					if (lastMarkerClicked.Id != markerClicked.Id)
					{
						DeselectSelectedMarker();
					}
				}

				if (hideParentMarker)
				{
					if (nodeGeoTag.ID == markerClicked.Id)
					{
						return;
					}
				}

				// A cluster tap replaces the cluster with markers for its members through
				// ShowClusteredItems.
				if (markerClicked.Snippet == "system:cluster")
				{
					if (listGeoPoints.Count() > 0)
					{
						GeoPointCluster cp = (GeoPointCluster)listGeoPoints.Where(g => g.marker != null).Where(g => markerClicked.Id.Equals(g.marker.Id)).FirstOrDefault();
						ShowClusteredItems(markerClicked, cp.listGeoTags);
					}

                    // Cleared after ShowClusteredItems has set the flag, which it does at once
                    // when already on the UI thread. The camera move toward the members therefore
                    // fetches no new region until the next touch Down.
                    allowRegionChange = false;
					return;
				}

				// Handle selectable markers
				GeoPoint geoPointClicked = GetSelectedGeoPointFromMarker(markerClicked.Id);

				if (!string.IsNullOrEmpty(geoPointClicked.clickAction))
				{
					SelectMarker(geoPointClicked);
				}
				else
				{
					if (listGeoPoints != null && listGeoPoints.Count() > 0)
					{
						try
						{
							var nodeID = listGeoPoints.Where(g => g.marker != null).Where(g => markerClicked.Id.Equals(g.marker.Id)).FirstOrDefault().nodeID;

							INode nodeClicked = app.NodeStore.NodeWithID(nodeID);

							if (nodeClicked.HasTags() && nodeClicked.Tags.ContainsKey("Style.ShowInfoWindow") && nodeClicked.Tags["Style.ShowInfoWindow"] == "0")
							{
								NavigateToNode(nodeClicked.ID);
								return;
							}

						}
						catch { }

					}

					if (markerClicked.IsInfoWindowShown == false)
					{
						markerClicked.ShowInfoWindow();
					}
					else
					{
						markerClicked.HideInfoWindow();
					}
				}

				// Reached only for non-cluster markers, because the cluster branch returns early.
				lastMarkerClicked = markerClicked;
			}
			catch { }
		}

		public GeoPoint GetSelectedGeoPointFromMarker(string markerID)
		{
			// Matches on marker ID and skips points that have no marker; returns null when no
			// point matches.
			GeoPoint geoPoint = (GeoPoint)listGeoPoints.Where(g => g.marker != null).Where(g => markerID.Equals(g.marker.Id)).FirstOrDefault();
			return geoPoint;
		}

		public void SelectMarker(GeoPoint geoPointClicked, Node.GeoTag nodeGeoTag = null)
		{
			// Only the "Selectable" action swaps icons. An unselected point gets its selected icon
			// and becomes selectedGeoPoint, and a selected point is restored through
			// DeselectSelectedMarker. When the point has a ClickLinkUri, the node with the point's
			// own nodeID is opened.
			if (geoPointClicked != null && !string.IsNullOrEmpty(geoPointClicked.clickAction))
			{
				if (geoPointClicked != null)
				{
					if (geoPointClicked.clickAction == "Selectable")
					{
						if (geoPointClicked.iconSelected != null)
						{
							if (!geoPointClicked.isSelected)
							{
								try
								{
									if (geoPointClicked.marker != null)
									{
										// The icon change is posted to the UI thread because map
										// markers may only be changed there.
										activity.RunOnUiThread(() =>
										{
											geoPointClicked.marker.SetIcon(geoPointClicked.iconSelected);
										});
									}
								}
								catch { }

								geoPointClicked.isSelected = true;
								selectedGeoPoint = geoPointClicked;
							}
							else
							{
								DeselectSelectedMarker();
							}

							if (!string.IsNullOrEmpty(geoPointClicked.clickLinkUri))
							{
								INode node = listGeoPointNodes
									.ToList()
									.Where(n => n.ID == geoPointClicked.nodeID)
									.FirstOrDefault();

								if (node != null)
								{
									activity.RunOnUiThread(() =>
									{
										NavigationProcessor.StartNavigationIntent(node, activity);
									});
								}
							}
						}
					}

					// For any click action, a stored "key|value" is written to app.FormValues,
					// replacing any earlier value for that key; DeselectSelectedMarker removes it
					// again.
					if (!string.IsNullOrEmpty(geoPointClicked.clickFormValueKeyValue))
					{
						string[] splits = geoPointClicked.clickFormValueKeyValue.Split('|');
						string key = splits[0];
						string value = splits[1];
						app.FormValues[key] = value;
					}
				}
			}
		}

		public void DeselectSelectedMarker()
		{
			// Restores the normal icon, removes the form value key that the point set and clears
			// the selection. Does nothing when no point is selected.
			if (selectedGeoPoint != null)
			{
				try
				{
					if (selectedGeoPoint.marker != null)
					{
						selectedGeoPoint.marker.SetIcon(selectedGeoPoint.icon);
					}

					if (selectedGeoPoint.clickFormValueKeyValue != null)
					{
						string[] splits = selectedGeoPoint.clickFormValueKeyValue.Split('|');
						string key = splits[0];
						app.FormValues.Remove(key);
					}

					selectedGeoPoint.isSelected = false;
					selectedGeoPoint = null;
				}
				catch { }
			}
		}

		private void ShowClusteredItemsZoomed(Marker markerClicked, List<INode> _nodes)
		{
			markerClicked.Remove();

			listGeoPoints.Remove(listGeoPoints.Where(g => g.marker != null).Where(g => markerClicked.Id.Equals(g.marker.Id)).FirstOrDefault());
			listGeoPoints.AddRange(GenerateGeoPoints(true, _nodes.Where(n => n.Type == "Node.GeoTag").Skip(1).ToList()));

			activity.RunOnUiThread(() =>
			{
				_map.Clear();
			});

			activity.RunOnUiThread(() =>
			{
				var mapView = ChildFragmentManager.FindFragmentById(Resource.Id.map).View;
				var bounds = new LatLngBounds.Builder();

				listGeoPoints.ForEach((geoPoint) =>
				{
					bounds.Include(geoPoint.position);
				});

				// Make a bit of reduced space around the edges of the map
				float scale = activity.Resources.DisplayMetrics.Density;
				int padding = (int)(30 * scale + 0.5f);

				CameraUpdate cu = CameraUpdateFactory.NewLatLngBounds(bounds.Build(), padding);
				_map.AnimateCamera(cu);
                allowRegionChange = false;
			});

			listGeoPoints.ForEach(baseGeoPoint =>
			{
				if (baseGeoPoint != null)
				{
					activity.RunOnUiThread(() =>
					{
						if (baseGeoPoint.GetType() == typeof(GeoPointCluster))
						{
							GeoPointCluster clusterPoint = (GeoPointCluster)baseGeoPoint;
							CreateClusterMarker(clusterPoint);
						}
						else
						{
							GeoPoint geoPoint = (GeoPoint)baseGeoPoint;
							CreateMarker(geoPoint);
						}
					});

				}
			});

		}

		private void ShowClusteredItems(Marker markerClicked, List<INode> listNodes)
		{
			// Removes the tapped cluster marker and its point, then adds a GeoPoint and a marker
			// at index -1 for each member node. The camera then animates to fit only those
			// members.
			markerClicked.Remove();

			listGeoPoints.Remove(listGeoPoints.Where(g => g.marker != null).Where(g => markerClicked.Id.Equals(g.marker.Id)).FirstOrDefault());

			List<GeoPoint> listClusteredGeoPointsToShow = new List<GeoPoint>();
			listNodes.ForEach(node =>
			{
				GeoPoint geoPoint = CreateGeoPoint(-1, hideParentMarker, (Node.GeoTag)node);
				listClusteredGeoPointsToShow.Add(geoPoint);
				CreateMarker(geoPoint);
				listGeoPoints.Add(geoPoint);
			});

			activity.RunOnUiThread(() =>
			{
				var mapView = ChildFragmentManager.FindFragmentById(Resource.Id.map).View;
				var bounds = new LatLngBounds.Builder();

				listClusteredGeoPointsToShow.ForEach((geoPoint) =>
				{
					bounds.Include(geoPoint.position);
				});

				// Make a bit of reduced space around the edges of the map
				float scale = activity.Resources.DisplayMetrics.Density;
				// Converts 30 dp to pixels with rounding: at density 3, 90.5 becomes 90.
				int padding = (int)(30 * scale + 0.5f);

				CameraUpdate cu = CameraUpdateFactory.NewLatLngBounds(bounds.Build(), padding);
				_map.AnimateCamera(cu);
                allowRegionChange = true;
			});
		}

		void HandleInfoWindowClick(object sender, GoogleMap.InfoWindowClickEventArgs infoWindowClickEventArgs)
		{
			CircleOptions circleOptions = new CircleOptions();
			circleOptions.InvokeCenter(nodeLatLng);
			circleOptions.InvokeRadius(100);

			Marker markerClicked = infoWindowClickEventArgs.Marker;

			// Navigates to the node behind the tapped info window, unless that node is the
			// fragment's own node.
			string nodeID = string.Empty;
			if (listGeoPoints.Count > 0)
			{
				nodeID = listGeoPoints.Where(g => g.marker != null).Where(g => markerClicked.Id.Equals(g.marker.Id)).FirstOrDefault().nodeID;
			}

			if (nodeID != node.ID)
			{
				NavigateToNode(nodeID);
			}
		}

		public void NavigateToNode(string _nodeID)
		{
			try
			{
				// Looks the ID up in listGeoPointNodes. If that node has children in the
				// NodeStore, it opens the first child when that child is a Node.Link, and the node
				// itself otherwise. With no children, it opens a Node.Link in listGeoPointNodes
				// whose parent is the node. Unknown IDs and failures lead to no navigation.
				if (listGeoPointNodes != null)
				{
					int geoPointListCount = 0;
					var node = listGeoPointNodes
								.ToList()
								.Where(n => n.ID == _nodeID)
								.FirstOrDefault();

					if (node != null)
					{
						geoPointListCount = app.NodeStore.Children(node.ID)
																			.ToList()
																			.Count();
					}

					if (geoPointListCount > 0)
					{
						var childNode = app.NodeStore.Children(node.ID)
							.FirstOrDefault();

						if (childNode is Node.Link)
						{
							NavigationProcessor.StartNavigationIntent(childNode, Activity);
						}
						else
						{
							NavigationProcessor.StartNavigationIntent(node, Activity);
						}
					}
					else
					{
						// Open into {Node.Link} if there are no children
						var linkNode = listGeoPointNodes
							.ToList()
							.Where(childNode => (childNode.ParentID == node.ID) && (childNode is Core.Node.Link))
							.FirstOrDefault();

						if (linkNode != null)
						{
							NavigationProcessor.StartNavigationIntent(linkNode, Activity);
						}
					}
				}
			}
			catch { }

		}

		public void ConfigureRelocateMeButton()
		{
			btnRelocateMe = fragmentView.FindViewById(Resource.Id.btnMapRelocateMe) as ImageButton;
			btnRelocateMe.Visibility = ViewStates.Visible;
			btnRelocateMe.Click += new EventHandler(btnRelocateMe_Click);

		}

		public void btnRelocateMe_Click(object sender, EventArgs e)
		{
			LatLng latLng = null;
			// Centres the map at zoom 15 on the stored device location, falling back to the node's
			// position when either stored coordinate is exactly 0.
			if (app.LocationLatitude != 0 && app.LocationLongitude != 0)
			{
				latLng = new LatLng(app.LocationLatitude, app.LocationLongitude);
			}
			else
			{
				latLng = new LatLng(nodeGeoTag.Lat, nodeGeoTag.Long);
			}

			CameraUpdate update = CameraUpdateFactory.NewLatLngZoom(latLng, 15);
			_map.AnimateCamera(update);
		}

		public void ConfigureExpandMapButton()
		{
			btnExpandMap = fragmentView.FindViewById(Resource.Id.btnMapExpand) as ImageButton;

			// The click handler is added only when expansion is allowed, and the button is hidden
			// when Style.GeoTag.DisplayFullScreenButton is "0"; the two settings act
			// independently.
			if (!disableMapExpansion)
			{
				btnExpandMap.Click += new EventHandler(btnExpandMap_Click);
			}
			if (!showFullScreenButton)
			{
				btnExpandMap.Visibility = ViewStates.Gone;
			}
		}

		public void btnExpandMap_Click(object sender, EventArgs e)
		{
			ShowLargeMapActivity();
		}

		public void ConfigureNavigateButton()
		{
			btnNavigate = fragmentView.FindViewById(Resource.Id.btnGeoTagNavigate) as Button;

			// A hidden navigate button never gets a click handler.
			if (showNavigateButton)
			{
				btnNavigate.Click += new EventHandler(btnNavigate_Click);
			}
			else
			{
				btnNavigate.Visibility = ViewStates.Gone;

			}
		}

		public void btnNavigate_Click(object sender, EventArgs e)
		{
			string confirmationMessage = string.Empty;

			// A Style.Navigate.ConfirmationMessage tag makes a localised yes/no dialog guard the
			// navigation; without it, the directions app opens directly.
			if (nodeGeoTag != null && nodeGeoTag.HasTags() && nodeGeoTag.Tags.ContainsKey("Style.Navigate.ConfirmationMessage"))
			{
				confirmationMessage = nodeGeoTag.Tags["Style.Navigate.ConfirmationMessage"];
			}

			if (!string.IsNullOrEmpty(confirmationMessage))
			{
				Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(Activity);
				string title = app.Localisation.GetStringWithKey("AreYouSure");
				builder.SetTitle(title);
				builder.SetMessage(confirmationMessage);

				builder.SetPositiveButton(app.Localisation.GetStringWithKey("Yes"), (object btnConfirm, DialogClickEventArgs de) =>
				{
					OpenNavigateApp();
				});

				builder.SetNegativeButton(app.Localisation.GetStringWithKey("No"), (object btn, DialogClickEventArgs de) =>
				{
					AlertDialog dialog = (AlertDialog)btn;
					dialog.Dismiss();
				});

				builder.Show();

			}
			else
			{
				OpenNavigateApp();

			}
		}

		public void OpenNavigateApp()
		{
			try
			{
				// Directions need both stored coordinates to be non-zero, and the
				// invariant-culture format keeps a dot as the decimal separator in the URI.
				// Otherwise a dialog offers to open the system location settings.
				if (app.LocationLatitude != 0 && app.LocationLongitude != 0)
				{
					//Create the Intent for Navigation
					string geouri = string.Format(CultureInfo.InvariantCulture, "http://maps.google.com/maps?saddr={0},{1}&daddr={2},{3}", app.LocationLatitude, app.LocationLongitude, nodeGeoTag.Lat, nodeGeoTag.Long);
					Intent intent = new Intent(Android.Content.Intent.ActionView, Android.Net.Uri.Parse(geouri));
					Activity.StartActivity(intent);

				}
				else
				{
					Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(activity);
					builder.SetTitle(app.Localisation.GetStringWithKey("Information"));
					builder.SetMessage(app.Localisation.GetStringWithKey("LocationCannotBeEstablished"));

					builder.SetPositiveButton(app.Localisation.GetStringWithKey("OpenSettings"), delegate (object s, DialogClickEventArgs ea)
					{
						Intent intent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
						Activity.StartActivity(intent);

						AlertDialog dialog1 = (AlertDialog)s;
						dialog1.Dismiss();
					});
					builder.SetNegativeButton(app.Localisation.GetStringWithKey("Cancel"), delegate (object s, DialogClickEventArgs ea)
					{
						AlertDialog dialog = (AlertDialog)s;
						dialog.Dismiss();
					});

					builder.Show();
				}
			}
			catch { }

		}

		public override void UpdateContent(INode _node)
		{

		}

		public override void OnActivityCreated(Bundle bundle)
		{
			base.OnActivityCreated(bundle);
		}

		public override void OnDestroyView()
		{
			base.OnDestroyView();
		}

		public override void OnCreateContextMenu(IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
		{
			base.OnCreateContextMenu(menu, view, menuInfo);
		}

		public override void OnDestroy()
		{

			// Disposes every cached icon descriptor, empties the cache, clears the map and
			// detaches the button handlers. Removing a new EventHandler works because delegates
			// for the same instance method compare equal.
			try
			{
				if (IconBitmapDescriptorCache != null)
				{
					IconBitmapDescriptorCache.ForEach(d =>
					{
						if (d.Value != null)
						{
							d.Value.Dispose();
						}
					});

					IconBitmapDescriptorCache.Clear();
				}
			}
			catch { }

			if (_map != null)
			{
				_map.Clear();
			}

			if (btnNavigate != null)
			{
				btnNavigate.Click -= new EventHandler(btnNavigate_Click);
			}

			if (btnRelocateMe != null)
			{
				btnRelocateMe.Click -= new EventHandler(btnRelocateMe_Click);
			}

			if (btnExpandMap != null)
			{
				btnExpandMap.Click -= new EventHandler(btnExpandMap_Click);
			}

			GC.Collect();

			base.OnDestroy();
		}

		protected Android.Graphics.Bitmap AdjustImageByDensityDpi(Android.Graphics.Bitmap image, int mDpi)
		{
			// Scales the image from its own density to mDpi and divides by app.MapPinScaleFactor,
			// using integer maths with half-density rounding. A 100 px wide image at 160 dpi,
			// shown at 480 dpi with a factor of 2, gives (48000 + 80) / 160 = 300, then 300 / 2 =
			// 150 px.
			int bitmapDensity = image.Density;
			// Get the new size based on the displayDensityDpi
			int newWidth = ((image.Width * mDpi) + (bitmapDensity / 2)) / bitmapDensity / app.MapPinScaleFactor;
			int newHeight = ((image.Height * mDpi) + (bitmapDensity / 2)) / bitmapDensity / app.MapPinScaleFactor;

			var result = Android.Graphics.Bitmap.CreateScaledBitmap(image, newWidth, newHeight, true);
			result.Density = mDpi;

			return result;
		}

		private static string GetMarkerIconFilePath(INode geoTag, float _displayDensity)
		{
			// Returns the cached file path for the Style.Icon URL only when that file exists, so
			// icons not yet on disk fall back to the default markers.
			if (geoTag.Tags.ContainsKey("Style.Icon"))
			{
				string mapPinUrl = geoTag.Tags["Style.Icon"];

				string fullPath = BrowserViewHelper.GenerateCachedFilePath(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), mapPinUrl, ".png");
				FileInfo imageFile = new FileInfo(fullPath);

				if (imageFile.Exists)
				{
					return fullPath;
				}

				return null;
			}

			return null;
		}

		private static string GetMarkerSelectedIconFilePath(INode geoTag, float _displayDensity)
		{
			// Does the same lookup for the Style.Icon.Selected URL.
			if (geoTag.Tags.ContainsKey("Style.Icon.Selected"))
			{
				string mapPinUrl = geoTag.Tags["Style.Icon.Selected"];

				string fullPath = BrowserViewHelper.GenerateCachedFilePath(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), mapPinUrl, ".png");
				FileInfo imageFile = new FileInfo(fullPath);

				if (imageFile.Exists)
				{
					return fullPath;
				}

				return null;
			}

			return null;
		}

		/// <summary>
		/// Turns IOnMapReadyCallback into a .NET event: OnMapReady stores the map and raises
		/// MapReady, which SetUpMapIfNeeded handles.
		/// </summary>
		class MyOnMapReady : Java.Lang.Object, IOnMapReadyCallback
		{
			public GoogleMap Map { get; private set; }

			public event EventHandler MapReady;

			public void OnMapReady(GoogleMap googleMap)
			{
				Map = googleMap;
				MapReady?.Invoke(this, EventArgs.Empty);
			}
		}

	}
}
