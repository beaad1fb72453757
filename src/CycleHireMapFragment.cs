/*
 * Shows a node's geotag and its child geotags as markers on an embedded map, with optional
 * clustering, a path line, the user's location and reloading of points when the visible region
 * changes. OnCreateView reads the node's style tags and sizes the layout. OnResume asks the map
 * fragment for its map asynchronously, and the ready callback runs ConfigureMap, which fills
 * listGeoPointNodes and listGeoPoints, draws the markers and frames the camera. Camera moves,
 * marker clicks and server results later rebuild those lists, which are shared with the icon
 * cache. Map handlers are attached on resume and detached on pause, and touches pass through a
 * transparent overlay that also controls the parent scroll view.
 */
using Android.App;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Core.GeoLocation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Android.Locations;
using Android.Support.V4.Content;
using Android.Util;
using System.Threading.Tasks;

namespace Core
{

	/// <summary>
	/// Map fragment that also listens to touches on its own overlay and feeds a gesture detector.
	/// Its state lives in the fields below, and most methods read or replace listGeoPoints, so each
	/// marker drawn on the map should have its point in that list.
	/// </summary>
	public class CycleHireMapFragment : Browser_Base_Fragment, View.IOnTouchListener, GestureDetector.IOnGestureListener
    {
        public CoreApplication app;
        public Node.GeoTag nodeGeoTag;
        public ImageView imgView;
        public Button btnNavigate;
        public ImageButton btnRelocateMe, btnExpandMap;

	    /// <summary>
	    /// Height in pixels passed to newInstance. It is multiplied by mapHeight to size both the
	    /// map container and the map view.
	    /// </summary>
	    private float activityHeightPx;

		private GoogleMap _map = null;
		private SupportMapFragment _mapFragment = null;
      
        private LatLng nodeLatLng;
        
        private string parentMarkerId;

        public bool showUserLocation = false;
        private bool isFullScreen = false;
        public bool hideParentMarker = false;
        public bool excludeParentNode = false;

        /// <summary>
        /// When non-empty, user-driven camera moves send a request for the geotags in view. It also
        /// decides whether PopulateNodeAndGeoPointLists keeps the initial snapshot that ResetMap
        /// restores.
        /// </summary>
        public string regionChangePartUri = string.Empty;
        public string regionChangeMessage = string.Empty;
        public bool useClustering = false;
        /// <summary>
        /// Set from each camera change before a region request, then passed to the clusterer when
        /// those results are clustered.
        /// </summary>
        public float currentZoomLevel = 12f;
        public bool markersGetContextData = true;
        /// <summary>
        /// Keyed by resource name or file path, so each icon is built once and reused across
        /// redraws. Entries are disposed in OnDestroy.
        /// </summary>
        private IDictionary<string, BitmapDescriptor> _dictIconBitmapDescriptorCache = new Dictionary<string, BitmapDescriptor>();
        /// <summary>
        /// Stays false until the first CameraChange event, so the first camera move after loading,
        /// such as the initial framing, sends no region request.
        /// </summary>
        public bool cameraHasChangedOnLoad = false;
        private double clusteringDensityCalibration = 1;
        /// <summary>
        /// Gate on region requests. A touch-down and ShowClusteredItems set it to true. ResetMap,
        /// cluster clicks and ShowClusteredItemsZoomed set it to false, so camera moves made by
        /// code do not reload points.
        /// </summary>
        public bool allowRegionChange = true;
        int maxClusters = 10;
        /// <summary>
        /// With clustering on, node lists longer than this are clustered, and shorter ones get one
        /// marker per node.
        /// </summary>
        int maxGeoPointsToRender = 50;
        public CoreListFragment parentListFragment = null;
        /// <summary>
        /// The value 1 keeps the default 50 px padding when framing several points. Any other value
        /// replaces that padding with a width-based one in PanMapOutForMultiplePoints.
        /// </summary>
        double autoZoomCalibration = 1;
        /// <summary>
        /// Fraction of activityHeightPx used for the map, read from Style.Cell.Height. For example,
        /// 0.5 with a 1600 px activity gives an 800 px container.
        /// </summary>
        double mapHeight = 1;

        bool showNavigateButton = true;
        bool showFullScreenButton = true;

        public List<INode> listGeoPointNodes;
        /// <summary>
        /// Holds GeoPoint and GeoPointCluster entries. Click and info-window handlers find a point
        /// by comparing its stored marker's Id, so a marker drawn without a matching entry here
        /// cannot be resolved.
        /// </summary>
        public List<BaseGeoPoint> listGeoPoints;

        GestureDetector _gestureDetector;
        CycleHireActivity activity;
        /// <summary>
        /// The point whose marker shows its selected icon. CreateMarker reapplies that icon on
        /// redraw, and the navigate button uses this point's position as the destination when it is
        /// set.
        /// </summary>
        public GeoPoint selectedGeoPoint;

        /// <summary>
        /// Snapshot of the first node and point lists. It is filled only when regionChangePartUri
        /// is set, and ResetMap restores the map from it.
        /// </summary>
        public List<INode> listInitialGeoPointNodes;
        public List<BaseGeoPoint> listInitialGeoPoints;

        public string nodeID;

        /// <summary>
        /// True while GetMapAsync is pending, so a second OnResume before the callback does not
        /// request the map again.
        /// </summary>
        bool _gettingMap;

        /// <summary>
        /// Marker from the previous non-cluster click. Clicking the same marker again clears this
        /// field instead of handling the click a second time.
        /// </summary>
        public Marker lastMarkerClicked = null;

        /// <summary>
        /// Region request IDs in the order they were sent. A response is drawn only when its ID is
        /// the last one here, so slower, older responses are dropped.
        /// </summary>
        public List<string> listRegionChangeRequestTracker;

        public Marker currentLocationMarker;

        /// <summary>
        /// When set, touch handling stops this scroll view from taking drags that start over the
        /// map.
        /// </summary>
        public ScrollView parentScrollView = null;

        /// <summary>
        /// Set by AnimateCameraToLatLon. AddRegionChangedNodes selects this node's marker after the
        /// next region results and then clears the field.
        /// </summary>
        private Node.GeoTag nodeGeoTagToSelect;

        public IDictionary<string, BitmapDescriptor> IconBitmapDescriptorCache
        {
            get { return _dictIconBitmapDescriptorCache; }
        }


