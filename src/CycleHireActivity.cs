/*
 * Drives a portrait screen that shows one node from the app's node store and its children, either
 * as a map with a bottom slider of tabbed lists and a context view, or as a single scrolling list.
 * OnCreate reads the root node ID from the intent, fills the node fields in InstantiateDataObjects
 * and then builds the toolbar, an optional side drawer and the list fragments. Each list fragment
 * is stored in dictActivityTabListFragments under a string key, and RefreshLists, RefreshView and
 * the context view code later find them by those keys. Menu actions, session reset and cache
 * expiry all go through GetNodesandRefreshUI, which asks NavigationProcessor for fresh nodes and
 * then redraws the lists on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Support.Design.Widget;
using Android.Views;
using Android.Widget;
using Android.Graphics;

using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Util;
using Gcm.Client;

using FragmentTransaction = Android.Support.V4.App.FragmentTransaction;

namespace Core
{
	/// <summary>
	/// Activity locked to portrait. It implements ICoreActivity so the shared application and
	/// navigation code can show toasts and progress, reset the session and refresh its views, and
	/// it registers itself with the application's activity tracker while it lives.
	/// </summary>
	[Activity(Label = "LCHS", ScreenOrientation = ScreenOrientation.Portrait)]
	public class CycleHireActivity : Base_ActionBarActivity, ICoreActivity, View.IOnClickListener
	{
		/// <summary>
		/// Application object, cast once in OnCreate. OnResume checks it for null because it can
		/// run without OnCreate having set it.
		/// </summary>
		private CoreApplication app;

		public FrameLayout mainLayout;

		/// <summary>
		/// Bottom slider, created only when the root node is a MapListingNavigator; otherwise it
		/// stays null, which OnBackPressed and the drawer callbacks check for.
		/// </summary>
		public SliderLayout sliderLayout;
		public ContextViewLayout contextViewLayout;

		public RelativeLayout sliderBackContent;
		public RelativeLayout sliderFrontContent;

		/// <summary>
		/// Container for the pinned list fragment, added on top of the main layout in both layouts.
		/// </summary>
		public LinearLayout layoutPintToTop;

		public CycleHireMapFragment mapFragment;

		public Android.Support.V7.Widget.Toolbar toolbar;
		public TextView toolbarTitle;

		public DrawerLayout drawerLayout;
		public TabLayout tabLayout;
		public ViewPager viewPager;
		public PagerAdapter_v2 adapter;
		public Android.Support.V7.Widget.SearchView searchView;
		public MyActionBarDrawerToggle drawerToggle;
		public ProgressDialog pd;

		public ListFragment_v2 contextViewListFragment;

		IMenuItem refreshMenuItem;

		/// <summary>
		/// Slider heights as fractions of the activity height, passed to SliderLayout.Init.
		/// InstantiateDataObjects may replace them from tags on the Tabs node.
		/// </summary>
		public double sliderMinHeight = 0.2;
		public double sliderMaxHeight = 0.8;
		public ScrollView drawerScrollView;

		/// <summary>
		/// One entry per Node.Group child of the Tabs node, sorted by SortOrder; it stays null when
		/// the root has no Tabs child, and then no tabs or pager are built.
		/// </summary>
		public List<TabNodeGroup> listTabNodeGroups;
		public IEnumerable<INode> listContextItems;

		/// <summary>
		/// Direct children of the root tagged Style.Cell.PinToTop. RefreshLists rebuilds this list
		/// from the store.
		/// </summary>
		public List<INode> listNodesToPinToTop;
		public INode geoTagNode;
		/// <summary>
		/// Child of the root tagged Style.Page.Drawer, found by SetStylePageDrawerNode. When it is
		/// null the drawer is locked closed and the home button finishes the activity.
		/// </summary>
		public INode StylePageDrawerNode;

		public string	StylePageDrawerSide = "left";

		public string	toolbarBackgroundColour;
		public bool		addedAutoCompleteTextBox = false;

		/// <summary>
		/// Bitmaps kept for this activity's lifetime. OnDestroy recycles and disposes each one and
		/// then empties the dictionary.
		/// </summary>
		private IDictionary<string, Bitmap> _dictBitmapCache = new Dictionary<string, Bitmap>();

		/// <summary>
		/// Root node ID of this screen. It is added to the application's list of browser IDs in
		/// OnCreate and removed again in OnDestroy.
		/// </summary>
		public string ActivityBrowserID = null;

		/// <summary>
		/// Last slider top reported while the context menu was closed, recorded by
		/// SetLocateMeButtonPosition.
		/// </summary>
		public int sliderVerticalRange = 0;

		/// <summary>
		/// Stays false until the first OnResume ends, so the cache expiry check in OnResume is
		/// skipped on the resume that follows creation.
		/// </summary>
		private bool activityIsActive = false;

		public IDictionary<string, Bitmap> BitmapCache
		{
			get
			{
				return _dictBitmapCache;
			}
		}

		private bool _activityCreated = false;
		/// <summary>
		/// Guards registration in the activity tracker so the same instance is added only once.
		/// </summary>
		public bool activityCreated
		{
			get
			{
				return _activityCreated;
			}
			set
			{
				_activityCreated = value;
			}
		}

		public string activityRefTrackingID { get; set; }

		/// <summary>
		/// Saves the node ID from the starting intent. OnCreate does not read it back, because any
		/// restored state leads to a restart at the brand content node.
		/// </summary>
		protected override void OnSaveInstanceState (Bundle savedInstanceState)
		{
			savedInstanceState.PutString ("nodeID", this.Intent.GetStringExtra ("NodeID"));
						
			base.OnSaveInstanceState (savedInstanceState);
		}

		protected override void OnRestoreInstanceState (Bundle savedInstanceState)
		{
			base.OnRestoreInstanceState (savedInstanceState);
		}

		protected override void OnCreate (Android.OS.Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			app = (CoreApplication)this.Application;

			#region Workaround for 92929190

			// When the activity is being recreated from saved state, it finishes itself with no
			// animation and starts a fresh root CycleHireActivity for app.BrandContent. The rest
			// of OnCreate still runs on this instance; the restart is only queued on the UI
			// thread. Any exception here is ignored.
			try
			{
				if (savedInstanceState != null)
				{
					RunOnUiThread(() =>
						{
							this.Finish();
							this.OverridePendingTransition(0, 0);

							Intent loginsIntent = new Intent();
							loginsIntent.SetClass(this, typeof(CycleHireActivity));
							loginsIntent.PutExtra("IsRoot", true);
							loginsIntent.PutExtra("NodeID", app.BrandContent);

							this.StartActivity(loginsIntent);
							this.OverridePendingTransition(0, 0);
						});
				}
			}
			catch
			{
			}

			#endregion

			try
			{
				// Set first, so code that calls back through app.CurrentActivity while the screen
				// is being built reaches this instance.
				app.CurrentActivity = this;

				pd = new ProgressDialog(this);

				SetContentView(Resource.Layout.Options_Web_Drawer);

				// Populate fields needed for activity
				InstantiateDataObjects(this.Intent.GetStringExtra("NodeID"));

				// Get device metrics
				GetMetrics();

				// InstantiateDataObjects must run before this line, because nodeRoot comes from
				// it. If the node ID is unknown, the outer catch shows the exception as a toast.
				ActivityBrowserID = nodeRoot.ID;

				if (!app.ActivityBrowserIDs.Contains(ActivityBrowserID))
					app.ActivityBrowserIDs.Add(ActivityBrowserID);
				
				if (activityCreated == false)
					app.ActivityReferenceTracker.Add(this);
				activityCreated = true;

				// Unboxes the IsRoot extra directly. Every intent built in this class sets it. A
				// missing extra throws, and the outer catch turns that into a toast.
				activityIsRoot = (bool)this.Intent.Extras.Get("IsRoot");

				mainLayout = (FrameLayout)this.FindViewById(Resource.Id.mainLayout);

				#region Toolbar

				toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar); 

				toolbarTitle = FindViewById<TextView> (Resource.Id.toolbar_title);

				// Set the support Toolbar to act as the activity's Action bar
				SetSupportActionBar(toolbar); 
				SupportActionBar.SetDisplayShowTitleEnabled(true);

				// Show the up '<' button on the toolbar if not root activity
				if (!activityIsRoot)
					SupportActionBar.SetDisplayHomeAsUpEnabled(true);

				SupportActionBar.SetHomeButtonEnabled(true);

				#endregion


				#region Drawer

				// Fills StylePageDrawerNode and StylePageDrawerSide through side effects; the
				// return value is not used.
				SetStylePageDrawerNode(nodeRoot, listChildren);

				drawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);

				if (StylePageDrawerNode != null)
				{
					drawerToggle = new MyActionBarDrawerToggle(this, drawerLayout, toolbar, Resource.String.drawer_open, Resource.String.drawer_close);

					// Closing the drawer only rebuilds the options menu. Opening it also pauses
					// the slider, when one exists, before doing the same.
					drawerToggle.DrawerClosed += (object s, ActionBarDrawerEventArgs e) =>
					{
						SupportInvalidateOptionsMenu();
					};

					drawerToggle.DrawerOpened += (object s, ActionBarDrawerEventArgs e) =>
					{
						if (sliderLayout != null)
							sliderLayout.Paused = true;
						SupportInvalidateOptionsMenu();
					};

					drawerLayout.SetDrawerListener(drawerToggle);

					LinearLayout layoutdrawer_layout = FindViewById<LinearLayout>(Resource.Id.layoutdrawer_layout);

					// Creates a scroll view in code with a fixed ID so the drawer list fragment
					// can be added to it as its container.
					drawerScrollView = new ScrollView(this);
					drawerScrollView.Id = 3;
					LinearLayout.LayoutParams drawerLinearLayoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent);
					drawerScrollView.LayoutParameters = drawerLinearLayoutParams;
					layoutdrawer_layout.AddView(drawerScrollView);

					if(StylePageDrawerNode.HasTags() && StylePageDrawerNode.Tags.ContainsKey("Style.Body.BackgroundColor"))
						drawerScrollView.SetBackgroundColor (Color.ParseColor(StylePageDrawerNode.Tags ["Style.Body.BackgroundColor"]));

					List<INode> listMenuNodes = app.NodeStore.Children(StylePageDrawerNode.ID).ToList(); 
					FragmentTransaction drawerTransactionFragment = SupportFragmentManager.BeginTransaction();
					// The drawer list shows the children of the drawer node. Its key,
					// drawerCycleHireListFragment, is what RefreshLists uses later to rebuild the
					// menu.
					ListFragment_v2 drawerListFragment = new ListFragment_v2(StylePageDrawerNode.ID, listMenuNodes, false, false, "", true, true);
					drawerTransactionFragment.Add(drawerScrollView.Id, drawerListFragment, "drawerCycleHireListFragment");
					drawerTransactionFragment.Commit();

					dictActivityTabListFragments["drawerCycleHireListFragment"] = drawerListFragment;

				}else
					drawerLayout.SetDrawerLockMode(1); // 1 = DrawerLayout.LockModeLockedClosed

				#endregion




				if (nodeRoot is Node.Container.MapListingNavigator)
				{

					LayoutInflater inflater = (LayoutInflater)GetSystemService(Context.LayoutInflaterService);
					// The slider and then the context view are inflated and added to the main
					// frame in this order, so the context view is drawn above the slider. Both
					// take activityHeightPx, which GetMetrics filled in earlier.
					sliderLayout = inflater.Inflate(Resource.Layout.CycleHireBottomSlider, null) as SliderLayout;
					mainLayout.AddView(sliderLayout);
					sliderBackContent = (RelativeLayout)this.FindViewById(Resource.Id.layoutSliderBackContent);
					sliderFrontContent = (RelativeLayout)this.FindViewById(Resource.Id.layoutSliderFrontContent);

					sliderLayout.Init(sliderFrontContent, false, activityHeightPx, sliderMinHeight, sliderMaxHeight, this);

					contextViewLayout = inflater.Inflate(Resource.Layout.ContextView1, null) as ContextViewLayout;
					mainLayout.AddView(contextViewLayout);

					LinearLayout contextviewBackgroundLayout = (LinearLayout)this.FindViewById(Resource.Id.contextview_background_layout);
					contextViewLayout.Init(contextviewBackgroundLayout, this);




					if (geoTagNode != null)
					{
						// The map fragment goes into the slider's back content, so it needs
						// sliderLayout to be inflated first. Without a GeoTag child there is no
						// map, and mapFragment stays null.
						AddMapFragment();
					}

					if (listTabNodeGroups != null)
					{
						tabLayout = (TabLayout)this.FindViewById(Resource.Id.tabLayout);

						// Add List Tabs
						listTabNodeGroups.ForEach(item =>
							{
								// Adds one empty tab per group. The loop below replaces each with
								// the adapter's custom view, using the same index into
								// listTabNodeGroups.
								tabLayout.AddTab(tabLayout.NewTab());
							});

						tabLayout.TabGravity = TabLayout.GravityFill;
						tabLayout.SetSelectedTabIndicatorColor((int)Color.ParseColor("#EF0000"));

						viewPager = FindViewById<ViewPager>(Resource.Id.viewPager);
						adapter = new PagerAdapter_v2(SupportFragmentManager, listTabNodeGroups, this);
						viewPager.Adapter = adapter;

						// Keeps up to two pages on each side of the current page alive. With three
						// tabs, all pages stay created, so their fragments stay in the dictionary
						// for RefreshLists.
						viewPager.OffscreenPageLimit = 2;

						// The two listeners keep the tabs and the pager in step in both
						// directions. Selecting a tab also drives the slider.
						viewPager.AddOnPageChangeListener(new TabLayout.TabLayoutOnPageChangeListener(tabLayout));
						tabLayout.SetOnTabSelectedListener(new OnTabSelectedListener(viewPager, sliderLayout));

						for (int i = 0; i < tabLayout.TabCount; i++)
						{
							TabLayout.Tab tab = tabLayout.GetTabAt(i);
							tab.SetCustomView(adapter.GetTabView(i, listTabNodeGroups[i]));
						}
					}

				}
				else
				{
					// Without a map navigator, the children of the root are shown in one scrolling
					// list inside two views built in code. Their fixed IDs let the fragment
					// transaction find the container.
					ScrollView singleListScrollView = new ScrollView(this);
					mainLayout.AddView(singleListScrollView);
					singleListScrollView.Id = 99;

					LinearLayout singleListLayout = new LinearLayout(this);
					singleListLayout.Orientation = Android.Widget.Orientation.Vertical;
					singleListLayout.Id = 98;
					singleListScrollView.AddView(singleListLayout);

					FragmentTransaction singleListTransactionFragment = SupportFragmentManager.BeginTransaction();
					ListFragment_v2 singleListFragment = new ListFragment_v2(nodeRoot.ID, listChildren.ToList(), false, false, "", true, false);
					singleListTransactionFragment.Add(singleListLayout.Id, singleListFragment, "singleCycleHireListFragment");
					singleListTransactionFragment.Commit();

					dictActivityTabListFragments["singleCycleHireListFragment"] = singleListFragment;
				}

				// Add pinToTopCycleHireListFragment
				layoutPintToTop = new LinearLayout(this);
				LinearLayout.LayoutParams pinToTopLayoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
				layoutPintToTop.LayoutParameters = pinToTopLayoutParams;
				layoutPintToTop.Id = 22;
				mainLayout.AddView(layoutPintToTop);

				FragmentTransaction pinToTopTransactionFragment = SupportFragmentManager.BeginTransaction();
				// The pinned fragment is built in both layouts. RefreshLists looks it up without
				// checking that it exists.
				ListFragment_v2 pinToTopListFragment = new ListFragment_v2(nodeRoot.ID, listNodesToPinToTop, true, false, String.Empty, false, false);
				pinToTopTransactionFragment.Add(layoutPintToTop.Id, pinToTopListFragment, "pinToTopCycleHireListFragment");
				pinToTopTransactionFragment.Commit();

				dictActivityTabListFragments["pinToTopCycleHireListFragment"] = pinToTopListFragment;

				// The action bar's own title is blanked and the custom toolbar TextView shows the
				// node name instead, so the header font and colour tags can be applied to it.
				SupportActionBar.Title = string.Empty;

				toolbarTitle.Text = nodeRoot.Name;
				toolbarTitle.Visibility = ViewStates.Visible;
				toolbarTitle.SetTextSize (ComplexUnitType.Sp, 20);
				toolbarTitle.SetTextColor (Color.ParseColor ("#FFFFFF"));

				if (nodeRoot.HasTags ()) 
				{
					if (nodeRoot.Tags.ContainsKey ("Style.Header.FontName")) 
					{
						try 
						{
							// The font tag holds a font name without extension; ".ttf" is appended
							// here. A missing font or any load error leaves the default typeface
							// in place.
							Typeface fontTitle = app.GetTypeFace (this, nodeRoot.Tags ["Style.Header.FontName"] + ".ttf");
							if (fontTitle != null) 
							{
								toolbarTitle.SetTypeface (fontTitle, TypefaceStyle.Normal);
							}
						}
						catch 
						{ }
					}

					if (nodeRoot.Tags.ContainsKey ("Style.Header.BackgroundColor")) 
					{
						// Kept in a field as well as applied here, so other code can reuse the
						// header colour.
						toolbarBackgroundColour = nodeRoot.Tags ["Style.Header.BackgroundColor"];
						toolbar.SetBackgroundColor (Color.ParseColor (toolbarBackgroundColour));
					}
				}

			}
			catch (Exception exception)
			{
				ShowToast(exception.ToString());
			}
		}

		/// <summary>
		/// Creates the map for geoTagNode and adds it to the slider's back content. It must only
		/// run after the slider layout has been inflated.
		/// </summary>
		public void AddMapFragment()
		{
			FragmentTransaction transactionFragment = SupportFragmentManager.BeginTransaction();
			mapFragment = CycleHireMapFragment.newInstance(geoTagNode, "mapfragment", activityHeightPx);
			transactionFragment.Add(Resource.Id.layoutSliderBackContent, mapFragment);
			transactionFragment.Commit();
		}


		/// <summary>
		/// Closes the slider before moving the camera, so the selected marker is not hidden behind
		/// the open lists.
		/// </summary>
		public void SelectMapMarker(Node.GeoTag nodeGeoTag)
		{
			CloseSlider();

			mapFragment.AnimateCameraToLatLon(nodeGeoTag, true);
		}


		/// <summary>
		/// Loads the root node and its children, then derives the context menu items, pinned nodes,
		/// the first direct GeoTag child and the first direct Tabs child. For the Tabs node,
		/// optional Gesture.Min and Gesture.Max tags set the slider fractions, parsed with the
		/// invariant culture: "0.35" gives 0.35, and text that does not parse leaves 0.2 or 0.8.
		/// The groups under Tabs become listTabNodeGroups, sorted by SortOrder.
		/// </summary>
		public void InstantiateDataObjects(string nodeRootID)
		{
			nodeRoot = app.NodeStore.NodeWithID(nodeRootID);
			listChildren = app.NodeStore.Children(nodeRootID).ToList();

			listContextItems = listChildren.Where(n => n is Node.FormControls.ContextItem).ToList();
			listNodesToPinToTop = listChildren.Where(n => n.ParentID == nodeRoot.ID && n.HasTags() && n.Tags.ContainsKey("Style.Cell.PinToTop")).ToList();
			geoTagNode = listChildren.Where(n => n.ParentID == nodeRoot.ID && n is Node.GeoTag).FirstOrDefault();

			INode neTabs = listChildren.Where(n => n.ParentID == nodeRoot.ID && n is Node.Container.Tabs).FirstOrDefault();


			if (neTabs != null)
			{
				if (neTabs.HasTags() && neTabs.Tags.ContainsKey("Style.Cell.PinToBottom.Gesture.Min"))
				{
					sliderMinHeight = 0.2;
					double parsedMinHeight;
					if (double.TryParse(neTabs.Tags["Style.Cell.PinToBottom.Gesture.Min"], NumberStyles.Float, CultureInfo.InvariantCulture, out parsedMinHeight))
						sliderMinHeight = parsedMinHeight;
				}

				if (neTabs.HasTags() && neTabs.Tags.ContainsKey("Style.Cell.PinToBottom.Gesture.Max"))
				{
					sliderMaxHeight = 0.8;
					double parsedMaxHeight;
					if (double.TryParse(neTabs.Tags["Style.Cell.PinToBottom.Gesture.Max"], NumberStyles.Float, CultureInfo.InvariantCulture, out parsedMaxHeight))
						sliderMaxHeight = parsedMaxHeight;
				}

				// Only children of type Node.Group become tabs. Each group's own children are
				// fetched below into its Nodes list.
				IEnumerable<INode> listNodes = app.NodeStore.Children(neTabs.ID, "Node.Group").ToList().OrderBy(n => n.SortOrder);

				listTabNodeGroups = new List<TabNodeGroup>();

				listNodes.ForEach(item =>
					{
						TabNodeGroup tabNodeGroup = new TabNodeGroup
						{
							ID = item.ID,
							Name = item.Name,
							SortOrder = item.SortOrder,
							AliasUri = item.AliasUri,
							Node = app.NodeStore.NodeWithID(item.ID),
							Nodes = app.NodeStore.Children(item.ID).ToList()
						};

						listTabNodeGroups.Add(tabNodeGroup);

					});
			}
		}



		/// <summary>
		/// Walks the direct children of the root and keeps the last one tagged Style.Page.Drawer,
		/// storing the lowercased tag value as the drawer side. Fields that were already set are
		/// not cleared when no child matches, and the method returns null, so callers use the
		/// fields. The loop reads node.Tags without the HasTags check used elsewhere.
		/// </summary>
		public INode SetStylePageDrawerNode(INode _nodeRoot, IEnumerable<INode> _listChildren)
		{
			_listChildren.ForEach(node =>
				{
					if (node.ParentID == _nodeRoot.ID && node.Tags.ContainsKey("Style.Page.Drawer"))
					{
						StylePageDrawerNode = node;
						StylePageDrawerSide = node.Tags["Style.Page.Drawer"].ToLowerInvariant(); //left or right
					}
				});

			return null;
		}

		/// <summary>
		/// Opens the context view and shows the children of the given node in it. The first call
		/// adds a list fragment; later calls replace it with slide animations.
		/// CommitAllowingStateLoss followed by ExecutePendingTransactions applies the change at
		/// once, even if state has already been saved. The new fragment is stored both in
		/// contextViewListFragment and under the key contextViewListFragment.
		/// </summary>
		public void ProcessNodesInContextView(INode _rootNode, string origin)
		{
			RunOnUiThread(() =>
				{
					contextViewLayout.AnimateOpenContextView();

					HideProgress();

					List<INode> listNodes = app.NodeStore.Children(_rootNode.ID).ToList();
					ListFragment_v2 contextListFragment = new ListFragment_v2(_rootNode.ID, listNodes, true, false, "", true, false);
					string key = "contextViewListFragment";

					if (contextViewListFragment == null)
					{
						FragmentTransaction transactionFragment = SupportFragmentManager.BeginTransaction();
						transactionFragment.Add(contextViewLayout.contextViewContent.Id, contextListFragment, key);
						transactionFragment.CommitAllowingStateLoss();
						SupportFragmentManager.ExecutePendingTransactions();

					}
					else
					{
						FragmentTransaction transactionFragment = SupportFragmentManager.BeginTransaction();
						transactionFragment.SetCustomAnimations(Resource.Drawable.compose_slide_up, Resource.Drawable.compose_slide_down);
						transactionFragment.Replace(contextViewLayout.contextViewContent.Id, contextListFragment, key);
						transactionFragment.CommitAllowingStateLoss();
						SupportFragmentManager.ExecutePendingTransactions();
					}

					contextViewListFragment = contextListFragment;
					dictActivityTabListFragments[key] = contextViewListFragment;
				});
		}



		/// <summary>
		/// Requires mapFragment, so it is only meaningful in the map layout.
		/// </summary>
		public void ShowNavigateButton()
		{
			mapFragment.btnNavigate.Visibility = ViewStates.Visible;
		}


		/// <summary>
		/// Back closes the innermost open layer first, the context view and then the slider. Only
		/// when neither is open does it leave the activity.
		/// </summary>
		public override void OnBackPressed()
		{
			if ((contextViewLayout != null) && (contextViewLayout.contextViewIsOpen == true))
				contextViewLayout.AnimateCloseContextView();

			else if ((sliderLayout != null) && (sliderLayout.IsOpen == true))
				CloseSlider();

			else
				base.OnBackPressed();
		}

		/// <summary>
		/// Requires sliderLayout, which exists only in the map layout.
		/// </summary>
		public void CloseSlider()
		{
			sliderLayout.SetState(false, true);

		}

		/// <summary>
		/// Hides the navigate button, clears the selected marker and removes the context list
		/// fragment and its views. contextViewListFragment keeps its value, so the next
		/// ProcessNodesInContextView takes the Replace path.
		/// </summary>
		public void ResetContextView()
		{
			mapFragment.btnNavigate.Visibility = ViewStates.Gone;

			mapFragment.DeselectSelectedMarker();

			if (contextViewListFragment != null)
			{
				FragmentTransaction transactionFragment = SupportFragmentManager.BeginTransaction();
				transactionFragment.Remove(contextViewListFragment);
				transactionFragment.Commit();
				contextViewLayout.contextViewContent.RemoveAllViews();
				contextViewLayout.contextViewContent.Invalidate();
			}
		}



		/// <summary>
		/// Reads the full display size in pixels into the activity size fields. The slider, the map
		/// and the toolbar text box all use these values.
		/// </summary>
		public void GetMetrics()
		{
			Display display = WindowManager.DefaultDisplay;
			DisplayMetrics displayMetrics = new DisplayMetrics();
			display.GetMetrics(displayMetrics);
			activityWidthPx = displayMetrics.WidthPixels;
			activityHeightPx = displayMetrics.HeightPixels;
		}

		protected override void OnStart()
		{
			base.OnStart();
		}

		/// <summary>
		/// Places the locate-me button above the slider top. The gap is 40dp in pixels, rounded,
		/// plus a quarter of that: at density 2.0, 40 × 2 + 0.5 gives 80, and the button Y becomes
		/// currentTop − (80 + 20) = currentTop − 100. The slider position is only recorded while
		/// the context menu is closed.
		/// </summary>
		public void SetLocateMeButtonPosition(int currentTop, bool contextMenuIsOpen)
		{
			if (contextMenuIsOpen == false)
				sliderVerticalRange = currentTop;

			ImageButton imgBtnLocateMe = FindViewById<ImageButton>(Resource.Id.btnLocateMe);
			if (imgBtnLocateMe != null)
			{

				int xx = (int)(40f * Resources.DisplayMetrics.Density + 0.5f);

				int newLocationY = currentTop - (xx + (xx / 4));

				mapFragment.btnMoveRelocateMe(newLocationY);
			}
		}


		protected override void OnResume()
		{
			base.OnResume();

			activityIsPaused = false;
			if (app != null)
			{
				app.CurrentActivity = this;

				// A GeoTag ID left by another screen is selected once on the map, if this screen
				// has one, and is then cleared in all cases so it is not applied again.
				if (string.IsNullOrEmpty (app.geoTagIDToSelectOnMap) == false) 
				{
					if (mapFragment != null) 
					{
						Node.GeoTag geoTag = (Node.GeoTag)app.NodeStore.NodeWithID (app.geoTagIDToSelectOnMap);

						if (geoTag != null)
							SelectMapMarker (geoTag);
					}

					app.geoTagIDToSelectOnMap = string.Empty;

				}

				// While ReturnToRoot is set, each non-root activity finishes itself on resume. The
				// root activity clears the flag, which ends the unwinding.
				if (app.ReturnToRoot)
				{
					if (!activityIsRoot)
						Finish();
					else
						app.ReturnToRoot = false;
				}

				// Runs only for the root activity and only on resumes after the first. When the
				// root node's cache expiry is set and UtcNow is later than it (CompareTo returns
				// 1), the nodes are fetched again.
				if (activityIsRoot && activityIsActive) 
				{
					INode rootNode = app.NodeStore.NodeWithID (nodeRoot.ID);

					if (rootNode.CacheExpires != DateTime.MinValue) 
					{
						if (DateTime.UtcNow.CompareTo (rootNode.CacheExpires) == 1) 
						{
							GetNodesandRefreshUI (null);
						}
					}
				}

			}

			activityIsActive = true;
		}

		protected override void OnPause()
		{
			base.OnPause();

			activityIsPaused = true;

			// Hides a showing progress dialog. On Android N and later it is also dismissed and
			// replaced with a new dialog, so pd never becomes null for the progress methods.
			if (pd != null && pd.IsShowing)
				RunOnUiThread(() =>
					{
						pd.Hide();
						if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.N)
						{
							pd.Dismiss();
							pd = new ProgressDialog(this);
						}

					});
		}

		/// <summary>
		/// Each cleanup step has its own try block, so a failure in one does not stop the others:
		/// dismissing the dialog, leaving the activity tracker, removing this browser ID from both
		/// application lists, and releasing the cached bitmaps.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Stop progress dialog onDestroy
			try
			{
				if (pd != null)
					pd.Dismiss();
			}
			catch (Exception)
			{
			}

			try
			{
				// The tracker is left alone while the application is exiting. Matching uses
				// reference equality so that only this instance is removed.
				if (app.AppIsExitting == false && app.ActivityReferenceTracker.Count > 0)
				{
					ICoreActivity ra = app.ActivityReferenceTracker.SingleOrDefault(a => ReferenceEquals(a, this));
					if (ra != null)
						app.ActivityReferenceTracker.Remove(ra);
				}
			}
			catch (Exception)
			{ }

			try
			{
				app.ActivityBrowserIDs.Remove(ActivityBrowserID);

				app.ActivityBrowserIDsToRemoveFromBackStack.Remove(ActivityBrowserID);
			}
			catch (Exception)
			{
			}


			try
			{
				_dictBitmapCache.ForEach(d =>
					{
						if (d.Value != null)
						{
							d.Value.Recycle();
							d.Value.Dispose();
						}
					});
				_dictBitmapCache.Clear();
			}
			catch (Exception)
			{ }
		}

		/// <summary>
		/// Adapts a C# Action to Android's global layout listener, so layout passes can be handled
		/// with a lambda.
		/// </summary>
		public class GlobalLayoutListener : Java.Lang.Object, ViewTreeObserver.IOnGlobalLayoutListener
		{
			private Action on_global_layout;

			public GlobalLayoutListener(Action onGlobalLayout)
			{
				on_global_layout = onGlobalLayout;
			}

			public void OnGlobalLayout()
			{
				on_global_layout();
			}
		}

		public void OnClick(View v)
		{
		}

		/// <summary>
		/// Adds toolbar icons only for context items whose name and icon type both match "refresh
		/// listings"/"refresh" or "search"/"search", ignoring case. Both are added with ID 1,
		/// because i never changes, so OnOptionsItemSelected matches them by title, not by ID.
		/// </summary>
		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			if (listContextItems != null && listContextItems.Count() != 0)
			{
				int i = 1;

				// Refresh is showing as an icon if the menu item is named 'refresh listings'
				listContextItems.ForEach(n =>
				{
					Node.FormControls.ContextItem contextItem = n as Node.FormControls.ContextItem;

					if (
							n.Name.ToLowerInvariant() == "refresh listings"
							&&
							contextItem.IconType.ToLowerInvariant() == "refresh"
						)
					{
						IMenuItem itemRefresh = menu.Add(0, i, 1, n.Name);
						itemRefresh.SetIcon(Resource.Drawable.ic_refresh_black_24dp);
						MenuCompat.SetShowAsAction(itemRefresh, MenuItemCompat.ShowAsActionIfRoom);
					}

					if (
							n.Name.ToLowerInvariant() == "search"
							&&
							contextItem.IconType.ToLowerInvariant() == "search"
						)
					{
						IMenuItem itemSearch = menu.Add(0, i, 2, n.Name);
						itemSearch.SetIcon(Resource.Drawable.ic_search_white_24dp);
						MenuCompat.SetShowAsAction(itemSearch, MenuItemCompat.ShowAsActionIfRoom);
					}
				});
			}
			return base.OnCreateOptionsMenu(menu);
		}

		public override bool OnPrepareOptionsMenu(IMenu menu)
		{
			// Menu IDs 21 and 22 are the login and logout items. Exactly one is visible, depending
			// on whether the AuthHeader setting is empty.
			IMenuItem loginMenuItem = menu.FindItem(21); // Login

			if (loginMenuItem != null)
			{
				if (String.IsNullOrEmpty(Settings.GetSetting(Application.Context, "AuthHeader")))
					loginMenuItem.SetVisible(true);
				else
					loginMenuItem.SetVisible(false);
			}

			IMenuItem logoutMenuItem = menu.FindItem(22); // Logout
			if (logoutMenuItem != null)
			{
				if (!String.IsNullOrEmpty(Settings.GetSetting(Application.Context, "AuthHeader")))
					logoutMenuItem.SetVisible(true);
				else
					logoutMenuItem.SetVisible(false);
			}

			return true;
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			// Without a drawer, the home button acts as Up and finishes the activity. With a
			// drawer, the toggle handles it.
			if (item.ItemId == Android.Resource.Id.Home && StylePageDrawerNode == null)
			{
				this.Finish();
			}

			// IDs 0 to 9 are context menu items, looked up by their title among listContextItems.
			// IDs 11 to 29 are account items, of which 21 and 22 are handled.
			if (item.ItemId >= 0 && item.ItemId < 10)
			{
				Node.FormControls.ContextItem selectedContextItem = listContextItems.FirstOrDefault(n => n.Name == item.TitleFormatted.ToString()) as Node.FormControls.ContextItem;

				if (selectedContextItem != null)
				{
					// Refresh listing
					if (selectedContextItem.Name.ToLowerInvariant() == "refresh listings")
					{
						// Before refreshing, the marker selection, the slider and the context view
						// are all closed, so the stale state does not stay on screen over the new
						// lists.
						if (mapFragment != null)
							mapFragment.DeselectSelectedMarker();
						if (sliderLayout != null)
							sliderLayout.SetState(false, true);
						if (contextViewLayout != null)
							contextViewLayout.AnimateCloseContextView();

						if (Utilities.DeviceIsConnected(this) == Utilities.DeviceConnectionStatus.Connected)
						{
							RunOnUiThread(() =>
								{
									// Replaces the refresh icon with a spinner layout.
									// GetNodesandRefreshUI clears it in its callback by setting
									// the action view back to null.
									item.SetActionView(Resource.Layout.widget_toolbar_refresh_icon);
								});

							GetNodesandRefreshUI(item);
						}else{
							RunOnUiThread(() =>
								{
									Toast.MakeText(this, "No network connection", ToastLength.Short).Show();
								});
						}
					}
					else if (selectedContextItem.Name.ToLowerInvariant() == "search")
					{
						if (Utilities.DeviceIsConnected(this) == Utilities.DeviceConnectionStatus.Connected)
						{
							Dictionary<string, string> dictNavAction = new Dictionary<string, string>();

							if (selectedContextItem.TargetUri.StartsWith("part://"))
							{
								dictNavAction.Add("InitType", "Query");
								dictNavAction.Add("Query", selectedContextItem.TargetUri);
							}
							else
							{
								dictNavAction.Add("InitType", "HandleControlClickEvent");
								dictNavAction.Add("ControlNodeID", selectedContextItem.ID);
							}

							NavigationProcessor.GetNodeIDForNavAction(dictNavAction, this, strNodeID =>
								{
									RunOnUiThread(() =>
										{
											Intent itemintent = new Intent();
											itemintent.SetClass(this, typeof(CycleHireActivity));
											itemintent.PutExtra("IsRoot", false);
											itemintent.PutExtra("NodeID", strNodeID);
											StartActivity(itemintent);
										});
								});
						}else{

							RunOnUiThread(() =>
								{
									Toast.MakeText(this, "No network connection", ToastLength.Short).Show();
								});

						}
					}
				}
			}
			else if (item.ItemId >= 11 && item.ItemId < 30)
			{
				switch (item.ItemId)
				{
				case 21: // login
					if (Utilities.DeviceIsConnected(this) == Utilities.DeviceConnectionStatus.Connected)
					{
						Dictionary<string, string> dictNavAction = new Dictionary<string, string>();
						dictNavAction.Add("InitType", "ServerLogin");

						NavigationProcessor.GetNodeIDForNavAction(dictNavAction, this, strNodeID =>
							{
								RunOnUiThread(() =>
									{
										Intent itemIntent = new Intent();
										// Login opens the node for the ServerLogin action in
										// ABS_Browser_Activity as a new task. When offline, the
										// toast text depends on whether the connection is still
										// being set up.
										itemIntent.SetClass(this, typeof(ABS_Browser_Activity));
										itemIntent.PutExtra("NodeID", strNodeID);
										itemIntent.AddFlags(ActivityFlags.NewTask);
										this.StartActivity(itemIntent);
									});
							});
					}
					else
					{
						if (Utilities.DeviceIsConnected(this) == Utilities.DeviceConnectionStatus.Connecting)
							Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
						else
							Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
					}
					break;
				case 22: // logout
					// Logout asks for confirmation first. Only Yes logs the user out and rebuilds
					// the menu so the login item returns.
					Android.Support.V7.App.AlertDialog.Builder builder = new Android.Support.V7.App.AlertDialog.Builder(this);
					builder.SetTitle(app.Localisation.GetStringWithKey("Logout"));
					builder.SetMessage(app.Localisation.GetStringWithKey("ConfirmLogout"));
					builder.SetPositiveButton(app.Localisation.GetStringWithKey("Yes"),
					 (sender, e) =>
					{
						LogOutUser();
						SupportInvalidateOptionsMenu();
					});
					builder.SetNeutralButton(app.Localisation.GetStringWithKey("No"),
					(sender, e) =>
					 {
					 });
					builder.Show();
					break;

				}
			}
			return base.OnOptionsItemSelected(item);
		}


		/// <summary>
		/// Root activities ask for InitType Root and others for Query, both using the root node's
		/// AliasUri. The HideProgress key is added with an empty value. When NavigationProcessor
		/// calls back, the spinner on the menu item, if any, is cleared and the lists are refreshed
		/// on the UI thread.
		/// </summary>
		public void GetNodesandRefreshUI(IMenuItem item)
		{
			Dictionary<string, string> dictNavAction = new Dictionary<string, string>();
			if (activityIsRoot)
			{
				dictNavAction.Add("InitType", "Root");
			}
			else
			{
				dictNavAction.Add("InitType", "Query");
			}

			dictNavAction.Add("Query", nodeRoot.AliasUri);
			dictNavAction.Add("HideProgress", "");

			NavigationProcessor.GetNodeIDForNavAction(dictNavAction, this, strNodeID =>
				{
					RunOnUiThread(() =>
						{
							if (item != null)
								item.SetActionView(null);
							RefreshView();
						});
				});
		}

		/// <summary>
		/// ResetSessionData is async void and is not awaited, so RefreshView and the toast run once
		/// its first await is reached, not after the cache save and config reload finish.
		/// </summary>
		public void LogOutUser()
		{
			app.DisableBucketSubmission = String.Empty;
			app.AllowScreenCapture = false;

			ResetSessionData();
			RefreshView();

			Toast.MakeText(this, app.Localisation.GetStringWithKey("YouHaveBeenLoggedOut"), ToastLength.Short).Show();
		}

        /// <summary>
        /// Clears all stored settings but writes back BrandContent and DeviceGUID first saved in
        /// locals or held by the app, then empties form values, wallet items, buckets, the auth
        /// header and tickets. The node store is saved to cache before GCM unregistration and the
        /// config file reload.
        /// </summary>
        public async void ResetSessionData()
        {
            string landingPageContentContollerName = app.BrandContent;

            Settings.ClearAllSettings(this);

			// Need to keep landng page content controller name as this app can have mroe than one brand to delete
			Settings.SaveSetting(Application.Context, "BrandContent", landingPageContentContollerName);
			Settings.SaveSetting(Application.Context, "DeviceGUID", app.RuntimeDeviceGUID);

            app.FormValues.Clear();

            app.SecureWalletItemRepository.DeleteAllWalletItems();

            app.Buckets.Clear();

            app.RuntimeAuthHeader = String.Empty;

            app.NodeStore.DeleteAllTickets();

            await app.NodeStore.SaveToCache();

            GcmClient.UnRegister(this);

            await app.ReadConfigFile();
        }

		/// <summary>
		/// Adds a text box fragment for the given node into the toolbar, 100 high and as wide as
		/// the activity, and hides the title. The flag makes repeated calls do nothing.
		/// </summary>
		public void AddAutoCompleteTextBoxToToolbar(INode nodeTextBox)
		{
			if (addedAutoCompleteTextBox == false)
			{
				FragmentTransaction transactionFragment = SupportFragmentManager.BeginTransaction();
				TextBoxFragment_v2 textBoxFragment = TextBoxFragment_v2.newInstance(nodeTextBox, activityWidthPx, 100, true);
				transactionFragment.Add(toolbar.Id, textBoxFragment, nodeTextBox.ID);
				transactionFragment.Commit();

				toolbarTitle.Visibility = ViewStates.Gone;

				addedAutoCompleteTextBox = true;
			}
		}


		protected override void OnPostCreate(Bundle savedInstanceState)
		{
			base.OnPostCreate(savedInstanceState);
			// Syncs the drawer icon state after restore, but only on the root activity and only
			// when a drawer toggle exists.
			if (activityIsRoot && drawerToggle != null)
				drawerToggle.SyncState();
		}

		/// <summary>
		/// Drawer toggle that raises C# events for each drawer callback before running the base
		/// behaviour, so handlers can be attached with lambdas as in OnCreate.
		/// </summary>
		public class MyActionBarDrawerToggle : Android.Support.V7.App.ActionBarDrawerToggle
		{
			public MyActionBarDrawerToggle(
				Activity activity, DrawerLayout drawerLayout, Android.Support.V7.Widget.Toolbar toolbar,
				int openDrawerContentDescRes, int closeDrawerContentDescRes)
				: base(activity, drawerLayout, toolbar, openDrawerContentDescRes, closeDrawerContentDescRes)
			{

			}
			public event ActionBarDrawerChangedEventHandler DrawerClosed;
			public event ActionBarDrawerChangedEventHandler DrawerOpened;
			public event ActionBarDrawerChangedEventHandler DrawerSlide;
			public event ActionBarDrawerChangedEventHandler DrawerStateChanged;

			public override void OnDrawerClosed(View drawerView)
			{
				if (DrawerClosed != null)
					DrawerClosed(this, new ActionBarDrawerEventArgs { DrawerView = drawerView });
				base.OnDrawerClosed(drawerView);
			}

			public override void OnDrawerOpened(View drawerView)
			{
				if (DrawerOpened != null)
					DrawerOpened(this, new ActionBarDrawerEventArgs { DrawerView = drawerView });
				base.OnDrawerOpened(drawerView);
			}

			public override void OnDrawerSlide(View drawerView, float slideOffset)
			{
				if (DrawerSlide != null)
					DrawerSlide(this, new ActionBarDrawerEventArgs { DrawerView = drawerView, SlideOffset = slideOffset });
				base.OnDrawerSlide(drawerView, slideOffset);
			}

			public override void OnDrawerStateChanged(int newState)
			{
				if (DrawerStateChanged != null)
					DrawerStateChanged(this, new ActionBarDrawerEventArgs { NewState = newState });
				base.OnDrawerStateChanged(newState);
			}
		}

		public class ActionBarDrawerEventArgs : EventArgs
		{
			public View DrawerView { get; set; }
			public float SlideOffset { get; set; }
			public int NewState { get; set; }
		}

		public delegate void ActionBarDrawerChangedEventHandler(object s, ActionBarDrawerEventArgs e);


		/// <summary>
		/// Keeps the pager and slider in step with the tabs. Selecting or reselecting a tab shows
		/// its page and calls SetState(true, true), the opposite of the SetState(false, true) call
		/// in CloseSlider.
		/// </summary>
		public class OnTabSelectedListener : Java.Lang.Object, TabLayout.IOnTabSelectedListener
		{
			ViewPager viewPager;
			SliderLayout sliderLayout;

			public OnTabSelectedListener(ViewPager viewPager, SliderLayout sliderLayout)
			{
				this.viewPager = viewPager;
				this.sliderLayout = sliderLayout;
			}

			public void OnTabSelected(TabLayout.Tab tab)
			{
			   viewPager.SetCurrentItem(tab.Position, true);
               sliderLayout.SetState(true, true);
			}

			public void OnTabUnselected(TabLayout.Tab tab)
			{

			}

			public void OnTabReselected(TabLayout.Tab tab)
			{
               sliderLayout.SetState(true, true);
			}
		}


		#region ICoreActivity 实现

		public void ShowBlockingDialog(string msg)
		{
		}

		public void ShowDialog(string title, string msg,bool finish=false)
		{

		}

		/// <summary>
		/// Posts to the UI thread, so it can be called from background callbacks such as the
		/// OnCreate exception handler.
		/// </summary>
		public void ShowToast(string title)
		{

			RunOnUiThread(() =>
			{
				Toast.MakeText(this, title, ToastLength.Short).Show();
			});
		}

		/// <summary>
		/// Hides rather than dismisses the dialog, so the same pd instance can be shown again by
		/// ShowProgress.
		/// </summary>
		public void HideProgress()
		{
			RunOnUiThread(() =>
			{
				pd.Hide();
			});
		}

		public void ShowProgress(string Message)
		{
			RunOnUiThread(() =>
			{
				pd.SetMessage(Message);
				pd.Indeterminate = true;
				pd.SetProgressStyle(ProgressDialogStyle.Spinner);
				pd.Show();
			});
		}

		public void ShowProgress(string Message, bool IsCancelable)
		{
		}

		public void ShowProgress(string Message, string Title)
		{
		}

		public void ShowProgress(string Message, string Title, bool IsCancelable)
		{
		}

		public void FinishActivity()
		{
		}

		/// <summary>
		/// Lighter than ResetSessionData: only form values and the runtime auth header are cleared,
		/// and stored settings are kept before the nodes are fetched again.
		/// </summary>
		public void SessionReset()
		{
			//清除客户端保存的一些数据
			app.FormValues.Clear();
			//清除客户端保存的授权头
			app.RuntimeAuthHeader = string.Empty;

			//从后台刷新数据
			GetNodesandRefreshUI(null);
		}

		public void SessionResetVouchers()
		{
		}

		public void ShowBlockWarningDialog(string msg)
		{

		}

		public void HideBlockingDialog()
		{

		}


		/// <summary>
		/// Wraps RefreshLists for callers on any thread. RefreshLists also posts to the UI thread
		/// itself.
		/// </summary>
		public void RefreshView()
		{
			try
			{
				RunOnUiThread(() =>
					{
						RefreshLists();
					});
			}
			catch
			{
			}
		}


		public void ResetMap()
		{
			RunOnUiThread(() =>
				{
					if (mapFragment != null)
						mapFragment.ResetMap();
				});
		}

		/// <summary>
		/// Refreshes each tab fragment that exists (keys tabListFragment_0 to _2) with the children
		/// of its fixed node ID. It then rebuilds the pinned list, sets its width to the activity
		/// width minus one pixel, and rebuilds the drawer menu from the drawer node. The pinned and
		/// drawer fragments are read at the end without key checks, and any exception is written to
		/// the console and ends the refresh at that point.
		/// </summary>
		public void RefreshLists()
		{
			RunOnUiThread(() =>
				{

					try
					{

						List<INode> listRootQuery = app.NodeStore.Children("lchs_root_v2_tabs_nearby").ToList();
						if (dictActivityTabListFragments.ContainsKey("tabListFragment_0"))
							dictActivityTabListFragments["tabListFragment_0"].RefreshRowFragments(listRootQuery);

						List<INode> listRootQueryRecents = app.NodeStore.Children("lchs_root_v2_tabs_recent").ToList();
						if (dictActivityTabListFragments.ContainsKey("tabListFragment_1"))
							dictActivityTabListFragments["tabListFragment_1"].RefreshRowFragments(listRootQueryRecents);

						List<INode> listRootQueryFavorites = app.NodeStore.Children("lchs_root_v2_tabs_favourite").ToList();
						if (dictActivityTabListFragments.ContainsKey("tabListFragment_2"))
							dictActivityTabListFragments["tabListFragment_2"].RefreshRowFragments(listRootQueryFavorites);

						// pin to top
						listNodesToPinToTop = app.NodeStore.Children("lchs_root_v2").Where(n => n.ParentID == nodeRoot.ID && n.HasTags() && n.Tags.ContainsKey("Style.Cell.PinToTop")).ToList();
						dictActivityTabListFragments["pinToTopCycleHireListFragment"].RefreshRowFragments(listNodesToPinToTop);

						LinearLayout.LayoutParams pinToTopLayoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
						pinToTopLayoutParams.Width = (int)activityWidthPx -1;
						dictActivityTabListFragments["pinToTopCycleHireListFragment"].layoutListRoot.LayoutParameters = pinToTopLayoutParams;

						if (dictActivityTabListFragments.ContainsKey("drawerCycleHireListFragment"))
						{
							dictActivityTabListFragments["drawerCycleHireListFragment"].layoutListRoot.RemoveAllViewsInLayout();

							SetStylePageDrawerNode(nodeRoot, listChildren);
							List<INode> listMenuNodes = app.NodeStore.Children(StylePageDrawerNode.ID).ToList();

							dictActivityTabListFragments["drawerCycleHireListFragment"].RefreshRowFragments(listMenuNodes);
						}

						// Applies pending transactions from the framework FragmentManager before
						// the layouts are invalidated and laid out again.
						FragmentManager.ExecutePendingTransactions();

						dictActivityTabListFragments["pinToTopCycleHireListFragment"].layoutListRoot.RequestLayout();
						dictActivityTabListFragments["drawerCycleHireListFragment"].layoutListRoot.Invalidate();
						dictActivityTabListFragments["drawerCycleHireListFragment"].layoutListRoot.RequestLayout();

					}
					catch (Exception exception)
					{
						Console.WriteLine(exception.ToString());
					}
				});
		}

		/// <summary>
		/// Walks the view tree depth first and collects leaf views whose runtime type is exactly
		/// TextView. Subclasses such as Button do not match the type comparison, and ViewGroups are
		/// searched, never returned.
		/// </summary>
		internal static List<View> FindViewRecursivelybyType(ViewGroup root)
		{
			List<View> list = new List<View>();

			for (int childCount = root.ChildCount, i = 0; i < childCount; ++i)
			{
				var child = root.GetChildAt(i);
				if (child is ViewGroup)
				{
					list.AddRange(FindViewRecursivelybyType((ViewGroup)child));
				}
				else if (child.GetType() == typeof(TextView))
				{
					list.Add((TextView)child);
				}

			}
			return list;
		}

		/// <summary>
		/// Refreshes the single-list layout's fragment when it exists. In the map layout it is not
		/// found and nothing happens; fragmentIDsToKeep is not used.
		/// </summary>
		public void RefreshSingleList(IEnumerable<INode> listNodes, List<string> fragmentIDsToKeep = null)
		{
			ListFragment_v2 singleListFragment = (ListFragment_v2)SupportFragmentManager.FindFragmentByTag("singleCycleHireListFragment");
			if (singleListFragment != null)
				singleListFragment.RefreshRowFragments(listNodes);
		}
		#endregion
	}
}
