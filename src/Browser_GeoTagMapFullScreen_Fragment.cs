/*
 * Shows a full-screen map of geotag markers for one node, and turns a tap on a marker's info
 * window into navigation. OnCreateView inflates the layout and adds a child SupportMapFragment.
 * OnResume then gets the map object, collects the geotag nodes and builds one marker per geo
 * point. The node list and the point list are filled in the same order. geoTagRelationshipToNode
 * records whether the points came from the node's children or its grandchildren, and
 * NavigateToNode uses it to choose the target. The click handlers are attached in OnResume and
 * detached in OnPause.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.Gms.Maps;
using Android.Support.V4.App;
using Android.Widget;
using Android.Gms.Maps.Model;
using Android;
using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Util;

namespace Core
{
	public class Browser_GeoTagMapFullScreen_Fragment : Browser_Base_Fragment
	{
		public CoreApplication 	app;

		/// <summary>
		/// The geotag whose tags control parent display, user location and the icon anchor; it is
		/// taken from node when not already set.
		/// </summary>
		public Node.GeoTag nodeGeoTag;
		public ImageView imgView;
		public Button btnNavigate;

		float parentWidthPx = 0;

		/// <summary>
		/// Set in SetupMapIfNeeded unless the geotag carries a Style.GeoTag.HideParentPoint tag. It
		/// also makes the first generated point use the red default marker.
		/// </summary>
		public bool showParent = false;
		public bool showUserLocation = false;

		public bool mapHasPannedOut = false;

		public enum GeoTagRelationshipToNode
		{
			none,
			child,
			grandchild
		}
		/// <summary>
		/// Stays none until PopulateNodeAndGeoPointLists finds geotags among the children or
		/// grandchildren. With none, NavigateToNode has no parent fallback.
		/// </summary>
		public GeoTagRelationshipToNode geoTagRelationshipToNode = GeoTagRelationshipToNode.none;

		private GoogleMap _map;
		private SupportMapFragment _mapFragment;

		/// <summary>
		/// Static, so every instance of this fragment shares one value. It is the camera target for
		/// the single-point pan and the centre of the circle options.
		/// </summary>
		private static LatLng nodeLatLng;

		private string parentMarkerId;

		/// <summary>
		/// Nodes in marker order; NavigateToNode looks clicked IDs up here.
		/// </summary>
		public List<INode> listGeoPointNodes;
		public List<GeoPointV2> listGeoPoints;

		public Browser_VerticalSpacer_Fragment spacer;
		public ImageView imageMapOverlay;

		/// <summary>
		/// Sets the base class node field, which OnCreateView checks before creating the map
		/// fragment.
		/// </summary>
		public static Browser_GeoTagMapFullScreen_Fragment 	newInstance (INode _node)
		{
			var frag = new Browser_GeoTagMapFullScreen_Fragment { node = _node };
			return frag;
		}

		public override void OnAttach(Activity _activity)
		{
			base.OnAttach (_activity);

			activity = (ABS_Browser_Activity)_activity;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			// Uses the activity stored in OnAttach, so OnAttach must have run first.
			app = (CoreApplication)((Activity)activity).Application;

			fragmentView = inflater.Inflate(Resource.Layout.Fragment_Browser_GeoTagMapFullScreen, container, false);

			RestoreStateFromBundle(bundle, app);

			if (node != null) 
			{
				// Failures while adding the map fragment are swallowed, so the inflated view is
				// still returned without a map.
				try
				{
					InitMapFragment();
				}
				catch
				{
				}
			}

			return fragmentView;
		}


		/************************* initial setup *************************/

		/// <summary>
		/// Add the map fragment if it is not already present
		/// </summary>
		public void InitMapFragment()
		{
			// Looking the fragment up by the "map" tag reuses one the child FragmentManager has
			// restored, so a second map is not added on top of it.
			_mapFragment = ChildFragmentManager.FindFragmentByTag("map") as SupportMapFragment;
			if (_mapFragment == null)
			{
				GoogleMapOptions mapOptions = new GoogleMapOptions()
					.InvokeMapType(GoogleMap.MapTypeNormal)
					.InvokeZoomControlsEnabled(true)
					.InvokeCompassEnabled(true);

				Android.Support.V4.App.FragmentTransaction fragTx = ChildFragmentManager.BeginTransaction();
				_mapFragment = SupportMapFragment.NewInstance(mapOptions);
				fragTx.Add(Resource.Id.mapFurrag, _mapFragment, "map");
				fragTx.Commit();
			}
		}

		/// <summary>
		/// Returns true if the map was already obtained, or if it is obtained now and populated.
		/// Returns false when the map fragment has no map yet. OnResume attaches the handlers only
		/// on true. Each call after a success returns true without rebuilding anything, so markers
		/// are added only once.
		/// </summary>
		private bool SetupMapIfNeeded()
		{
			if (_map == null)
			{
				// Can be null until the map fragment is ready; the next OnResume tries again.
				_map = _mapFragment.Map;
				if (_map != null)
				{
					listGeoPointNodes = new List<INode>();
					listGeoPoints = new List<GeoPointV2>();

					if (nodeGeoTag == null)
						nodeGeoTag = node as Node.GeoTag;

					if (nodeGeoTag != null)
					{
						if (nodeGeoTag.Tags!=null)
						{
							// if the node is flagged to hide the parent,
							if(!nodeGeoTag.Tags.ContainsKey("Style.GeoTag.HideParentPoint"))
							{
								// ...parent will be displayed, otherwise it will be ignored
								showParent = true;
							}
						}

						if(nodeGeoTag.Tags!=null)
						{
							if (nodeGeoTag.Tags.ContainsKey("Style.GeoTag.ShowUserLocation"))
							{
								showUserLocation = true;
							}
						}
					}

					// The lists must be filled before AddMarkersToMap, which reads listGeoPoints.
					PopulateNodeAndGeoPointLists(nodeGeoTag);
					AddMarkersToMap();

					return true;
				}
				return false;
			}
			return true;
		}


		public void PopulateNodeAndGeoPointLists(INode nodeGeoTag)
		{
			// Clears both lists so a repeated call does not duplicate points.
			listGeoPointNodes.Clear();
			listGeoPoints.Clear();

			if (showParent)
			{
				// add parent geotag as first node, followed by children
                listGeoPointNodes.Add(nodeGeoTag);
			}

		    // kinda hacky, but make this correct - by determining what the node children actually are
			var hasGeoTagsAsChildren = activity.listChildren.Count(c => c.Type.StartsWith("Node.GeoTag")) - activity.listChildren.Count();
		    if(hasGeoTagsAsChildren == 0)
		    {
                // Replaces the list outright rather than appending to it.
                listGeoPointNodes = activity.listChildren.OrderBy(node => node.SortOrder).ToList();
                geoTagRelationshipToNode = GeoTagRelationshipToNode.child;
		    }
	        
            // Add children GeoTags to list
			if (listGeoPointNodes.Count == 0)
			{
                // Add children GeoTags to list
                activity.listChildren.ForEach(child =>
                activity.NodeStore.Children(child.ID).Where(n => n.Type.StartsWith("Node.GeoTag"))
                .OrderBy(node => node.SortOrder).ToList()
                .ForEach(gc => listGeoPointNodes.Add(gc)));

                if (listGeoPointNodes.Count > 0)
                {
                    geoTagRelationshipToNode = GeoTagRelationshipToNode.grandchild;
                }
			}
            
			listGeoPoints.AddRange (GenerateGeoPoints(showParent));
		}
		
		public void AddMarkersToMap()
		{
		    for (int i = 0; i < listGeoPoints.Count; i++)
			{
			    CreateMarker(listGeoPoints[i]);
			}
		}

		/// <summary>
		/// Stores the created marker on the geo point, which HandleInfoWindowClick uses to map a
		/// marker back to its node ID.
		/// </summary>
		public Marker CreateMarker(GeoPointV2 geoPoint)
		{
			var marker = _map.AddMarker(new MarkerOptions().SetTitle(geoPoint.title).SetSnippet(geoPoint.snippet).SetPosition(geoPoint.position).InvokeIcon(geoPoint.icon));
			
            // Set marker anchor from node tag - if set
            try
            {
                if (nodeGeoTag.Tags!=null)
                if (nodeGeoTag.Tags.ContainsKey("Style.Icon.VerticalOffset"))
                {
                    var verticalOffset = float.Parse(nodeGeoTag.Tags["Style.Icon.VerticalOffset"]);
                    if (verticalOffset == 0)
                    {
                        marker.SetAnchor(0.5f, 0.5f); 
                    } else
                    {
                        // Maps the offset onto the marker's vertical anchor fraction, where 0 is
                        // the top and 1 is the bottom. For example, 1 gives 1.0, -1 gives 0.0 and
                        // 0.5 gives 0.75.
                        float anchorY = (0.5f * verticalOffset) + 0.5f;
                        marker.SetAnchor(0.5f,anchorY); 
                    }
                }
            }
                catch
            {
            }
			geoPoint.marker = marker;
			return marker;
		}

		public void PanMapOutForSinglePoint()
		{
			View mapView = ChildFragmentManager.FindFragmentById (Resource.Id.mapFurrag).View;

			// The camera is moved only after the map view's next global layout, because it needs a
			// laid-out view. The listener removes itself so that it runs once.
			if (mapView.ViewTreeObserver.IsAlive)
			{
				GlobalLayoutListener gll = null;
				gll = new GlobalLayoutListener(() =>
					{
						var bounds = new LatLngBounds.Builder();
						listGeoPoints.ForEach(geoPoint => { bounds.Include(geoPoint.position); });

						mapView.ViewTreeObserver.RemoveGlobalOnLayoutListener (gll);

						// Centres on nodeLatLng at zoom level 15.
						CameraPosition cameraPosition = new CameraPosition.Builder().Target(nodeLatLng).Zoom(15).Build();
						CameraUpdate cam = CameraUpdateFactory.NewCameraPosition(cameraPosition);
						_map.MoveCamera(cam);
					});
				mapView.ViewTreeObserver.AddOnGlobalLayoutListener (gll);
			}

			// Set even when the view tree observer is not alive and no listener was added.
			mapHasPannedOut = true;
		}

		public void PanMapOutForMultiplePoints()
		{
			// Only with two or more points. A single point gives bounds with no area, which the
			// single-point method handles instead.
			if (listGeoPoints.Count() > 1)
			{
				View mapView = ChildFragmentManager.FindFragmentById (Resource.Id.mapFurrag).View;

				if (mapView.ViewTreeObserver.IsAlive)
				{
					GlobalLayoutListener gll = null;
					gll = new GlobalLayoutListener(() =>
						{
							var bounds = new LatLngBounds.Builder();
							listGeoPoints.ForEach(geoPoint => { bounds.Include(geoPoint.position); });

							mapView.ViewTreeObserver.RemoveGlobalOnLayoutListener (gll);

							// NewLatLngBounds needs the map view's size, hence the wait for
							// layout. The 50 is the padding in pixels around the bounds.
							CameraUpdate cam = CameraUpdateFactory.NewLatLngBounds(bounds.Build (), 50);
							_map.MoveCamera(cam);
						});

					mapView.ViewTreeObserver.AddOnGlobalLayoutListener (gll);
				}
			}
			
			mapHasPannedOut = true;
		}


		public List<GeoPointV2> GenerateGeoPoints(bool showParent)
		{		
			List<GeoPointV2> listGeoPoints = new List<GeoPointV2>();
						
			int nodeCounter = 0;
			// Each node is cast to Node.GeoTag, so any other node type throws here. Points are
			// produced in listGeoPointNodes order, so index 0 is the parent when showParent is
			// set.
			listGeoPointNodes.ForEach(node =>
				{
					Node.GeoTag geoTagNode = (Node.GeoTag)node;

					double lat = geoTagNode.Lat;
					double lon = geoTagNode.Long;

					BitmapDescriptor bitmapDescriptor;

					// Get icon file (if any)
					string iconFilePath = GetMarkerIconFilePath(geoTagNode, activity.activityDensity);

					var display = Activity.WindowManager.DefaultDisplay;
					var metrics = new DisplayMetrics();
					display.GetMetrics(metrics);
					int densityDpi = (int)metrics.DensityDpi;

					if (!string.IsNullOrEmpty(iconFilePath))
					{
					    var bitmap = BitmapFactory.DecodeFile(iconFilePath);                        				

						// Adjust bitmap per set pin size
						bitmap.Density = 160;
						bitmap = AdjustImageByDensityDpi(bitmap, densityDpi);
					    bitmapDescriptor = BitmapDescriptorFactory.FromBitmap(bitmap);
					}
                    else
                    {
                        // Display icon
                        if (showParent && nodeCounter == 0)
                        {
                            // parent gets a different colour
                            bitmapDescriptor = BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueRed);
                        }
                        else
                        {
                            // Without a cached icon, only the parent point (counter 0 with
                            // showParent set) is red; every other point is green.
                            bitmapDescriptor = BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueGreen);
                        }
					}

					listGeoPoints.Add(
						new GeoPointV2(
							geoTagNode.ID,
							geoTagNode.Name,
							geoTagNode.Subtitle,
							geoTagNode.SortOrder,
							new LatLng(lat, lon),
							null,
							bitmapDescriptor						
						)
					);

					nodeCounter++;
				});
			return listGeoPoints;
		}

        private void MapOnMarkerClick(object sender, GoogleMap.MarkerClickEventArgs markerClickEventArgs)
        {
            // Marking the event handled stops the map's default reaction; this handler toggles the
            // info window itself instead.
            markerClickEventArgs.Handled = true;

            var marker = markerClickEventArgs.Marker;
		    if (!marker.IsInfoWindowShown)
		    {
                marker.ShowInfoWindow();
            }
		    else
		    {
                marker.HideInfoWindow();
		    }
        }

		private void HandleInfoWindowClick(object sender, GoogleMap.InfoWindowClickEventArgs infoWindowClickEventArgs)
		{
			// Handle click on popup - assumes users has clicked on "More..."/"Speisekarte"
			CircleOptions circleOptions = new CircleOptions ();
			circleOptions.InvokeCenter (nodeLatLng);
			circleOptions.InvokeRadius (100);

			Marker markerClicked = infoWindowClickEventArgs.Marker;

			// Find the geopoint that was clicked
			string clickedNodeID = string.Empty;
			if (listGeoPoints.Count > 0)
			{
				// Finds the geo point whose stored marker has the same Id as the clicked marker,
				// and takes its node ID.
				clickedNodeID = listGeoPoints.Where (g => g.marker != null).Where (g => markerClicked.Id.Equals (g.marker.Id)).FirstOrDefault().nodeID;
			}

			// Now we are actually navigating to this node
			NavigateToNode(clickedNodeID);
		}

		/// <summary>
		/// Navigation rules: into the node when it has geotag children or a non-empty AliasUri.
		/// Otherwise the target is its parent if the points were children, or its grandparent if
		/// they were grandchildren. Nothing happens when the relationship is none or the target is
		/// not found.
		/// </summary>
		public void NavigateToNode(string _nodeID)
		{
			CoreApplication app = (CoreApplication)((Activity)activity).Application;

			if (listGeoPointNodes != null)
			{
		        var nodeWithID = listGeoPointNodes.ToList().Where (n => n.ID == _nodeID).FirstOrDefault();
		        int grandChildCount = app.NodeStore.Children(nodeWithID.ID).Where(n => n.Type.StartsWith("Node.GeoTag")).ToList().Count;
				if (grandChildCount > 0)
				{
					// if we have a geoTag with Children, navigate into the geoTag
					NavigationProcessor.StartNavigationIntent(nodeWithID, activity);
				}
                else if (!string.IsNullOrEmpty(nodeWithID.AliasUri))
                {
                    // if we have a geotag with an AliasUri, navigate into the geoTag
                    NavigationProcessor.StartNavigationIntent(nodeWithID, activity);
                }
				else
				{
					// Navigate to parent of this node
					var parent = app.NodeStore.NodeWithID (nodeWithID.ParentID);
					// Navigate to grandfather of this node
					INode grandFatherNode = null;
					if (parent != null)
						grandFatherNode = app.NodeStore.NodeWithID (parent.ParentID);

					if (geoTagRelationshipToNode == GeoTagRelationshipToNode.child)
					{
						if (parent != null)
							NavigationProcessor.StartNavigationIntent(parent, activity);
					}
					else if (geoTagRelationshipToNode == GeoTagRelationshipToNode.grandchild)
					{
						if (grandFatherNode != null)
							NavigationProcessor.StartNavigationIntent(grandFatherNode, activity);
					}
				}
			}
		}

		public override void OnResume()
		{
			base.OnResume();

			try
			{
				if (SetupMapIfNeeded() && _map != null)
				{
				    if (showUserLocation)
				    {
				        _map.MyLocationEnabled = true;
				    }

				    // Paired with the removals in OnPause, so handlers are not added twice across
				    // resume cycles.
				    _map.MarkerClick += MapOnMarkerClick;
					_map.InfoWindowClick += HandleInfoWindowClick;			
				}
			}
			catch
			{
			}
		}
		
		public override void OnPause()
		{
			base.OnPause();

			try
			{
	            if (_map != null)
	            {
	                if (showUserLocation)
	                {
	                    // Turns off the user-location layer while paused; OnResume turns it back
	                    // on.
	                    _map.MyLocationEnabled = false;    
	                }

	                if (_map != null)
	                {
	                    _map.MarkerClick -= MapOnMarkerClick;
	                    _map.InfoWindowClick -= HandleInfoWindowClick;
	                }
				}
			}
			catch
			{
			}
		}

		/************************* Fragment lifecycle overrides *************************/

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

		protected Bitmap AdjustImageByDensityDpi(Bitmap image, int mDpi)
		{
			var srcDpi = image.Density;

			// Scales by mDpi/srcDpi with rounding and then halves the result, using integer
			// division. For example, a 64-pixel width with srcDpi 160 and mDpi 480: (30720 + 80) /
			// 160 = 192, and 192 / 2 = 96.
			var newImageW = (image.Width * mDpi + srcDpi / 2) / srcDpi / 2;
			var newImageH = (image.Height * mDpi + srcDpi / 2) / srcDpi / 2;

			Bitmap resizedbitmap = Bitmap.CreateScaledBitmap (image, newImageW, newImageH, true);
			// Tags the result with the target density so that it is not scaled again when drawn.
			resizedbitmap.Density = mDpi;

			return resizedbitmap;
		}

		/// <summary>
		/// Returns the cached PNG path for the node's Style.Icon tag. Returns null when the tag is
		/// absent or the file does not exist, and the caller then uses a default marker.
		/// </summary>
		private static string GetMarkerIconFilePath(INode geoTag, float _displayDensity)
		{
			if (geoTag.Tags.ContainsKey("Style.Icon"))
			{
				var iconName = geoTag.Tags["Style.Icon"];

				var filePath = BrowserViewHelper.GenerateCachedFilePath(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), iconName, ".png");
				var fileInfo = new System.IO.FileInfo(filePath);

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
		public override void OnDestroy()
		{
			GC.Collect();
			base.OnDestroy();
		}
	}
}