        /// <summary>
        /// Fields set here are not restored by the framework. OnSaveInstanceState stores the node
        /// ID and tag name so OnCreateView can reload them after the fragment is re-created.
        /// </summary>
        public static CycleHireMapFragment newInstance(INode _node, string _tagName, float _activityHeightPx)
        {
            return new CycleHireMapFragment { node = _node, tagName = _tagName, activityHeightPx = _activityHeightPx };
        }

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);
            // The host must be a CycleHireActivity, or this cast throws InvalidCastException. Its
            // slider, context view and density are used throughout the fragment.
            this.activity = (CycleHireActivity)context;
        }

        public override void OnSaveInstanceState(Bundle savedInstanceState)
        {
            // OnCreateView reads these keys back when node or tagName is null after re-creation.
            savedInstanceState.PutString("nodeID", node.ID);
            savedInstanceState.PutString("tagName", tagName);

            if (node.HasTags() && node.Tags.ContainsKey("nodeJSON"))
            {
                savedInstanceState.PutString("nodeJSON", node.Tags["nodeJSON"]);
            }
            
            base.OnSaveInstanceState(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
        {
            // Any exception during setup is caught and ignored, and fragmentView is still
            // returned, possibly only partly configured. If the node is not a Node.GeoTag,
            // nodeGeoTag is null and the next use of it throws, so the rest of setup is skipped.
            try
            {
                app = (CoreApplication)Activity.Application;

                if (node == null)
                {
					// After re-creation node is null, so it is looked up in the node store by the
					// ID saved in OnSaveInstanceState.
					node = app.NodeStore.NodeWithID(bundle.GetString("nodeID"));
				}

                if (tagName == null)
                {
                    tagName = bundle.GetString("tagName");
                }

                nodeGeoTag = node as Node.GeoTag;

                nodeLatLng = new LatLng(nodeGeoTag.Lat, nodeGeoTag.Long);
                
                // Most style tags act by presence alone. The numeric ones are parsed with the
                // invariant culture, and a failed TryParse sets the field to 0. For example,
                // unparsable text for AutoZoomCalibration gives 0, which is not 1, so the framing
                // padding becomes minus the full map width.
                if (nodeGeoTag.Tags != null)
                {

                    if (nodeGeoTag.Tags.ContainsKey("GeoTag.RegionChangeUri"))
                    {
                        regionChangePartUri = nodeGeoTag.Tags["GeoTag.RegionChangeUri"];
                    }

                    if (nodeGeoTag.Tags.ContainsKey("GeoTag.RegionChangeMessage"))
                    {
                        regionChangeMessage = nodeGeoTag.Tags["GeoTag.RegionChangeMessage"];
                    }

                    if (nodeGeoTag.Tags.ContainsKey("Style.GeoTag.Cluster"))
                    {
                        useClustering = true;
                    }

                    if (nodeGeoTag.Tags.ContainsKey("Style.GeoTag.ClusteringDensityCalibration"))
                    {
                        double.TryParse(nodeGeoTag.Tags["Style.GeoTag.ClusteringDensityCalibration"], NumberStyles.Any, CultureInfo.InvariantCulture, out clusteringDensityCalibration);
                    }

                    if (nodeGeoTag.Tags.ContainsKey("Style.GeoTag.AutoZoomCalibration"))
                    {
                        double.TryParse(nodeGeoTag.Tags["Style.GeoTag.AutoZoomCalibration"], NumberStyles.Any, CultureInfo.InvariantCulture, out autoZoomCalibration);
                    }

                    if (nodeGeoTag.Tags.ContainsKey("Style.Cell.Height"))
                    {
                        double.TryParse(nodeGeoTag.Tags["Style.Cell.Height"], NumberStyles.Any, CultureInfo.InvariantCulture, out mapHeight);
                    }

                    if (nodeGeoTag.Tags.ContainsKey("Style.DisableExpansion"))
                    {
                        showFullScreenButton = false;
                    }

                    if (nodeGeoTag.Tags.ContainsKey("Style.DisableNavigate"))
                    {
                        showNavigateButton = false;
                    }

                    if (nodeGeoTag.Tags.ContainsKey("Style.GeoTag.HideParentPoint"))
                    {
                        hideParentMarker = true;
                    }

                    if (nodeGeoTag.Tags.ContainsKey("Style.Icon.Hide"))
                    {
                        excludeParentNode = true;
                    }

                    if (nodeGeoTag.Tags.ContainsKey("Style.GeoTag.ShowUserLocation"))
                    {
                        showUserLocation = true;
                    }
                }
                
                // Created before any map work, because HandleRegionChange appends to it on every
                // region request.
                listRegionChangeRequestTracker = new List<string>();
                                
                fragmentView = inflater.Inflate(Resource.Layout.cyclehiremapfragment, container, false);                              
                
				// Needs the inflated fragmentView. It sets _mapFragment, which the layout code
				// below and SetUpMapIfNeeded both use.
				InitMapFragment();

                //Navigate button
                if (showNavigateButton)
                {
                    ConfigureNavigateButton();
                }
                else
                {
                    // This local hides the btnNavigate field, which stays null.
                    // PopulateNodeAndGeoPointLists touches the field only when showNavigateButton
                    // is true.
                    Button btnNavigate = fragmentView.FindViewById(Resource.Id.btnNavigate) as Button;
                    btnNavigate.Visibility = ViewStates.Gone;
                }

                if (!showFullScreenButton)
                {
                    //Expand map button
                    ImageButton imageButtonExpandMap = fragmentView.FindViewById(Resource.Id.imagebutton_expandmap) as ImageButton;
                    imageButtonExpandMap.Visibility = ViewStates.Gone;
                }

                //Relocate me button
                if (showUserLocation)
                {
                    ConfigureRelocateMeButton();
                }
                
                //add the node to the view
                FragmentViewTag tag = new FragmentViewTag(node, tagName);
                // View.Tag takes a Java object, so the managed tag is wrapped before it is stored.
                fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(tag);

                // Create our Transparent Gesture Overlay View
                FrameLayout mapFrameLayout = fragmentView.FindViewById(Resource.Id.map_frame) as FrameLayout;
                
                // The transparent layer sits on top of the map inside map_frame and sees touches
                // first. OnTouch leaves down, move and up events unconsumed so the map underneath
                // can still pan and zoom.
                FrameLayout transparentFrameLayout = new FrameLayout(Activity);
                transparentFrameLayout.SetBackgroundColor(Resources.GetColor(Resource.Color.mashtranparent));
                mapFrameLayout.AddView(transparentFrameLayout, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
                transparentFrameLayout.SetOnTouchListener(this);

	            // For example, activityHeightPx 2000 and mapHeight 0.5 give 1000.
	            var mapHeightPx = (int) (activityHeightPx*mapHeight);

				// Resize the top section to take into account the height of the actionbar
                var latestDisplayMetrics = activity.Resources.DisplayMetrics;
                // Converts 56 dp to pixels with rounding. At density 3 this is 168.5, truncated to
                // 168.
                int heightOffset = (int)(56f * latestDisplayMetrics.Density + 0.5f);

				ViewGroup.LayoutParams lp = _mapFragment.View.LayoutParameters;

                // Continuing the example, 1000 - 168 - 100 = 732 px for the map view, while
                // InitMapFragment gives the container the full 1000 px.
                lp.Height = mapHeightPx - heightOffset - 100;

				_mapFragment.View.LayoutParameters = lp;

				// Only show the expand setting if we are not in FullScreenMap
                if (!isFullScreen)
                {
                    ConfigureExpandMapButton();
                }

                // Fed from OnTouch. Every listener method returns false or does nothing, so the
                // detector consumes no events.
                _gestureDetector = new GestureDetector(this);

            }
            catch
            {
                
            }
            return fragmentView;
        }
        
        /// <summary>
        /// On the first resume _map is null: SetUpMapIfNeeded starts the async fetch, and
        /// ConfigureMap attaches the handlers itself. On later resumes the map already exists, and
        /// the handlers that OnPause removed are attached again here.
        /// </summary>
        public override void OnResume()
        {
			base.OnResume();

			// Get the map if we don't already have it
            SetUpMapIfNeeded();

			// If we have the map we can proceed to configure it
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
                // The handlers are removed so the next resume does not subscribe them twice. The
                // my-location layer is turned off while paused and turned back on by
                // AddLocationAndClickHandlers.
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
            catch
            {

            }
		}

        /// <summary>
        /// Removes the previous marker first, so this method leaves at most one current-location
        /// marker. The position comes from the application's stored location, and the icon is
        /// cached under the key currentlocation.
        /// </summary>
        public void AddCurrentLocationMarker()
        {
            if (_map != null)
            {
                if (currentLocationMarker != null)
                {
                    currentLocationMarker.Remove();
                }

                 BitmapDescriptor icon = GetBitmapDescriptor("res", "currentlocation", Resource.Drawable.currentlocationmapitem);

                currentLocationMarker =  _map.AddMarker(new MarkerOptions()
                    .SetTitle("title")
                    .SetSnippet("snippet")
                    .SetPosition(new LatLng(app.LocationLatitude, app.LocationLongitude))
                    .SetIcon(icon));
            }
        }

        /// <summary>
        /// Clears the selection and every map object, then redraws from the initial snapshot. The
        /// initial points are copied with ToList, so points added later to listGeoPoints do not
        /// enter the snapshot.
        /// </summary>
        public void ResetMap()
        {
            DeselectSelectedMarker();
            _map.Clear();
            listGeoPointNodes = listInitialGeoPointNodes;
            listGeoPoints = listInitialGeoPoints.ToList();

            AddMarkersToMap();
            // Set before reframing, so the camera move below sends no region request. The next
            // touch-down turns requests back on.
            allowRegionChange = false;

            if (listGeoPointNodes.Count() == 1)
            {
                PanMapOutForSinglePoint();
            }
            else
            {
                PanMapOutForMultiplePoints();
            }

        }

	    public void ShowLargeMapActivity()
		{
		    // Only the node ID is passed. The full-screen activity looks up the node itself.
		    Intent i = new Intent(Activity, typeof(MapActivity_Clustering));
		    i.PutExtra("nodeID", node.ID);

		    // ActivityOptions scale-up needs API level 16. Older devices start the activity
		    // without the animation, which otherwise grows from this fragment's view bounds.
		    if ((int) Android.OS.Build.VERSION.SdkInt >= 16)
		    {
		        View view = fragmentView;
		        ActivityOptions options = ActivityOptions.MakeScaleUpAnimation(view, 0, 0, view.Width, view.Height);
		        activity.StartActivity(i, options.ToBundle());
		    }
		    else
		    {
		        activity.StartActivity(i);
		    }
		}

		void MapLongClick(object sender, GoogleMap.MapLongClickEventArgs eventArgs)
		{
			
        }

		/// <summary>
		/// Every touch event, moves included, first closes the context view or the slider through
		/// HandleMapClick, then goes to the gesture detector.
		/// </summary>
		public bool OnTouch(View v, MotionEvent e)
		{
		    HandleMapClick();
		    this._gestureDetector.OnTouchEvent(e);
			var action = e.Action;
			switch (action)
			{
				// Lifting the finger gives scroll control back to the parent scroll view.
				case MotionEventActions.Up:
                    if(parentScrollView != null)
					    parentScrollView.RequestDisallowInterceptTouchEvent(false);
					return false; // pass this action to the map underneath

				// While dragging, the parent scroll view is kept from intercepting, so the drag
				// pans the map instead of scrolling the page.
				case MotionEventActions.Move:
				    if(parentScrollView != null)
                        parentScrollView.RequestDisallowInterceptTouchEvent(true);
					return false; // pass this action to the map underneath

				case MotionEventActions.Down:
				    // A touch-down marks the camera moves that follow as user-driven, so region
				    // requests can fire again.
				    allowRegionChange = true;
				    if (parentScrollView != null)
				    {
				        parentScrollView.RequestDisallowInterceptTouchEvent(true);
				    }
				    return false; // pass this action to the map underneath

				// Other actions, such as cancel, are reported as consumed by the overlay.
				default:
					return true;
			}
		}

		/// <summary>
		/// All gesture callbacks return false or do nothing. The detector is needed only because
		/// GestureDetector requires a listener.
		/// </summary>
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

		/// <summary>
		/// The container gets the full activityHeightPx * mapHeight, and OnCreateView later shrinks
		/// the map view inside it. The map fragment is looked up among this fragment's child
		/// fragments, so the inflated layout must declare it with the id map.
		/// </summary>
		public void InitMapFragment()
		{
			FrameLayout mapContainerFrameLayout = fragmentView.FindViewById(Resource.Id.map_frame) as FrameLayout;
			mapContainerFrameLayout.LayoutParameters.Height = (int)(activityHeightPx * mapHeight);
			mapContainerFrameLayout.Invalidate();
			_mapFragment = ChildFragmentManager.FindFragmentById(Resource.Id.map) as SupportMapFragment;

		}

        /// <summary>
        /// Runs once, from the map-ready callback, because _map is set before it and
        /// SetUpMapIfNeeded returns early afterwards. The lists are built before markers are drawn,
        /// and markers are drawn before the camera is framed.
        /// </summary>
        void ConfigureMap()
        {
            listGeoPointNodes = new List<INode>();
            listGeoPoints = new List<BaseGeoPoint>();

	        PopulateNodeAndGeoPointLists(nodeGeoTag);
			
			// Check if we still don't have any valid geoPoints to render
			// If we are dealing with a region change then this is expected, however, if we are not then this is unexpected situation     
			if (listGeoPoints.Count == 0)
			{
				// With nothing to draw, the camera goes to the user's location, or to the node's
				// own position when no location is known.
				MoveCameraToUserLocation();
				
			}

	        AddMarkersToMap();

		    ShowPath();

		    // The framing method is chosen by node count, not point count. For example, a parent
		    // with one child gives two nodes and uses the multiple-points framing.
		    if (listGeoPointNodes.Count() == 1)
		    {
		        PanMapOutForSinglePoint();
		    }
		    else
		    {
		        PanMapOutForMultiplePoints();
		    }

            // Subscribed once, with the map. It sends a region request only after the first camera
            // change, when a region URI is set, the device is connected and allowRegionChange is
            // true.
            _map.CameraChange += (sender, e) =>
	        {
	            if (cameraHasChangedOnLoad && !string.IsNullOrEmpty(regionChangePartUri) &&
	                Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connected && allowRegionChange)
		        {
		           HandleRegionChange(sender, e, regionChangePartUri);
		        }
		        cameraHasChangedOnLoad = true;
	        };

		    AddLocationAndClickHandlers();

        }

		/// <summary>
		/// Paired with the removal in OnPause. Calling this twice without a pause in between would
		/// subscribe each handler twice.
		/// </summary>
		private void AddLocationAndClickHandlers()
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
					    var coarseLocationPermissionCheck = ContextCompat.CheckSelfPermission(Activity, Android.Manifest.Permission.AccessCoarseLocation); 
						var fineLocationPermissionCheck = ContextCompat.CheckSelfPermission(Activity, Android.Manifest.Permission.AccessFineLocation);
						// The my-location layer is enabled only when both coarse and fine location
						// permissions are granted. Otherwise it stays off and no prompt is shown.
						if (coarseLocationPermissionCheck == Android.Content.PM.Permission.Granted && fineLocationPermissionCheck == Android.Content.PM.Permission.Granted)
						{
							_map.MyLocationEnabled = true;
							//Manually added button to prevent Google Services from automatically relocating upon star sign
							_map.UiSettings.MyLocationButtonEnabled = false;
						}
					}
				}
			}
			catch
			{
				
			}
		}

		void SetUpMapIfNeeded()
		{
			try
			{
				// Do a null check to confirm that we have not already instantiated the map.
				if (_map != null)
                {
                    return;
                }

                // GetMapAsync calls back later. Without this flag, a resume before the callback
                // would request the map again and run ConfigureMap twice.
                if (_gettingMap)
                {
                    return;
                }

                var mapReady = new MyOnMapReady();
				mapReady.MapReady += (sender, args) =>
				{
				    var mapReadySender = (MyOnMapReady) sender;
					_map = mapReadySender.Map;
					ConfigureMap();
					_gettingMap = false;
				};

				// The flag is set before the request. If _mapFragment is null, no request is sent
				// and the flag stays true, so later calls return early.
				_gettingMap = true;

				if (_mapFragment != null)
				{
				    _mapFragment.GetMapAsync(mapReady);
				}
			}
			catch
			{
				
			}
			}
		/// <summary>
		/// Adapter that turns the Java map-ready callback into a C# event. Map is stored before the
		/// event fires, so handlers read it from the sender.
		/// </summary>
		class MyOnMapReady : Java.Lang.Object, IOnMapReadyCallback
		{
			public GoogleMap Map { get; private set; }

			public event EventHandler MapReady;

			public void OnMapReady(GoogleMap googleMap)
			{
				Map = googleMap;
				var handler = MapReady;
				if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
			}
		}

        public void HandleRegionChange(object sender, GoogleMap.CameraChangeEventArgs e, string regionChangePartUri)
        {
			// Stored so that clustering of the coming results uses the zoom at which they were
			// requested.
			this.currentZoomLevel = e.Position.Zoom;

            LatLng visibleLatLng = new LatLng(e.Position.Target.Latitude,e.Position.Target.Longitude);

            VisibleRegion visibleBounds = _map.Projection.VisibleRegion;
            LatLngBounds latLonBounds = visibleBounds.LatLngBounds;

            double farLeftLat = visibleBounds.FarLeft.Latitude;
            double farLeftLon = visibleBounds.FarLeft.Longitude;
            double farRightLat = visibleBounds.FarRight.Latitude;
            double farRightLon = visibleBounds.FarRight.Longitude;

            // DistanceFrom returns kilometres; multiplying by 1000 and halving gives half the
            // width of the view's top edge in metres. For example, a 4 km wide view sends 2000.
            float diagonalDistanceKM = (float)((DistanceFrom(farLeftLat, farLeftLon, farRightLat, farRightLon, 'K') * 1000)/2);

            // Each request gets a new GUID, recorded in order so the response callback can tell
            // whether a newer request has been sent since.
            string regionChangedRequestID = System.Guid.NewGuid().ToString();
            listRegionChangeRequestTracker.Add(regionChangedRequestID);

            Communications.GetRegionChangedGeoTags(activity, regionChangePartUri, visibleLatLng.Latitude, visibleLatLng.Longitude, diagonalDistanceKM, (nodes) =>
            {
                // The first returned node's tags set the clustering calibration. This runs for
                // every response, including those dropped by the check below, and resets the value
                // to 1 when the tag is absent.
                if (nodes.FirstOrDefault().Tags != null && nodes.FirstOrDefault().Tags.ContainsKey("Style.GeoTag.ClusteringDensityCalibration"))
                {
                    double.TryParse(nodes.FirstOrDefault().Tags["Style.GeoTag.ClusteringDensityCalibration"], NumberStyles.Any, CultureInfo.InvariantCulture, out this.clusteringDensityCalibration);
                }
                else
                {
                    this.clusteringDensityCalibration = 1;
                }

                // Only the most recent request's response is shown, so quick successive camera
                // moves draw only the last result.
                if (regionChangedRequestID == listRegionChangeRequestTracker.LastOrDefault())
                {
                    if (!string.IsNullOrEmpty(regionChangeMessage))
                    {
                        activity.RunOnUiThread(() =>
                        {
                            Android.Widget.Toast.MakeText((Context)this.activity, this.regionChangeMessage, Android.Widget.ToastLength.Short).Show();
                        });
                    }

                    Task task = new Task(async () =>
                    {
                        await AddRegionChangedNodes(nodes);
                    });

                    task.Start();
                }
            }, () => { });
        }
        /// <summary>
        /// The whole body runs on the UI thread through RunOnUiThread. Task.Run only posts that
        /// work, so awaiting this task finishes once the work is posted, not once it has run.
        /// </summary>
        public async Task AddRegionChangedNodes(IEnumerable<INode> _nodes)
        {
            await Task.Run(() => activity.RunOnUiThread(() =>
            {
                try
                {
                    // Responses with one node or none leave the markers as they are. Only the
                    // pending selection below is still applied.
                    if (_nodes.Count() > 1)
                    {
                        if (listGeoPoints != null)
                        {
                            // Old points are detached from their markers. Clusters that are not in
                            // the initial snapshot lose their node lists, while clusters in the
                            // snapshot keep theirs for ResetMap.
                            listGeoPoints.ForEach(p =>
                            {
                                p.marker = null;

                                if (p.GetType() == typeof(GeoPointCluster) && !listInitialGeoPoints.Contains(p))
                                {
                                    GeoPointCluster cluster = (GeoPointCluster)p;
                                    cluster.listGeoTags = null;
                                }
                            });
                        }

                        listGeoPoints = new List<BaseGeoPoint>();
                        listGeoPointNodes = new List<INode>();
                        listGeoPointNodes.AddRange(_nodes);

                        if (!useClustering)
                        {
                            // Skip(1) leaves the first geotag of the response undrawn; its tags
                            // supplied the clustering calibration in HandleRegionChange.
                            listGeoPoints.AddRange(listGeoPointNodes.Where(n => n.Type == "Node.GeoTag").Skip(1).Select(n => (BaseGeoPoint)CreateGeoPoint(-1, true, (Node.GeoTag)n)));
                        }
                        else if (listGeoPointNodes.Count() > maxGeoPointsToRender)
                        {
                            listGeoPoints.AddRange(GenerateClusteredGeoPoints(listGeoPointNodes.Where(n => n.Type == "Node.GeoTag").Skip(1).ToList(), currentZoomLevel));
                        }
                        else
                        {
                            listGeoPoints.AddRange(listGeoPointNodes.Where(n => n.Type == "Node.GeoTag").Skip(1).Select(n => (BaseGeoPoint)CreateGeoPoint(-1, true, (Node.GeoTag)n)));
                        }

                        // This code already runs on the UI thread, so this action runs at once,
                        // and the map is cleared before the new markers are added.
                        activity.RunOnUiThread(() =>
                        {
                            _map.Clear();
                        });


                        List<Marker> listMarkersToAnimate = new List<Marker>();
                        listGeoPoints.ForEach(baseGeoPoint =>
                        {
                            if (baseGeoPoint != null)
                            {
                                activity.RunOnUiThread(() =>
                                {
                                    if (baseGeoPoint.GetType() == typeof(GeoPointCluster))
                                    {
                                        GeoPointCluster clusterPoint = (GeoPointCluster)baseGeoPoint;
                                        Marker marker = CreateClusterMarker(clusterPoint);

                                    }
                                    else
                                    {
                                        GeoPoint geoPoint = (GeoPoint)baseGeoPoint;
                                        Marker markerToAdd = CreateMarker(geoPoint, true);


                                        // Created hidden, then shown at once and bounced, which
                                        // drops in each new marker without the timer that
                                        // AddMarkersToMap uses.
                                        markerToAdd.Visible = true;
                                        BounceMarker(markerToAdd);
                                    }
                                });

                            }
                        });
                    }

                    // Applied only after the markers exist, so the selected icon can be set. If
                    // the node is not among the results, the lookup gives null and SelectMarker
                    // only closes the slider.
                    if (nodeGeoTagToSelect != null)
                    {
                        GeoPoint geoPoint = GetSelectedGeoPointFromNodeID(nodeGeoTagToSelect);
                        SelectMarker(geoPoint, nodeGeoTagToSelect);
                        nodeGeoTagToSelect = null;
                    }
                }
                catch
                {

                }

                GC.Collect();
            }));
        }

        #region Utility

        // Haversine formula
        public double DistanceFrom(double lat1, double lon1, double lat2, double lon2, char unit = 'K')
        {
            double rlat1 = Math.PI * lat1 / 180;
            double rlat2 = Math.PI * lat2 / 180;
            double theta = lon1 - lon2;
            double rtheta = Math.PI * theta / 180;
            // Spherical law of cosines: this gives the cosine of the central angle between the two
            // points, with rtheta the longitude difference in radians.
            double dist =
                Math.Sin(rlat1) * Math.Sin(rlat2) + Math.Cos(rlat1) *
                Math.Cos(rlat2) * Math.Cos(rtheta);
            // The angle is turned into degrees. Each degree is 60 nautical miles, and multiplying
            // by 1.1515 gives statute miles.
            dist = Math.Acos(dist);
            dist = dist * 180 / Math.PI;
            dist = dist * 60 * 1.1515;

            // For example, two points on the equator at longitudes 0 and 1 are 1 degree apart,
            // about 69.09 miles; 'K' returns about 111.19 and 'N' about 60.0. Any other unit
            // letter returns miles.
            switch (unit)
            {
                case 'K': //Kilometers -> default
                    return dist * 1.609344;
                case 'N': //Nautical Miles 
                    return dist * 0.8684;
                case 'M': //Miles
                    return dist;
                default:
                    return dist;
            }
        }

        #endregion
		
		/// <summary>
		/// Rebuilds both lists in place. ConfigureMap calls it once with the fragment's own node,
		/// and the navigate button's visibility is set from the result.
		/// </summary>
		public void PopulateNodeAndGeoPointLists(INode nodeGeoTag)
		{
			listGeoPointNodes.Clear();
			listGeoPoints.Clear();

			// The parent goes first, so GenerateGeoPoints gives it the index-0 icon. With
			// excludeParentNode set, the first child gets that treatment instead.
			if (!excludeParentNode)
			{
				listGeoPointNodes.Add(nodeGeoTag);
			}

			// Only children of type Node.GeoTag are added, ordered by SortOrder; that order is
			// also the order ShowPath draws the line in.
			listGeoPointNodes.AddRange(((CoreApplication)activity.Application).NodeStore.Children(nodeGeoTag.ID, "Node.GeoTag").OrderBy(node => node.SortOrder).ToList());

			if (!useClustering)
            {
                listGeoPoints.AddRange(GenerateGeoPoints(hideParentMarker, listGeoPointNodes));
            }
            else if (listGeoPointNodes.Count() > maxGeoPointsToRender)
            {
                // Skip drops the parent when it was included, so in clustering mode the parent
                // gets no point or marker of its own.
                listGeoPoints.AddRange(GenerateClusteredGeoPoints(listGeoPointNodes.Where(n => n.Type == "Node.GeoTag").Skip(excludeParentNode ? 0 : 1).ToList()));
            }
            else
            {
                listGeoPoints.AddRange(listGeoPointNodes.Where(n => n.Type == "Node.GeoTag").Skip(excludeParentNode ? 0 : 1).Select(n => (BaseGeoPoint)CreateGeoPoint(-1, true, (Node.GeoTag)n)));
            }

            // Kept only when region changes are enabled, because only then can the lists be
            // replaced and later need ResetMap.
            if (!string.IsNullOrEmpty(regionChangePartUri))
        {
                listInitialGeoPointNodes = new List<INode>();
                listInitialGeoPoints = new List<BaseGeoPoint>();

                listInitialGeoPointNodes.AddRange(listGeoPointNodes);
                listInitialGeoPoints.AddRange(listGeoPoints);
        }

            if (showNavigateButton)
            {
                // The navigate button appears only when exactly one point is shown. With several
                // points there is no single destination.
                if (listGeoPoints.Count == 1)
                {
                    btnNavigate.Visibility = ViewStates.Visible;
                }
                else
                {
                    btnNavigate.Visibility = ViewStates.Gone;
                }
            }
		}
        

        /// <summary>
        /// Each zoom value is truncated to an int for the clusterer; for example, 12.7 becomes 12.
        /// Every node passed in must be a Node.GeoTag, because the loop below casts each one.
        /// </summary>
        public List<BaseGeoPoint> GenerateClusteredGeoPoints(List<INode> listGeoPointNodes, float zoom = 12)
        {
            GeoTagClusterer init = new GeoTagClusterer();

            List<Point> listPoints = new List<Point>();

            foreach (Node.GeoTag node in listGeoPointNodes)
            {
                Point p = new Point(node);
                listPoints.Add(p);
            }

            List<ClusterPoint> ret = init.Cluster(listPoints, (int)zoom);

            List<BaseGeoPoint> listGeoPoints = new List<BaseGeoPoint>();

            foreach (ClusterPoint clusterPoint in ret)
            {
                List<INode> listGeoTags = new List<INode>();
                clusterPoint.PointsInCluster.ForEach(
                _point =>
                {
                    // Each clustered point is mapped back to its node by ID. With duplicate IDs,
                    // the first matching node is used.
                    listGeoTags.Add(listGeoPointNodes.Where(n => n.ID == _point.Id).FirstOrDefault());

                });

                BitmapDescriptor icon = null;

                // The icon is picked from the cluster size: 2 to 10 each have their own image,
                // then bands of ten up to 100plus. For example, 7 gives map_cluster_marker_7 and
                // 15 gives 10plus. A size of 0 or 1 leaves icon null.
                if (listGeoTags.Count == 2)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_2", Resource.Drawable.map_cluster_marker_2);
                }
                else if (listGeoTags.Count == 3)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_3", Resource.Drawable.map_cluster_marker_3);
                }
                else if (listGeoTags.Count == 4)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_4", Resource.Drawable.map_cluster_marker_4);
                }
                else if (listGeoTags.Count == 5)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_5", Resource.Drawable.map_cluster_marker_5);
                }
                else if (listGeoTags.Count == 6)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_6", Resource.Drawable.map_cluster_marker_6);
                }
                else if (listGeoTags.Count == 7)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_7", Resource.Drawable.map_cluster_marker_7);
                }
                else if (listGeoTags.Count == 8)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_8", Resource.Drawable.map_cluster_marker_8);
                }
                else if (listGeoTags.Count == 9)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_9", Resource.Drawable.map_cluster_marker_9);
                }
                else if (listGeoTags.Count == 10)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_10", Resource.Drawable.map_cluster_marker_10);
                }
                else if (listGeoTags.Count > 10 && listGeoTags.Count < 20)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_10plus", Resource.Drawable.map_cluster_marker_10plus);
                }
                else if (listGeoTags.Count >= 20 && listGeoTags.Count < 30)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_20plus", Resource.Drawable.map_cluster_marker_20plus);
                }
                else if (listGeoTags.Count >= 30 && listGeoTags.Count < 40)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_30plus", Resource.Drawable.map_cluster_marker_30plus);
                }
                else if (listGeoTags.Count >= 40 && listGeoTags.Count < 50)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_40plus", Resource.Drawable.map_cluster_marker_40plus);
                }
                else if (listGeoTags.Count >= 50 && listGeoTags.Count < 60)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_50plus", Resource.Drawable.map_cluster_marker_50plus);
                }
                else if (listGeoTags.Count >= 60 && listGeoTags.Count < 70)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_60plus", Resource.Drawable.map_cluster_marker_60plus);
                }
                else if (listGeoTags.Count >= 70 && listGeoTags.Count < 80)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_70plus", Resource.Drawable.map_cluster_marker_70plus);
                }
                else if (listGeoTags.Count >= 80 && listGeoTags.Count < 90)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_80plus", Resource.Drawable.map_cluster_marker_80plus);
                }
                else if (listGeoTags.Count >= 90 && listGeoTags.Count < 100)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_90plus", Resource.Drawable.map_cluster_marker_90plus);
                }
                else if (listGeoTags.Count >= 100)
                {
                    icon = GetBitmapDescriptor("res", "map_cluster_marker_100plus", Resource.Drawable.map_cluster_marker_100plus);
                }

                // Only clusters that got an icon become GeoPointCluster entries. HandleMarkerClick
                // compares a marker's snippet with the "system:cluster" value to recognise cluster
                // markers.
                if (icon != null)
                {
                    listGeoPoints.Add(new GeoPointCluster("", clusterPoint.PointsInCluster.Count.ToString(), "system:cluster", new LatLng(clusterPoint.Lat, clusterPoint.Long), null, icon, listGeoTags));
                }
            }
            // Nodes that appear in no cluster returned by the clusterer become single points with
            // the default child icon.
            listGeoPoints.AddRange(listGeoPointNodes.Where(n => !ret.Any(c => c.PointsInCluster.Any(p => p.Id == n.ID))).Select(n => (BaseGeoPoint)CreateGeoPoint(-1, true, (Node.GeoTag)n)));
            ret = null;
            GC.Collect();

            return listGeoPoints;
        }

        /// <summary>
        /// The first request for an id builds the descriptor, and later requests return the cached
        /// one. An unknown type builds nothing and caches null under that id.
        /// </summary>
        private BitmapDescriptor GetBitmapDescriptor(string type, string id, int resource = -1)
        {
            BitmapDescriptor bitmapDescriptor = null;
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
                    // A file icon is decoded from disk, its density is set to 160 so its pixels
                    // count as mdpi, and it is then scaled to the device DPI by
                    // AdjustImageByDensityDpi.
                    Display currentDisplay = Activity.WindowManager.DefaultDisplay;
                    DisplayMetrics dm = new DisplayMetrics();
                    currentDisplay.GetMetrics(dm);
                    int densityDPI = (int)dm.DensityDpi;
                    Bitmap image = BitmapFactory.DecodeFile(id);
                    image.Density = 160;
                    Bitmap converted = AdjustImageByDensityDpi(image, densityDPI);
                    bitmapDescriptor = BitmapDescriptorFactory.FromBitmap(converted);
                }
                IconBitmapDescriptorCache[id] = bitmapDescriptor;
            }
            return bitmapDescriptor;
        }


        /// <summary>
        /// Draws the count text centred on a copy of the 10plus cluster image and returns the new
        /// bitmap.
        /// </summary>
        public Bitmap CreateClusterIcon(string txtCount)
        {
            Bitmap bm = BitmapFactory.DecodeResource(Resources, Resource.Drawable.map_cluster_marker_10plus);
            Bitmap.Config bitmapConfig = bm.GetConfig();
			var scale = Resources.DisplayMetrics.Density;

            // set default bitmap config if none
            if (bitmapConfig == null)
            {
                bitmapConfig = Bitmap.Config.Argb8888;
            }

            // Decoded resources may be immutable, and a Canvas needs a mutable bitmap, so the
            // bitmap is copied as mutable first.
            bm = bm.Copy(bitmapConfig, true);
            Canvas canvas = new Canvas(bm);

            Paint paint = new Paint(PaintFlags.AntiAlias);
            paint.Color = Color.Rgb(61, 61, 61);
			paint.TextSize = (int)(16 * scale); //sets the size (whatever units are used)

			String text = txtCount;

			string txtToShow = text;
			Rect bounds = new Rect();
			paint.GetTextBounds(txtToShow, 0, txtToShow.Length, bounds);

            var scaledWidth = bm.Width;
            // The text is centred on its bounds, with y as the baseline. For example, a 100x100
            // bitmap and 30x20 text bounds give x = 35 and y = 60.
            var x = (scaledWidth - bounds.Width()) / 2;
            var y = (bm.Height + bounds.Height()) / 2;

            canvas.DrawText(text, x, y, paint);



            return bm;
        }

        /// <summary>
        /// The marker is stored on the cluster point so a later click can find the cluster by
        /// marker Id.
        /// </summary>
        public Marker CreateClusterMarker(GeoPointCluster clusterPoint)
        {
            return clusterPoint.marker = _map.AddMarker(new MarkerOptions()
                            .SetTitle(clusterPoint.title)
                            .SetSnippet(clusterPoint.snippet)
                            .SetPosition(clusterPoint.position)
                            .SetIcon(clusterPoint.icon));
        }

        

        /// <summary>
        /// The running index marks the first node, so only that node gets the parent icon, red or
        /// transparent.
        /// </summary>
        public List<BaseGeoPoint> GenerateGeoPoints(bool hideParentMarker, List<INode> _listGeoPointNodes)
		{
			List<BaseGeoPoint> listGeoPoints = new List<BaseGeoPoint>();
			int index = 0;
			_listGeoPointNodes.ForEach(node =>
			{
                var geoTag = (Node.GeoTag)node;
				listGeoPoints.Add(CreateGeoPoint(index, hideParentMarker, geoTag));

				index++;
			});

			return listGeoPoints;
        }

        /// <summary>
        /// Icon priority is a cached Style.Icon file first, then by index: 0 gives red, or
        /// transparent when hideParentMarker is set; any other index, including -1, gives green.
        /// </summary>
        public GeoPoint CreateGeoPoint(int index, bool hideParentMarker, Node.GeoTag geoTag)
        {
            BitmapDescriptor icon = null;
            string fileIconPath = GetMarkerIconFilePath(geoTag, activity.activityDensity);
            if (!string.IsNullOrEmpty(fileIconPath))
            {
                icon = GetBitmapDescriptor("file", fileIconPath, -1);
            }
            else
            {
                if (index == 0)
                {
                    if (hideParentMarker)
                    {
                        icon = GetBitmapDescriptor("res", "transparent1px", Resource.Drawable.transparent1px);
                    }
                    else
                    {
                        icon = BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueRed);
                    }
                }
                else
                {
                    icon = BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueGreen);
                }
            }
            // Blue is the default selected icon. Style.Icon.Selected replaces it only when its
            // cached file exists.
            BitmapDescriptor iconSelected = BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueBlue);

            string clickAction = string.Empty;
            string clickLinkUri = string.Empty;
            if (geoTag.HasTags())
            {
                if (geoTag.Tags.ContainsKey("Style.Icon.Selected"))
                {
                    string fileIconSelectedPath = GetMarkerSelectedIconFilePath(geoTag, activity.activityDensity);
                    if (!string.IsNullOrEmpty(fileIconSelectedPath))
                    {
                        iconSelected = GetBitmapDescriptor("file", fileIconSelectedPath, -1);
                    }
                    else
                    {
                        iconSelected = BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueBlue);
                    }
                    
                }

                if (geoTag.Tags.ContainsKey("ClickAction"))
                {
                    clickAction = geoTag.Tags["ClickAction"];
                }

                if (geoTag.Tags.ContainsKey("ClickLinkUri"))
                {
                    clickLinkUri = geoTag.Tags["ClickLinkUri"];
                }

                
            }

            return new GeoPoint(geoTag.ID, geoTag.Name, geoTag.Subtitle, geoTag.SortOrder, new LatLng(geoTag.Lat, geoTag.Long), null, icon, iconSelected, false, clickAction, clickLinkUri, "");
        }

		public void AddMarkersToMap()
        {
			bool showMarkersOnPath = false;
			// When the node has no tags, showMarkersOnPath stays false, so only points with
			// sortOrder 0 get markers.
			if (nodeGeoTag.Tags != null)
			{
				if (!nodeGeoTag.Tags.ContainsKey("Style.GeoTag.HidePathMarkers"))
				{
					showMarkersOnPath = true;
				}
			}

		    var listMarkersToAnimate = new List<Marker>();

			listGeoPoints.ForEach(baseGeoPoint =>
			{

				// Cluster markers are drawn visible at once, whatever the path setting is.
				if (baseGeoPoint.GetType() == typeof(GeoPointCluster))
				{
					GeoPointCluster clusterPoint = (GeoPointCluster)baseGeoPoint;
					Marker marker = CreateClusterMarker(clusterPoint);

				}
				else
				{
					GeoPoint geoPoint = (GeoPoint)baseGeoPoint;
					// With Style.GeoTag.HidePathMarkers, only points with sortOrder 0 are drawn,
					// visible immediately, and none are animated.
					if (!showMarkersOnPath)
					{
						if (geoPoint.sortOrder == 0)
						{
							Marker markerToAdd = CreateMarker(geoPoint);
						}
					}
					else
					{
						// Created hidden and collected so the timer can reveal and bounce them
						// together after the map has shown.
						Marker markerToAdd = CreateMarker(geoPoint, true);

                        listMarkersToAnimate.Add(markerToAdd);
					}
				}

			});
		    CallMarkerAnimationOnTimer(listMarkersToAnimate);
        }

	    public void CallMarkerAnimationOnTimer(List<Marker> listMarkersToAnimate)
	    {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the marker work is
            // posted to the UI thread. The 500 ms interval delays the drop-in.
            System.Timers.Timer t = new System.Timers.Timer();
            t.Interval = 500;

            t.Enabled = true;
            t.Start();
            t.Elapsed += (tsender, te) =>
            {
                activity.RunOnUiThread(() =>
                {
                    listMarkersToAnimate.ForEach(marker =>
                    {
                        marker.Visible = true;
                        BounceMarker(marker);
                        t.Stop();
                        t.Dispose();
                    });
                });
            };
        }

        public Marker CreateMarker(GeoPoint geoPoint, bool animateIn = false)
		{
			Marker marker = _map.AddMarker(new MarkerOptions()
			.SetTitle(geoPoint.title)
			.SetSnippet(geoPoint.snippet)
                .SetPosition(geoPoint.position)
                .SetIcon(geoPoint.icon)
                .Visible(animateIn ? false : true));

            // Keeps the selection visible when points are redrawn: a point with the selected node
            // ID gets its selected icon.
            if (selectedGeoPoint != null && selectedGeoPoint.nodeID == geoPoint.nodeID)
            {
                marker.SetIcon(geoPoint.iconSelected);
            }

			if (nodeGeoTag.Tags != null)
			{
				if (nodeGeoTag.Tags.ContainsKey("Style.Icon.VerticalOffset"))
				{

					// float.Parse throws on text it cannot parse, unlike the TryParse calls in
					// OnCreateView.
					float offsetMult = float.Parse(nodeGeoTag.Tags["Style.Icon.VerticalOffset"], NumberStyles.Any, CultureInfo.InvariantCulture);

					if (offsetMult == 0)
					{
						marker.SetAnchor(0.5f, 0.5f);
					}
					else
					{
						// a positive offset puts the marker UP 
						// 0.5 -> no offset
						// 1 -> one marker height up
						// -1 -> one marker height down
						float verticalOffset = (0.5f * offsetMult) + 0.5f;

						// For example, an offset of 0.5 gives anchor 0.75, and -0.5 gives 0.25.
						marker.SetAnchor(0.5f, verticalOffset);

					}
				}
			}

            // The marker is stored on the point so clicks can map a marker back to its point.
            geoPoint.marker = marker;

			return marker;
		}

        public void ShowPath()
        {
            /*
             * PATH COLOUR
             */
            if (nodeGeoTag.Tags != null)
            {
                // A line is drawn only when Style.GeoTag.ShowPath is present. Its colour is gray
                // unless Style.GeoTag.PathColor gives a hex colour.
                if (nodeGeoTag.Tags.ContainsKey("Style.GeoTag.ShowPath"))
                {
                    Color pathColor = Color.Gray;
                    if (nodeGeoTag.Tags.ContainsKey("Style.GeoTag.PathColor"))
                    {
                        pathColor = Utilities.GetColorFromHexString(nodeGeoTag.Tags["Style.GeoTag.PathColor"]);
                    }

                    // Configure Path
                    PolylineOptions polylineOptions = new PolylineOptions()
                    .Visible(true)
                    .InvokeColor((int)pathColor)
                    .InvokeWidth(10f);

                    foreach (GeoPoint geoPoint in listGeoPoints.OfType<GeoPoint>())
                    {

                        // Points with sortOrder 0 are left out of the line, and clusters are left
                        // out by OfType, so the line links the remaining points in list order.
                        if (geoPoint.sortOrder != 0)
                        {
                            polylineOptions.Add(geoPoint.position);
                        }
                    }

                    Polyline polyline = _map.AddPolyline(polylineOptions);
                }




            }
        }
		
		/**
	     * for single point, manually animate the camera to the target position
	     */
		public void PanMapOutForSinglePoint()
		{

			// Get View and Observe on it
			View mapView = ChildFragmentManager.FindFragmentById(Resource.Id.map).View;
			// The map view has no size until it is laid out, so the camera move waits for the next
			// global layout. The listener removes itself, so it runs once, centring on the node at
			// zoom 15.
			if (mapView.ViewTreeObserver.IsAlive)
			{
				GlobalLayoutListener gll = null;
				gll = new GlobalLayoutListener(() =>
				{

					// Configure bounds builder
					LatLngBounds.Builder builder = new LatLngBounds.Builder();
					listGeoPoints.ForEach(geoPoint =>
					{
						builder.Include(geoPoint.position);
					});

					// Remove global layout listener
					mapView.ViewTreeObserver.RemoveGlobalOnLayoutListener(gll);

					// Animate Camera to position
					CameraPosition cameraPosition = new CameraPosition.Builder()
					.Target(nodeLatLng)
					.Zoom(15)
					.Build();

					CameraUpdate cameraUpdate = CameraUpdateFactory.NewCameraPosition(cameraPosition);
					_map.MoveCamera(cameraUpdate);

				});

			    mapView.ViewTreeObserver.AddOnGlobalLayoutListener(gll);
			}
		}

		/**
	     * for multiple markers, calculate the bounds of all of the points, then
	     * using CameraUpdateFactory.NewLatLongBounds, animate the camera to
	     * show all of the points with the correct zoom
	     */

		public void PanMapOutForMultiplePoints()
		{
			// Does nothing for zero or one point; ConfigureMap and ResetMap call
			// PanMapOutForSinglePoint when there is one node.
			if (listGeoPoints.Count() > 1)
			{
				// Get View and Observe on it
				View mapView = ChildFragmentManager.FindFragmentById(Resource.Id.map).View;
				if (mapView.ViewTreeObserver.IsAlive)
				{
					GlobalLayoutListener gll = null;
					gll = new GlobalLayoutListener(() =>
					{

						// Configure bounds builder
						LatLngBounds.Builder builder = new LatLngBounds.Builder();
						listGeoPoints.ForEach(geoPoint =>
						{
							builder.Include(geoPoint.position);
						});

						// Remove global layout listener
						mapView.ViewTreeObserver.RemoveGlobalOnLayoutListener(gll);

						// Animate Camera to position
						int paddingPixels = 50;

						// The padding becomes minus the width times (1 - calibration). For
						// example, a 1000 px view with calibration 0.8 gives -200, and 1.2 gives
						// 200.
						if (autoZoomCalibration != 1)
						{
                            try
                            {
							    int calibrationPixels = (int)(mapView.Width * (1 - autoZoomCalibration)) * -1;
							    paddingPixels = calibrationPixels;
                            }
                            catch { }
						}

						// Bounds with padding need a laid-out map, which is why this runs in the
						// layout listener. Any exception from the move is ignored.
						CameraUpdate cameraUpdate = CameraUpdateFactory.NewLatLngBounds(builder.Build(), paddingPixels);

						try
						{
							_map.MoveCamera(cameraUpdate);
						}
						catch
						{
							
						}

					});

				    mapView.ViewTreeObserver.AddOnGlobalLayoutListener(gll);
				}
			}
		}

        /// <summary>
        /// At most one panel closes per call: the context view if it is open, otherwise the slider.
        /// </summary>
        public void HandleMapClick()
        {
            if (activity.contextViewLayout.contextViewIsOpen)
            {
                activity.contextViewLayout.AnimateCloseContextView();
            }
            else if (activity.sliderLayout.IsOpen)
            {
                activity.sliderLayout.SetState(false, true);
            }
        }

		void MapClick(object sender, GoogleMap.MapClickEventArgs eventArgs)
		{
		    HandleMapClick();
        }

		

		void HandleMarkerClick(object sender, GoogleMap.MarkerClickEventArgs markerClickEventArgs)
		{
            // The handler sets Handled so the map skips its default reaction to a marker click,
            // and this method gives all the feedback.
            try
            {
                // Get the marker that has just been clicked
                markerClickEventArgs.Handled = true;
                Marker markerClicked = markerClickEventArgs.Marker;

                // Clicking a different marker first clears the previous selection.
                if (lastMarkerClicked != null && lastMarkerClicked.Id != markerClicked.Id)
                {
                    DeselectSelectedMarker();
                }

                // A second click on the same marker clears lastMarkerClicked and does nothing
                // else, so the third click is handled as new.
                if (lastMarkerClicked != null && lastMarkerClicked.Id == markerClicked.Id)
                {
                    lastMarkerClicked = null;
                    return;
                }
                else
                {

                    if (hideParentMarker && nodeGeoTag.ID == markerClicked.Id)
                    {
                        // Ignore clicks on a hidden parent marker
                        return;
                    }
                    else
                    {
                        // A cluster click replaces the cluster marker with one marker per node and
                        // zooms to them.
                        if (markerClicked.Snippet == "system:cluster")
                        {
                            if (listGeoPoints.Count > 0)
                            {
                                GeoPointCluster selectedCluster = (GeoPointCluster)listGeoPoints.Where(g => g.marker != null).Where(g => markerClicked.Id.Equals(g.marker.Id)).FirstOrDefault();

                                ShowClusteredItems(markerClicked, selectedCluster.listGeoTags);
                            }
                            
                            // The marker click arrives on the UI thread, so RunOnUiThread in
                            // ShowClusteredItems has already run and set the flag true. This
                            // assignment leaves it false after the expansion zoom.
                            allowRegionChange = false;

                        }
                        else
                        {
                            // A point with a click action goes through SelectMarker. One without a
                            // click action toggles its info window.
                            GeoPoint geoPointClicked = GetSelectedGeoPointFromMarker(markerClicked.Id);

							// Clicking a marker with a clickAction selects
							if (!string.IsNullOrEmpty(geoPointClicked.clickAction))
							{
								SelectMarker(geoPointClicked);
							}
							else
							{

								// Clicking a marker with no clickAction displays InfoWindow

								if (!markerClicked.IsInfoWindowShown)
								{
                                    markerClicked.ShowInfoWindow();
								}
								else
								{
								    markerClicked.HideInfoWindow();
								}
							}
							// Set only for non-cluster markers, so clicking the same cluster twice
							// expands it again rather than toggling.
							lastMarkerClicked = markerClicked;
						}
					}
				}
			}
			catch
			{
				
			}
		}

		/// <summary>
		/// Returns null when no point holds a marker with that Id.
		/// </summary>
		public GeoPoint GetSelectedGeoPointFromMarker(string markerID)
		{
			GeoPoint selectedGeoPoint = (GeoPoint)listGeoPoints.Where(g => g.marker != null).Where(g => markerID.Equals(g.marker.Id)).FirstOrDefault();
			return selectedGeoPoint;
		}

        public GeoPoint GetSelectedGeoPointFromNodeID(Node.GeoTag nodeGeoTagToSelect)
        {
            GeoPoint selectedGeoPoint = (GeoPoint)listGeoPoints.Where(g => nodeGeoTagToSelect.ID.Equals(g.nodeID)).FirstOrDefault();
            return selectedGeoPoint;
        }

        public void SelectMarker(GeoPoint geoPointClicked, Node.GeoTag nodeGeoTag = null)
        {
            if (activity.sliderLayout.IsOpen)
            {
                activity.sliderLayout.SetState(false, true);
            }

            // Only points whose click action is "Selectable" and that have a selected icon toggle
            // between selected and normal.
            if (((geoPointClicked != null) && !string.IsNullOrEmpty(geoPointClicked.clickAction) && ((geoPointClicked != null)) && (geoPointClicked.clickAction == "Selectable")) && (geoPointClicked.iconSelected != null))
            {
                if (geoPointClicked.isSelected == false)
                {
                    try
                    {
                        if (geoPointClicked.marker != null)
                        {
                            // The icon change is posted to the UI thread. The selection flag and
                            // selectedGeoPoint change at once.
                            activity.RunOnUiThread(() =>
                            {
                                geoPointClicked.marker.SetIcon(geoPointClicked.iconSelected);
                            });

                        }
                        else
                        {
                        }
                    }
                    catch (Exception _exc)
                    {
                    }
                    geoPointClicked.isSelected = true;
                    selectedGeoPoint = geoPointClicked;
                }
                else
                {
                    geoPointClicked.marker.SetIcon(geoPointClicked.icon);
                    geoPointClicked.isSelected = false;
                    selectedGeoPoint = null;
                }

                if (geoPointClicked != null)
                {
                    // A ClickLinkUri tag on the point starts navigation to the point's own node.
                    // The tag's text is not read here.
                    if (!string.IsNullOrEmpty(geoPointClicked.clickLinkUri))
                    {
                        var nodeFromClickLinkUri = listGeoPointNodes.ToList().Where(n => n.ID == geoPointClicked.nodeID).FirstOrDefault();
                        if (nodeFromClickLinkUri != null)
                        {
                            activity.RunOnUiThread(() =>
                            {
                                NavigationProcessor.StartNavigationIntent(nodeFromClickLinkUri, activity);
                            });
                        }
                    }
                }
            }
        }

        

        /// <summary>
        /// Restores the normal icon of the selected point, if it has a marker, and clears the
        /// selection. Any exception is ignored.
        /// </summary>
        public void DeselectSelectedMarker()
        {
            if (selectedGeoPoint != null)
            {
                try
                {
                    if (selectedGeoPoint.marker != null)
                    {
                        selectedGeoPoint.marker.SetIcon(selectedGeoPoint.icon);
                    }

                    selectedGeoPoint.isSelected = false;
                    selectedGeoPoint = null;
                }
                catch
                {
                }
            }

            
        }

        /// <summary>
        /// Animates to the node at zoom 15. Passing true lets the move trigger a region request.
        /// </summary>
        public void AnimateCameraToLatLon(Node.GeoTag nodeGeoTag, bool _allowRegionChange = false)
        {
            if (_allowRegionChange)
            {
                allowRegionChange = true;
            }

            if (nodeGeoTag != null)
            {
                if (_map != null)
                {
                    LatLng latlng = new LatLng(nodeGeoTag.Lat, nodeGeoTag.Long);
                    CameraPosition cameraPosition = new CameraPosition.Builder()
                    .Target(latlng)
                    .Zoom(15)
                    .Build();

                    CameraUpdate cameraUpdate = CameraUpdateFactory.NewCameraPosition(cameraPosition);

                    _map.AnimateCamera(cameraUpdate);
                }
            }

            // Stored even when the map is missing, and a null node clears any pending selection.
            // AddRegionChangedNodes uses it after the next region results.
            nodeGeoTagToSelect = nodeGeoTag;
        }

        public void ClearLastSelectedGeoPoint()
        {
        }

		/// <summary>
		/// Replaces the clicked cluster with its nodes minus the first, clears the whole map and
		/// redraws every point. GenerateGeoPoints with true gives the first remaining node the
		/// transparent icon.
		/// </summary>
		void ShowClusteredItemsZoomed(Marker markerClicked, List<INode> _nodes) 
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
                View mapView = ChildFragmentManager.FindFragmentById(Resource.Id.map).View;

                // Configure bounds builder

                LatLngBounds.Builder builder = new LatLngBounds.Builder();

                listGeoPoints.ForEach(geoPoint =>
                {
                    builder.Include(geoPoint.position);

                });

                float displayDensity = Resources.DisplayMetrics.Density;

                // 30 dp of padding; at density 2 this is 60.5, truncated to 60 px.
                int paddingPixels = (int)(30f * displayDensity + 0.5f);

                CameraUpdate cameraUpdate = CameraUpdateFactory.NewLatLngBounds(builder.Build(), paddingPixels);

                _map.AnimateCamera(cameraUpdate);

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
			                GeoPointCluster clusterPoint = (GeoPointCluster) baseGeoPoint;
			                Marker marker = CreateClusterMarker(clusterPoint);
			            }
			            else
			            {
			                GeoPoint geoPoint = (GeoPoint) baseGeoPoint;
			                Marker markerToAdd = CreateMarker(geoPoint, true);


			                markerToAdd.Visible = true;
			                BounceMarker(markerToAdd);
			            }
			        });
			    }
			});
		}

        /// <summary>
        /// Removes the clicked cluster and adds one point per node in it, with the default child
        /// icon or a file icon. The camera zooms to just those nodes, leaving other markers in
        /// place.
        /// </summary>
        void ShowClusteredItems(Marker markerClicked, List<INode> listNodes)
        {
            markerClicked.Remove();

            listGeoPoints.Remove(listGeoPoints.Where(g => g.marker != null).Where(g => markerClicked.Id.Equals(g.marker.Id)).FirstOrDefault());

            List<GeoPoint> listClusteredGeoPointsToShow = new List<GeoPoint>();

            listNodes.ForEach(node =>
            {
                GeoPoint geoPoint = CreateGeoPoint(-1, hideParentMarker, (Node.GeoTag)node);             
                listClusteredGeoPointsToShow.Add(geoPoint);

                activity.RunOnUiThread(() =>
                {
                    // Called on the UI thread from the marker click, so each marker is drawn and
                    // bounced at once.
                    Marker markerToAdd = CreateMarker(geoPoint, true);
                    markerToAdd.Visible = true;
                    BounceMarker(markerToAdd);
                });

                listGeoPoints.Add(geoPoint);
            });

            activity.RunOnUiThread(() =>
            {
                View mapView = ChildFragmentManager.FindFragmentById(Resource.Id.map).View;

                // Configure bounds builder

                LatLngBounds.Builder builder = new LatLngBounds.Builder();

                listClusteredGeoPointsToShow.ForEach(geoPoint =>
                {
                    builder.Include(geoPoint.position);

                });

                float displayDensity = Resources.DisplayMetrics.Density;

                int paddingPixels = (int)(30f * displayDensity + 0.5f);

                CameraUpdate cameraUpdate = CameraUpdateFactory.NewLatLngBounds(builder.Build(), paddingPixels);

                _map.AnimateCamera(cameraUpdate);

                allowRegionChange = true;

            });
        }

		void HandleInfoWindowClick(object sender, GoogleMap.InfoWindowClickEventArgs infoWindowClickEventArgs)
		{

			CircleOptions circleOptions = new CircleOptions();
			circleOptions.InvokeCenter(nodeLatLng);
			circleOptions.InvokeRadius(100);

			// Get the marker that has just been clicked
			Marker markerClicked = infoWindowClickEventArgs.Marker;

            string nodeIDMarkerClicked = string.Empty;
            if (listGeoPoints.Count > 0)
            {
			    // Finds the node ID of the point whose marker was clicked. With no points, the ID
			    // stays empty and NavigateToNode finds nothing.
			    nodeIDMarkerClicked = listGeoPoints.Where(g => g.marker != null).Where(g => markerClicked.Id.Equals(g.marker.Id)).FirstOrDefault().nodeID;
            }

			// The info window of the fragment's own node does not navigate.
			if (nodeIDMarkerClicked != nodeGeoTag.ID)
            {
				NavigateToNode(nodeIDMarkerClicked);
			}
		}

        public void NavigateToNode(string _nodeID)
        {
			try
			{
				if (listGeoPointNodes != null)
				{
					int totalFilterCount = 0;
						var nodeForID = listGeoPointNodes.ToList().Where(n => n.ID == _nodeID).FirstOrDefault();
						if (nodeForID != null)
						{
							// If the node has any children, the first child is used when it is a
							// Node.Link; otherwise navigation goes to the node itself.
							totalFilterCount = app.NodeStore.Children(nodeForID.ID).ToList().Count;
						}

						// if totalFilterCount > 0, we have a valid child node
						if (totalFilterCount > 0)
						{
							var childNode = app.NodeStore.Children(nodeForID.ID).FirstOrDefault();
						    
							if (childNode is Node.Link)
							{
								NavigationProcessor.StartNavigationIntent(childNode, activity);
							}
                            else
							{
								NavigationProcessor.StartNavigationIntent(nodeForID, activity);
							}

						}
						else
						{
							// Without children in the store, a Node.Link child is looked for among
							// the loaded map nodes instead.
							var nodeChildInstance = listGeoPointNodes.ToList().Where(childNode => childNode.ParentID == nodeForID.ID && childNode is Node.Link).FirstOrDefault();
							if (nodeChildInstance != null)
							{
								NavigationProcessor.StartNavigationIntent(nodeChildInstance, activity);
							}
						}
				}
			}
			catch
			{
			}
		}

		public void ConfigureRelocateMeButton()
		{
			
			btnRelocateMe = fragmentView.FindViewById(Resource.Id.btnRelocateMe) as ImageButton;
			btnRelocateMe.Visibility = ViewStates.Visible;

			// For one specific package name, a different image is shown on the button.
			if (app.PackageName == "uk.gov.prilavex.cyclehire")
			{
				btnRelocateMe.SetImageResource(Resource.Drawable.locateuseritem);
			}

		    btnRelocateMe.Click += btnRelocateMe_Click;
		}


        public void btnMoveRelocateMe(int newTop)
        {
            // The button's layout params must be FrameLayout params, and ConfigureRelocateMeButton
            // must have run first, or this line throws.
            FrameLayout.LayoutParams layoutParams = (FrameLayout.LayoutParams)btnRelocateMe.LayoutParameters;
            layoutParams.TopMargin = newTop;
            btnRelocateMe.LayoutParameters = layoutParams;
        }


        public void btnRelocateMe_Click(object sender, EventArgs e)
        {
            MoveCameraToUserLocation();
        }

        public void MoveCameraToUserLocation()
        {
            LatLng latLonUserLocation = null;
            // A latitude or longitude of exactly 0 counts as no known location, and the camera
            // goes to the node instead.
            if (app.LocationLatitude != 0 && app.LocationLongitude != 0)
            {
                latLonUserLocation = new LatLng(app.LocationLatitude, app.LocationLongitude);
            }
            else
            {
                latLonUserLocation = new LatLng(nodeGeoTag.Lat, nodeGeoTag.Long);
            }

            CameraUpdate cameraUpdate = CameraUpdateFactory.NewLatLngZoom(latLonUserLocation, 15);
            _map.AnimateCamera(cameraUpdate);
        }

		public void ConfigureExpandMapButton()
		{
            btnExpandMap = fragmentView.FindViewById(Resource.Id.imagebutton_expandmap) as ImageButton;
            btnExpandMap.Click += btnExpandMap_Click;
		}

	    public void btnExpandMap_Click(object sender, EventArgs e)
	    {
            ShowLargeMapActivity();
        }

        public void ConfigureNavigateButton()
        {
            btnNavigate = fragmentView.FindViewById(Resource.Id.btnNavigate) as Button;
            btnNavigate.Click += btnNavigate_Click;
        }

        public void btnNavigate_Click(object sender, EventArgs e)
        {
            try
            {
                Location lastKnownLocation = GeoLocationListener.GetLastKnownLocation();

                if (lastKnownLocation != null)
                {
                    string url = string.Empty;

                    if (selectedGeoPoint != null)
                    {
                        // The invariant culture keeps '.' as the decimal separator in the URL. The
                        // route starts at the last known fix and ends at the selected point, or at
                        // the node when nothing is selected.
                        url = "http://maps.google.com/maps?saddr=" + lastKnownLocation.Latitude.ToString(CultureInfo.InvariantCulture) + "," + lastKnownLocation.Longitude.ToString(CultureInfo.InvariantCulture) + "&daddr=" + selectedGeoPoint.position.Latitude.ToString(CultureInfo.InvariantCulture) + "," + selectedGeoPoint.position.Longitude.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        url = "http://maps.google.com/maps?saddr=" + lastKnownLocation.Latitude.ToString(CultureInfo.InvariantCulture) + "," + lastKnownLocation.Longitude.ToString(CultureInfo.InvariantCulture) + "&daddr=" + nodeGeoTag.Lat.ToString(CultureInfo.InvariantCulture) + "," + nodeGeoTag.Long.ToString(CultureInfo.InvariantCulture);
                    }

                    Intent mapIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));
                    activity.StartActivity(mapIntent);
                }
                else
                {
					// With no known location, a dialog offers to open the location settings.
					AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(activity);
					alertDialogBuilder.SetTitle(app.Localisation.GetStringWithKey("Information"));
					alertDialogBuilder.SetMessage(app.Localisation.GetStringWithKey("LocationCannotBeEstablished"));

					alertDialogBuilder.SetPositiveButton(app.Localisation.GetStringWithKey("OpenSettings"), (s, ea) =>
					{
						Intent newIntent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
						activity.StartActivity(newIntent);
						((AlertDialog)s).Dismiss();
					});
					alertDialogBuilder.SetNegativeButton(app.Localisation.GetStringWithKey("Cancel"), (s, ea) =>
					{
						((AlertDialog)s).Dismiss();
					});

					alertDialogBuilder.Show();
				}
            }
            catch
            {

            }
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
            try
            {
                // Cached descriptors are disposed and the cache is cleared, so icons are rebuilt
                // if the fragment is created again.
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
            catch
            {
                
            }

			if (_map != null)
			{
				_map.Clear();
			}

            // Unsubscribing lets the buttons stop referencing this fragment.
            if (btnNavigate != null)
            {
                btnNavigate.Click -= btnNavigate_Click;
            }

            if (btnRelocateMe != null)
            {
                btnRelocateMe.Click -= btnRelocateMe_Click;
            }

            if (btnExpandMap != null)
            {
                btnExpandMap.Click -= btnExpandMap_Click;
            }

            
            GC.Collect();

            base.OnDestroy();
        }

        protected Bitmap AdjustImageByDensityDpi(Bitmap image, int mDpi)
        {
            int iDpi = image.Density;
            // Rounds the scale from image DPI to display DPI, then divides by MapPinScaleFactor.
            // For example, a 48 px image at 160 on a 480 DPI display with factor 2: (23040 + 80) /
            // 160 = 144, then / 2 = 72 px.
            int currentWidth = (image.Width * mDpi + iDpi / 2) / iDpi / app.MapPinScaleFactor;
            int currentHeight = (image.Height * mDpi + iDpi / 2) / iDpi / app.MapPinScaleFactor;

            Bitmap resizeBitmap = Bitmap.CreateScaledBitmap(image, currentWidth, currentHeight, true);
            resizeBitmap.Density = mDpi;
            return resizeBitmap;
        }

        private static string GetMarkerIconFilePath(INode geoTag, float _displayDensity)
        {
            // The node's Tags must be non-null here. Returns the cached file path only when that
            // file exists, so CreateGeoPoint falls back to a default marker for missing downloads.
            if (geoTag.Tags.ContainsKey("Style.Icon"))
            {
                string markerIconPath = geoTag.Tags["Style.Icon"];

                string filePath = BrowserViewHelper.GenerateCachedFilePath(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), markerIconPath, ".png");
                FileInfo fileInfo = new FileInfo(filePath);
                if (fileInfo.Exists)
                {
                    return filePath;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        private static string GetMarkerSelectedIconFilePath(INode geoTag, float _displayDensity)
        {
            // Same lookup as GetMarkerIconFilePath, but for Style.Icon.Selected.
            if (geoTag.Tags.ContainsKey("Style.Icon.Selected"))
            {
                string markerIconPath = geoTag.Tags["Style.Icon.Selected"];

                string filePath = BrowserViewHelper.GenerateCachedFilePath(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), markerIconPath, ".png");
                FileInfo fileInfo = new FileInfo(filePath);
                if (fileInfo.Exists)
                {
                    return filePath;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        private void BounceMarker(Marker marker)
        {
            // Handler() binds to the calling thread's looper, so this must run on the UI thread,
            // as every caller does.
            Handler handler = new Handler();
            long start = SystemClock.UptimeMillis();
            long duration = 1000;

            Projection proj = _map.Projection;
            LatLng markerLatLng = marker.Position;
            Android.Graphics.Point startPoint = proj.ToScreenLocation(markerLatLng);
            // The start point is 40 screen pixels below the marker, turned back into a map
            // position, so the marker drops from there onto its real position.
            startPoint.Offset(0, 40);
            LatLng startLatLng = proj.FromScreenLocation(startPoint);
            BounceInterpolator interpolator = new BounceInterpolator();

            handler.Post(new RunnableAnonymousInnerClassHelper(start, interpolator, duration, markerLatLng, startLatLng, marker, handler));
        }

        private class RunnableAnonymousInnerClassHelper : Java.Lang.Object, Java.Lang.IRunnable
        {
            private long startTime;
            private BounceInterpolator interpolator;
            private long duration;
            private LatLng markerLatLng;
            private LatLng startLatLng;
            private Marker marker;
            private Handler handler;

            public RunnableAnonymousInnerClassHelper(long startTime, BounceInterpolator interpolator, long duration, LatLng markerLatLng, LatLng startLatLng, Marker marker, Handler handler)
            {
                this.startTime = startTime;
                this.interpolator = interpolator;
                this.duration = duration;
                this.markerLatLng = markerLatLng;
                this.startLatLng = startLatLng;
                this.marker = marker;
                this.handler = handler;
            }

            /// <summary>
            /// Each frame places the marker between its start and real positions by the bounce
            /// value. For example, 500 ms in is input 0.5 of the 1000 ms duration. It posts again
            /// every 16 ms while the value is below 1.
            /// </summary>
            public void Run()
            {
                long elapsed = SystemClock.UptimeMillis() - startTime;
                float t = interpolator.GetInterpolation((float)elapsed / duration);
                double lng = t * markerLatLng.Longitude + (1 - t) * startLatLng.Longitude;
                double lat = t * markerLatLng.Latitude + (1 - t) * startLatLng.Latitude;
                marker.Position = new LatLng(lat, lng);
                if (t < 1.0)
                {
                    handler.PostDelayed(this, 16);
                }
            }
        }

    }
}
