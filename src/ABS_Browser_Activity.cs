/*
 * Shows one screen of a node-driven browser. It loads a root node and its children from the
 * application's NodeStore, picks a plain or drawer layout with a light or dark toolbar, and fills
 * it with a CoreListFragment plus optional tab and drawer fragments. SetActivityProperties copies
 * the root's tags into fields that SetActivityUI, the menus and the refresh paths read, so it runs
 * before the UI is built and again after each refresh. Voucher screens add barcode and fetch
 * timers and a clock-tampering check on resume. Lifecycle callbacks react to shared flags on the
 * application object such as return-to-root, replace-root and session reset.
 */
using Android.App;
using Android.Content.PM;
using Android.Views;
using Android.Widget;
using Android.Support.V7.Widget;
using Android.Support.V7.App;
using Android.OS;
using Android.Graphics;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Util;
using AltBeaconOrg.BoundBeacon;
using Android.Runtime;
using Android.Media;
using Core.GeoLocation;

using System;
using System.Linq;
using System.ComponentModel;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using System.Collections;

using Gcm.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jint.Native;
using ZXing.Mobile;

using CommonMark;
using Android.Support.V4.Widget;
using Android.Support.V4.Content;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Views.InputMethods;
using Android.Locations;

namespace Core
{
	/// <summary>
	/// The attribute fixes portrait, but OnCreate may override RequestedOrientation from the
	/// "Orientation" intent extra.
	/// </summary>
	[Activity (Label = "Browser", ScreenOrientation = ScreenOrientation.Portrait)]	
	class ABS_Browser_Activity : Base_ActionBarActivity, ICoreActivity
	{	
		CoreListFragment fragmentList;
		CoreApplication app;
		public Task taskLoadContent;
		/// <summary>
		/// Created once per activity by SetActivityProperties, only when the voucher has barcode
		/// children and a positive Interval. OnPause stops it, OnResume restarts it and OnDestroy
		/// disposes it.
		/// </summary>
		public System.Timers.Timer timerRefreshBarCode;
		/// <summary>
		/// Recreated on every SetActivityProperties call for a voucher, and the previous instance
		/// is disposed first, so only one fetch timer is live at a time.
		/// </summary>
		public System.Timers.Timer timerFetchVouchers;
		/// <summary>
		/// Driven by the Style.Page.RefreshUIInterval tag, in seconds; each tick rebuilds the list
		/// fragment.
		/// </summary>
		System.Timers.Timer timerRefreshUI;
		/// <summary>
		/// Every fragment in this list is re-rendered on the UI thread after voucher logic runs;
		/// the list is cleared on destroy.
		/// </summary>
		public List<NodeVoucherBarCodeFragment> listBarCodeFragments;
		public LocationManager locationManager;
		public GeoLocationListener locationListener;
		public const int GPSTimer = 30000;
		public const int GPSMinDistance = 50;

		Browser_GeoTagMapFullScreen_Fragment _mapFragment;
		public ActionBarShade actionBarShade;
		public int MyAccountMenuItemIndex;
		public NavigationDrawerFragment navigationDrawerFragment;
		public INode StylePageDrawerNode;
		public Android.Support.V7.Widget.Toolbar toolbar;
		public SwipeRefreshLayout refresher;
		SensorService mSensorService;
		Intent mSensorServiceIntent;
		public MediaPlayer mp;

		/// <summary>
		/// Holds all nodes fetched under the root, and listChildren is derived from it by ParentID.
		/// Refresh callbacks only replace it when it is already non-null.
		/// </summary>
		public IEnumerable<INode> listNodes = null;
		public IEnumerable<INode> listContextItems = null;
		/// <summary>
		/// A single progress dialog shared by every ShowProgress overload and by HideProgress.
		/// OnPause may swap it for a fresh instance on API 24 and above.
		/// </summary>
		public ProgressDialog pd = null;
		public List<Tuple<INode, View, int>> voucherCodeRows = null;

		/// <summary>
		/// Set from the Bucket.ID and Bucket.Name tags, and only when both are non-empty.
		/// </summary>
		public bool activityHasBucket = false;
		public string activityBucketName = string.Empty;

		#region Style settings 

		/// <summary>
		/// Copied from node tags in SetActivityProperties. A field keeps its previous value when a
		/// later node lacks the tag.
		/// </summary>
		public string styleBodyForegroundColor = null;
		public string styleBodyBackgroundColor = null;
		public string styleBodyBackgroundImage = null;
		public string styleHeaderImage = null;
		public string styleHeaderBackgroundImage = null;
		public string styleHeaderBackgroundColor = null;
		public string styleHeaderForegroundColor = null;
		public string styleHeaderFontName = null;
		public string styleHeaderFontSize = null;
		public string styleHeaderText = null;
		public string styleIcon = null;

		#endregion
		
		public bool activityHasMapContent = false;
		public bool activityHideDividers = false;
		public bool disableBackButton = false;
		public bool disableScrolling = false;
		/// <summary>
		/// Starts as none. SetActivityProperties sets available, active or expired for voucher
		/// roots, and the fetch timer and the tampering check may later move it to expired.
		/// </summary>
		public VoucherStatus voucherStatus = VoucherStatus.none;
		public bool activityHasVoucherCodes = false;
		public bool activityHasFlashPass = false;
		public bool activitySwipeRefreshDisabled = false;
		public double activityPrice = 0;
		/// <summary>
		/// The root node ID, registered in app.ActivityBrowserIDs so that another screen can ask
		/// this one to finish through ActivityBrowserIDsToRemoveFromBackStack.
		/// </summary>
		public string ActivityBrowserID = null;
		public bool showRatingDialog = false;
		public string bundleNodeRootID = string.Empty;
		/// <summary>
		/// Points at whichever of the drawer layout or the linear layout OnCreate inflated; the
		/// body background colour and image are applied to it.
		/// </summary>
		ViewGroup mainViewGroupLayout = null;
		public DrawerLayout mainDrawerLayout = null;
		LinearLayout mainLinearLayout = null;
		CycleHireActivity.MyActionBarDrawerToggle drawerToggle = null;
		public LinearLayout drawerList = null;
		
		/// <summary>
		/// OnDestroy recycles and disposes every non-null bitmap here, so a bitmap that is also
		/// used elsewhere would be recycled under its other user.
		/// </summary>
		IDictionary<string, Bitmap> _dictBitmapCache = new Dictionary<string, Bitmap> ();
		/// <summary>
		/// While this is false, OnCreate registers the activity in the app's activity trackers.
		/// </summary>
		bool _activityCreated = false;
        /// <summary>
        /// Holds the lower-cased Style.Page.Drawer value. Only "right" selects the right-hand
        /// layouts; any other value uses the left-hand ones.
        /// </summary>
        public string StylePageDrawerSide = "left";
		public IDictionary<string, bool> collapseGroupState = new Dictionary<string, bool>();
		/// <summary>
		/// ReplaceCoreListFragment saves the scroll offset here before swapping fragments and
		/// reapplies it to the replacement after its first layout.
		/// </summary>
		public float lastYScrollPos = 0;

		public int orderableToAddCount = 1;

		/// <summary>
		/// Stays false until the end of the first OnResume, so checks made during that first resume
		/// treat the screen as freshly created.
		/// </summary>
		public bool activityIsActive = false;

		public float activityDensity { get; set; }

		/// <summary>
		/// Passes through to the application's store; app is only assigned in OnCreate.
		/// </summary>
		public NodeStore NodeStore { get { return app.NodeStore; } }

		public IDictionary<string, Bitmap> BitmapCache { get { return _dictBitmapCache; } }

		public bool activityCreated { get { return _activityCreated; } set { _activityCreated = value; } }

		public string activityRefTrackingID { get; set; }


		protected override void OnSaveInstanceState (Bundle savedInstanceState)
		{
			base.OnSaveInstanceState(savedInstanceState);
		}

		/// <summary>
		/// A screen with tabs is not restored in place: it relaunches itself with the same node and
		/// root flag and finishes. Other screens just rebuild the list fragment from the current
		/// data.
		/// </summary>
		protected override void OnRestoreInstanceState(Bundle savedInstanceState)
		{
            if (activityHasTabContainer) {
				var intent = new Intent ();

				intent.SetClass (this, typeof(ABS_Browser_Activity));
				intent.PutExtra("IsRoot", activityIsRoot);
				intent.PutExtra ("NodeID", nodeRoot.ID);

				this.StartActivity (intent);	
				this.Finish ();
			}
			else
            {
                ReplaceCoreListFragment();
            }

            base.OnRestoreInstanceState(savedInstanceState);
		}

		/// <summary>
		/// Builds the screen for the node named by the "NodeID" extra and finishes at once when the
		/// store has no such node. The steps are: theme, secure flag and trackers; then one of four
		/// outcomes by node kind (error dialog, simple response, share chooser, or the normal list
		/// UI); then voucher-open reporting, the root-only voucher fetch and permission requests.
		/// </summary>
		protected override void OnCreate (Bundle bundle)
		{
            app = (CoreApplication)this.Application;

            // SetTheme has to run before base.OnCreate inflates any views. It also sets
            // actionBarShade, which the layout choice below reads.
            SelectTheme();

			base.OnCreate (bundle);

			string strNodeID = this.Intent.GetStringExtra ("NodeID");			
			nodeRoot = app.NodeStore.NodeWithID(strNodeID);

			if(nodeRoot != null)
			{
                if (app != null && 
                    app.AllowScreenCapture == false &&
                    Build.VERSION.SdkInt >= BuildVersionCodes.Honeycomb)
                {
                    // See http://developer.android.com/reference/android/view/Display.html => FLAT_FLAG_SECURE
                    // See also http://android-developers.blogspot.co.uk/2011/03/fixing-android-bug-7081.html
                    // and http://stackoverflow.com/questions/18374441/how-to-set-flag-secure-in-android
                    this.Window.AddFlags(WindowManagerFlags.Secure);
                }

                app.CurrentActivity = this;

                activityIsRoot = this.Intent.GetBooleanExtra("IsRoot", false);

                // Runs only for one specific package and only on the root screen. The
                // running-service list is scanned for SensorService by class name, and the service
                // is started only when no match is found, so a second root does not start a
                // duplicate. OnDestroy stops it again.
                if (app.PackageName == "nl.telnovia.brimetia" && activityIsRoot)
                {
                    mSensorService = new SensorService(this);
                    mSensorServiceIntent = new Intent(this, typeof(SensorService));
                    bool serviceRunning = false;
                    var serviceClassName = Java.Lang.Class.FromType(typeof(SensorService)).CanonicalName;
                    ActivityManager manager = (ActivityManager)GetSystemService(Context.ActivityService);
                    foreach (var service in manager.GetRunningServices(int.MaxValue))
                    {
                        if (service.Service.ClassName == serviceClassName)
                        {
                            serviceRunning = true;
                        }
                    }

                    if (!serviceRunning)
                    {
                        StartService(mSensorServiceIntent);
                    }
                }

                bundleNodeRootID = strNodeID;

				// A saved-state bundle overrides the extra, so a recreated activity keeps the root
				// ID it had before recreation.
				if (bundle != null) {
					bundleNodeRootID = bundle.GetString("bundleNodeRootID");
				}

				// Set up progress dialog for display when retrieving orderables etc.
				pd = new ProgressDialog(this);

				// First creation adds the activity to ActivityReferenceTracker, which
				// ResetSessionToLaunchLogin walks to finish every open screen. With server launch
				// login it is also tracked in a second list.
				if(!activityCreated)
				{
					app.ActivityReferenceTracker.Add(this);
				
					var serverLaunchLogin = app.ServerLaunchLogin;
					if(serverLaunchLogin)
					{
						app.ServerLaunchLoginActivityTracker.Add(this);
					}
				}

				GetMetrics ();
				
				// "portrait" or "landscape" overrides the declared orientation; any other value,
				// including a missing extra, keeps the portrait lock.
				var orientation = Intent.GetStringExtra("Orientation");
				switch(orientation)
				{
				case "portrait": RequestedOrientation = ScreenOrientation.Portrait; break;
				case "landscape": RequestedOrientation = ScreenOrientation.Landscape; break;
				default: break;
				}

				// Only call Google Play services availability check once.
                if (activityIsRoot)
					Utilities.CheckGoogleServicesAvailable(this);

				listNodes = app.NodeStore.Children(strNodeID);
			
				// An internal error node is shown as a dialog with its ID and name. The activity
				// stays open.
				if(nodeRoot is Node.Internal.Error)
				{
					ShowDialog(app.Localisation.GetStringWithKey(@"Sorry"),
						app.Localisation.GetStringWithKey(@"ReinstallApp") + ". Err ID: " + nodeRoot.ID + ": " + nodeRoot.Name, false);
				}
				else if(nodeRoot is Node.Internal.SimpleResponse)
				{
					// A simple response either appears as a toast and the screen closes at once
					// (DisplayAsToast = "1"), or appears in a dialog whose OK button runs the
					// node's client actions before finishing.
					if(nodeRoot.Tags != null && 
						nodeRoot.Tags.ContainsKey("DisplayAsToast") &&
						nodeRoot.Tags["DisplayAsToast"] == "1")
					{
						ShowToast(nodeRoot.Name);
						Finish();
					}
					else
					{
						RunOnUiThread(() => 
						{
							if(!IsFinishing)
							{
								var alert = new Android.Support.V7.App.AlertDialog.Builder(this);

								alert.SetTitle(app.Localisation.GetStringWithKey(@"Information"));

								var cleanedDisplayMessage = Utilities.CleanText(nodeRoot.Name);
								alert.SetMessage(cleanedDisplayMessage);
								alert.SetNeutralButton(app.Localisation.GetStringWithKey(@"OK"), 
									(object sender, DialogClickEventArgs e) => 
									{
										((Android.Support.V7.App.AlertDialog)sender).Dismiss();
										app.HandleClientActions(nodeRoot, true, false);
										Finish();
									});

								alert.Show();
							}
							
						});
					}
				}
				else if(nodeRoot.Tags.ContainsKey("ContentShareable") && nodeRoot.Tags["ContentShareable"] == "1")
				{
					// Shareable content opens the system share chooser and never shows a page. A
					// link is attached only when the node has exactly one child and that child is
					// a Node.Link; otherwise the chooser gets an empty intent. ReturnToRoot then
					// makes the screens underneath finish as they resume.
					var linkNodes = app.NodeStore.Children(nodeRoot.ID);

					var intentShare = new Intent();
					
					if(linkNodes != null && linkNodes.Count() == 1)
					{						
						if(linkNodes.FirstOrDefault().Type == "Node.Link")
						{
							var link = linkNodes.FirstOrDefault() as Node.Link;
							intentShare.PutExtra(Intent.ExtraText, link.Uri);
							intentShare.SetType("text/plain");
							intentShare.SetAction(Intent.ActionSend);
						}
					}

					StartActivity(Intent.CreateChooser(intentShare, app.Localisation.GetStringWithKey(@"SendTo")));

					app.ReturnToRoot = true;

					Finish();
				}
				else
				{					
					// Keeps only direct children, orders them by SortOrder then Name, and drops
					// repeated IDs. listChildren drives the list fragment, the context menu and
					// the tab lookup.
					listChildren = listNodes
						.Where(n => n.ParentID == nodeRoot.ID)
						.OrderBy(node => node.SortOrder)
						.ThenBy(node => node.Name)						
						.ToList().DistinctBy(n => n.ID);

					// Context items are not rendered as rows; OnCreateOptionsMenu turns them into
					// options-menu entries.
					listContextItems = listChildren
						.Where(n => n is Node.FormControls.ContextItem);

					// Must be set before UI processing below as used there!
					// Used when checking for replacement root node for this activity based on style properties.
					SetActivityProperties(nodeRoot);

					// The layout work is posted to the UI thread, and everything inside it reads
					// the style fields that SetActivityProperties has just filled.
					RunOnUiThread(() => 
					{
						// Sets StylePageDrawerNode and StylePageDrawerSide as side effects; its
						// return value is not used.
						SetStylePageDrawerNode(nodeRoot, listChildren);

                        // There are four drawer layouts, chosen by side (right, or anything else)
                        // and by toolbar shade. Each light layout has its own toolbar ID.
                        if (StylePageDrawerNode != null)
                        {
                            if (StylePageDrawerSide == "right")
                            {
                                if (actionBarShade == ActionBarShade.Light)
                                {
                                    SetContentView(Resource.Layout.activitylayouts_page_layout_drawer_2_light);
                                    toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.action_bar_light);
                                }
                                else
                                {
                                    SetContentView(Resource.Layout.activitylayouts_page_layout_drawer_2);
                                    toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.action_bar);
                                }
                            }
                            else
                            {
                                if (actionBarShade == ActionBarShade.Light)
                                {
                                    SetContentView(Resource.Layout.activitylayouts_page_layout_drawer_light);
                                    toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.action_bar_light);
                                }
                                else
                                {
                                    SetContentView(Resource.Layout.activitylayouts_page_layout_drawer);
                                    toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.action_bar);
                                }
                            }

                            mainDrawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
                            mainViewGroupLayout = mainDrawerLayout;
                            drawerList = FindViewById<LinearLayout>(Resource.Id.drawer_linear);

                            mainDrawerLayout.SetDrawerShadow(Resource.Drawable.drawer_shadow, (int)GravityFlags.Start);

                            // The toggle ties the toolbar's home icon to the drawer. Invalidating
                            // the menu when the drawer opens or closes makes OnPrepareOptionsMenu
                            // run again.
                            drawerToggle = new CycleHireActivity.MyActionBarDrawerToggle(this, mainDrawerLayout, toolbar, Resource.String.open, Resource.String.close);
 
                            drawerToggle.DrawerClosed += delegate
                            {
                                this.SupportInvalidateOptionsMenu();
                            };

                            drawerToggle.DrawerOpened += delegate
                            {
                                this.SupportInvalidateOptionsMenu();
                            };

                            mainDrawerLayout.SetDrawerListener(drawerToggle);

							// The open-drawer hint fires only once: the string flag is set to
							// "false" after the first screen opens the drawer.
							if (app.ShowNavigationDrawerOpen == "true")
							{
                                mainDrawerLayout.OpenDrawer(drawerList);
								app.ShowNavigationDrawerOpen = "false";
							}

                            // Use FragmentManager instance method (not extension method, which shouldn't be used) as container Activity is an AppCompat.Activity instance (not Support.Fragment instance)
                            Android.Support.V4.App.FragmentTransaction ft = this.SupportFragmentManager.BeginTransaction();

                            // The drawer content is a NavigationDrawerFragment built from
                            // StylePageDrawerNode. Its tag "navigationdrawer" is how
                            // UpdateDrawerFragment finds it.
                            this.navigationDrawerFragment = NavigationDrawerFragment.newInstance(StylePageDrawerNode);

                            ft.Add(Resource.Id.drawer_linear, navigationDrawerFragment, "navigationdrawer");
                            ft.Commit();
                        }
                        else
                        {
                            // Without a drawer node, a plain linear layout is used, again in a
                            // light or dark variant.
                            if (actionBarShade == ActionBarShade.Light)
                            {
                                SetContentView(Resource.Layout.activitylayouts_page_layout_linear_light);
                                toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.action_bar_light);
                            }
                            else
                            {
                                SetContentView(Resource.Layout.activitylayouts_page_layout_linear);
                                toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.action_bar);
                            }

                            mainLinearLayout = FindViewById<LinearLayout>(Resource.Id.linear_layout);
                            mainViewGroupLayout = mainLinearLayout;
                        }

                        SetSupportActionBar(toolbar);
						
						SupportActionBar.SetDisplayShowTitleEnabled(true);
						SupportActionBar.SetHomeButtonEnabled(true);						
						// The up arrow appears on every non-root screen unless the node disables
						// back navigation. OnOptionsItemSelected treats the home button as Finish
						// or as a drawer toggle.
						if(!activityIsRoot && !disableBackButton)
						{
							SupportActionBar.SetDisplayHomeAsUpEnabled (true);
						}

						// A Node.Container.Tabs child turns the screen into a tabbed one.
						var tabContainerNode = listChildren.Where(n => n.ParentID == nodeRoot.ID && n is Node.Container.Tabs).FirstOrDefault();

						if (tabContainerNode != null)
						{
							activityHasTabContainer = true;

							// Each Node.Group under the tab container becomes one TabNodeGroup, in
							// SortOrder. RefreshTabListsFragments later pairs this list with the
							// tab fragments by position.
							var tabNodeGroups = app.NodeStore.Children(tabContainerNode.ID, "Node.Group").ToList().OrderBy(n => n.SortOrder);

							listTabNodeGroups = new List<TabNodeGroup>();

							tabNodeGroups.ForEach(item =>
							{
								var tabNodeGroup = new TabNodeGroup()
								{
									ID = item.ID,
									Name = item.Name, 
									SortOrder = item.SortOrder, 
									AliasUri = item.AliasUri, 
									Node = app.NodeStore.NodeWithID(item.ID), 
									Nodes = app.NodeStore.Children(item.ID).ToList(),
								};

								listTabNodeGroups.Add(tabNodeGroup);
							});

							var linearTabsContainer = FindViewById<RelativeLayout>(Resource.Id.framelayout_tablist);
							linearTabsContainer.Visibility = ViewStates.Visible;

                            // Use FragmentManager instance method (not extension method, which shouldn't be used) as container Activity is an AppCompat.Activity instance (not Support.Fragment instance)
                            Android.Support.V4.App.FragmentTransaction fragmentTransaction = this.SupportFragmentManager.BeginTransaction();

                            TabListFragment_v2 fragmentTabList = new TabListFragment_v2();

							fragmentTransaction.Add(Resource.Id.framelayout_tablist, fragmentTabList, "tablistfrag"); 
							fragmentTransaction.Commit(); 

							// Pull-to-refresh is turned off for tabbed screens.
							activitySwipeRefreshDisabled = true;
						}

                        // Use FragmentManager instance method (not extension method, which shouldn't be used) as container Activity is an AppCompat.Activity instance (not Support.Fragment instance)
                        CoreListFragment listFragment = (CoreListFragment)SupportFragmentManager.FindFragmentByTag("list");
                        // After recreation, the fragment manager has already restored the "list"
                        // fragment, so a new one is added only when none exists. Every other
                        // method finds the list through this tag.
                        if (listFragment == null)
                        {
                            SupportActionBar.NavigationMode = (Int32)ActionBarNavigationMode.Normal;

                            var ft = SupportFragmentManager.BeginTransaction();

                            fragmentList = new CoreListFragment();
                            ft.Add(Resource.Id.framelayout, fragmentList, "list");

                            ft.Commit();
                        }

						// Set up swipe refresh.
						refresher = FindViewById<SwipeRefreshLayout>(Resource.Id.swipe_container);
						// SwipeRefresh is wired only when neither the tab container nor
						// SetActivityProperties (DisableUpdate, map content or voucher) has
						// disabled refresh.
						if(!activitySwipeRefreshDisabled)
						{
							refresher.Enabled = true;           
							refresher.Refresh += async delegate
							{
								await SwipeRefresh();
							};
						}
						else
						{
							refresher.Enabled = false;
						}
							
						SetActivityUI();

						this.SupportInvalidateOptionsMenu();

						// showRatingDialog is set in OnResume from DisplayRatingDialogue.
						if(showRatingDialog) OpenRatingDialogue();
					});

					app.HandleClientActions(nodeRoot, false, true);
				}

				// Registers this screen's root ID so that OnResume can check
				// ActivityBrowserIDsToRemoveFromBackStack against it. The Contains check keeps one
				// entry per ID even when several screens show the same node.
				ActivityBrowserID = nodeRoot.ID;

				if(!app.ActivityBrowserIDs.Contains(ActivityBrowserID))
				{
					app.ActivityBrowserIDs.Add(ActivityBrowserID);
				}

				activityRefTrackingID = nodeRoot.ID;

				// Opening a voucher is reported with its ID, the UTC open time and the current
				// status, plus the expiry once the voucher has been activated (Expiry is MinValue
				// until then). If the report fails, the parameters are stored under a new GUID key
				// and serialized so they can be sent again later.
				if (activityIsVoucher)
				{
					Dictionary<string, string> OpenedTicketParams = new Dictionary<string, string>();

					OpenedTicketParams.Add("ticketid", nodeRoot.ID);
					OpenedTicketParams.Add("atdt", DateTime.UtcNow.ToString("u"));
					OpenedTicketParams.Add("currentvoucherstatus", Voucher.GetVoucherStatus(nodeRoot, app).ToString());
		
					var voucher = nodeRoot as Node.Voucher;
					if (voucher.Expiry != DateTime.MinValue)
					{
						OpenedTicketParams.Add("expiresdt", voucher.Expiry.ToString("u"));
					}

					// Record ticket open API call.
					NodeFactory.FlagVoucherOpened(app, OpenedTicketParams,
					                              (nodes) => {},
					                              (str) => 
					                              {
																// If could not POST to server, save in cache for reposting later.
						app.TicketOpenDTs[Guid.NewGuid().ToString()] = OpenedTicketParams;
						Settings.SerializeTicketOpenDTs(this, app.TicketOpenDTs);
					});
				}

				// Only the root screen expires activated tickets and downloads the voucher list on
				// start. After the download, iterated rows are refreshed, and any error there is
				// ignored.
				if (activityIsRoot)
				{
					app.NodeStore.ExpireActivatedTickets(app);

					NodeFactory.FetchAndStoreVouchers(this, app.NodeStore,
					                                  () =>
					                                  {
						                                  try
						                                  {
															  if (activityHasIteratedNodesToRefresh)
															  {
														          RefreshIterators();
															  }
														  }
														  catch
													      {}
					                                  }, false,
					                                  ex =>
					                                  {
					                                  }
					                                 );
				}

				// Must be API level 23 for runtime checks to be required.
				if(app != null && 
					app.EnforceStoragePermission && 
					Build.VERSION.SdkInt >= BuildVersionCodes.M &&
					ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.WriteExternalStorage) != Permission.Granted)
				{
					// Storage permission is requested only when the app configuration enforces it
					// and it has not yet been granted.
					RequestStoragePermission();
				}

                // Must be API level 23 for runtime checks to be required.
                if (activityIsRoot &&
                    Build.VERSION.SdkInt >= BuildVersionCodes.M &&
                    ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessFineLocation) != Permission.Granted)
                {
                    // Fine location is requested only from the root screen.
                    RequestGelocationPermission();
                }
            }
			else
			{
				// No node with the requested ID exists in the store, so there is nothing to show.
				Finish();
			}
		}

		/// <summary>
		/// Applies refreshed data to this screen in place, unless CheckNewActivityRequired reports
		/// a change in the tab structure. In that case a new root activity for the BrandContent
		/// setting starts with NewTask and ClearTop, which clears the screens above it, and this
		/// one finishes.
		/// </summary>
		public void UpdateUIOnRefreshNode()
		{
			var activityNewRequired = CheckNewActivityRequired();

			if (!activityNewRequired)
			{
				SetActivityProperties(nodeRoot);
				ReplaceCoreListFragment();
				RefreshTabListsFragments();
				UpdateDrawerFragment();
			}
			else
			{
				RunOnUiThread(() =>
				{
					ShowToast(app.Localisation.GetStringWithKey("UpdatingContent"));
					var intent = new Intent();

					intent.SetClass(this, typeof(ABS_Browser_Activity));
					intent.AddFlags(ActivityFlags.NewTask);
					intent.PutExtra("NodeID", Settings.GetSetting(app, "BrandContent"));
					intent.PutExtra("IsRoot", true);
					intent.AddFlags(ActivityFlags.ClearTop);

					StartActivity(intent);
					Finish();
				});
			}
		}

		/// <summary>
		/// Returns true only when all four conditions hold: the specific package, a root screen, a
		/// Tabs child in listChildren, and no fragment tagged "tablistfrag". For example, a root
		/// created without tabs whose refreshed children now include a Tabs node returns true.
		/// </summary>
		public bool CheckNewActivityRequired()
		{
			// Determine if should create a new RootActivity rather than updating structure of 
			// existing Activity because changed Tab requirements.
			// If Tabs requirement is not created on first load of an Activity with a TabListFragment, 
			// the TabListFragment isn't ever properly set up in this Activity.
			var node = listChildren.Where(n => n.ParentID == nodeRoot.ID && n is Node.Container.Tabs).FirstOrDefault();

			TabListFragment_v2 tabListFragment =
				(TabListFragment_v2)SupportFragmentManager.FindFragmentByTag("tablistfrag");

			if (app.PackageName == "nl.telnovia.brimetia" && 
			    activityIsRoot && node != null && 
				tabListFragment == null)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Updates the tab titles first, then gives each tab's row fragment the current children of
		/// its group. Failures in either half are swallowed separately, so one cannot stop the
		/// other.
		/// </summary>
		public void RefreshTabListsFragments()
		{
			try
			{
				TabListFragment_v2 tabListFragment =
					(TabListFragment_v2)SupportFragmentManager.FindFragmentByTag("tablistfrag");

				if (tabListFragment != null)
				{
					tabListFragment.UpdateTabTextViews();
				}
			}
			catch {}

			try
			{
				if (dictActivityTabListFragments != null &&
					dictActivityTabListFragments.Count > 0)
				{
					// Dictionary entries and listTabNodeGroups are paired by position: the i-th
					// fragment gets the children of listTabNodeGroups[i], so both must be filled
					// in the same order.
					var i = 0;
					foreach (var frag in dictActivityTabListFragments)
					{
						// Must have ascending by SortOrder order as this is the order in which the row fragments are added to the UI.
						var nodes = app.NodeStore.Children(listTabNodeGroups[i].ID)
						.ToList().OrderBy(n => n.SortOrder).ToList();
						frag.Value.RefreshRowFragments(nodes);

						i++;
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Pull-to-refresh handler. It refetches nodeRoot, stores the result, rebuilds listChildren
		/// and the list fragment, and clears the spinner on success, on an error node, on the
		/// failure callback and on an exception. Nothing is fetched when no "list" fragment exists.
		/// </summary>
		public async Task SwipeRefresh()
		{
			UpdateDrawerFragment();

			try
			{
				// Use FragmentManager instance method (not extension method, which shouldn't be used) as container Activity is an AppCompat.Activity instance (not Support.Fragment instance)
				CoreListFragment listFragment = (CoreListFragment)SupportFragmentManager.FindFragmentByTag("list");

				if (listFragment != null)
				{ 
					await NodeFactory.FetchWithNodeTask(this, nodeRoot,
												  async (nodes) => 
												  {
													  // Results are ignored unless the initial lists were
													  // set up, that is, unless OnCreate reached the
													  // normal UI path.
													  if (listNodes != null &&
														  listChildren != null)
													  {
														  listNodes = nodes;

														  var firstNode = listNodes.FirstOrDefault();

														  // A first node of type Node.Internal.Error is
														  // treated as a failed refresh, and its Name becomes
														  // the toast text.
														  if (firstNode.Type != "Node.Internal.Error")
														  {
															  listChildren = listNodes.Where(n => n.ParentID == nodeRoot.ID)
															  .OrderBy(node => node.SortOrder).ThenBy(node => node.Name)
															  .ToList().DistinctBy(n => n.ID);

															  // Non-root screens ask the store to notify on add;
															  // the root does not.
															  var flag = (activityIsRoot) ? false : true;
															  var doNotify = flag;

															  await ((CoreApplication)Application).NodeStore.Add(listNodes, doNotify, false, false, true);

															  NavigationProcessor.ProcessImagesAndPrefetch(listNodes, this);

															  // The refreshed root is copied out of the fetched
															  // list. If it is absent, nodeRoot becomes null and
															  // the properties and list fragment are left as they
															  // were.
															  nodeRoot = listNodes.ToList().Where(n => n.ID == nodeRoot.ID)
																  .SingleOrDefault()?.Copy();

															  if (nodeRoot != null)
															  {
																  SetActivityProperties(nodeRoot);
																  ReplaceCoreListFragment();
															  }

															  RunOnUiThread(() =>
															  {
																  refresher.Refreshing = false;
															  });
														  }
														  else
														  {
															  RunOnUiThread(() =>
															  {
																  Android.Widget.Toast.MakeText(this, "Error: " + firstNode.Name, ToastLength.Long).Show();
																  refresher.Refreshing = false;
															  });
														  }
													  }
												  },
												  (ex) => 
												  {
													  RunOnUiThread(() =>
													  {
														  refresher.Refreshing = false;
													  });
												  }
					);
				}
			}
			catch
			{
				RunOnUiThread(() =>
				{
					refresher.Refreshing = false;
				});
			}
		}

		/// <summary>
		/// A frame animation on a view cannot start before the window has focus, so the flash-pass
		/// logo animation is started here rather than in OnCreate.
		/// </summary>
		public override void OnWindowFocusChanged (bool hasFocus)
		{
			base.OnWindowFocusChanged (hasFocus);

			try
			{
				if (hasFocus && activityHasFlashPass)
				{
					var imageViewLogo = FindViewById<ImageView>(Resource.Id.ImageView_FlashPassLogo);
					if (imageViewLogo != null)
					{
						var animationDrawable = (AnimationDrawable)(imageViewLogo.Drawable);
						if (animationDrawable != null)
						{
							animationDrawable.Start();
						}
					}
				}
			}
			catch (Exception ex)
			{
				Utilities.ConsoleLog("OnWindowFocusChanged Exception caught" + ex);
			}
		}

        /// <summary>
        /// The dark theme is used only when the app default is Dark; every other value gets the
        /// light theme. actionBarShade then selects layouts, icon colours and the title colour.
        /// </summary>
        public void SelectTheme()
        {
            if ((int)app.DefaultActionBarTheme == (int)CoreApplication.StyleTheme.Dark)
            {
                SetTheme(Resource.Style.GalnoRa);
				actionBarShade = ActionBarShade.Dark;
            }
            else
            {
                SetTheme(Resource.Style.GalnoRaLight);
				actionBarShade = ActionBarShade.Light;
			}
        }

        /// <summary>
        /// Applies the header and body style fields to the toolbar and the main layout. A header
        /// image takes precedence over title styling. A header background image then blanks the
        /// title and resets the logo. All image loads run as background tasks.
        /// </summary>
        public void SetActivityUI()
		{
			if (!string.IsNullOrEmpty(styleHeaderImage))
			{
				// If the image value is supplied as a specific value like "system:icon/cancel_light"
				// set the action bar Logo (icon) to the image item.
				if (styleHeaderImage.StartsWith("system:icon"))
				{
					toolbar.SetLogo(Resource.Drawable.logo);
				}
				else
				{
                    // An optional Style.Header.Image.Width such as "80%" has its percent sign
                    // stripped and parses to 80. An unparsable value leaves 0, which is passed on
                    // unchanged.
                    float percentageWidth = 0.0f;

                    if (nodeRoot.HasTags() && nodeRoot.Tags.ContainsKey("Style.Header.Image.Width"))
                    {
                        var widthPercentageValue = nodeRoot.Tags["Style.Header.Image.Width"];

                        if(float.TryParse(widthPercentageValue.TrimEnd('%'), out percentageWidth))
                        {}
                    }

                    // The logo load runs on a background task so the UI lambda in OnCreate is not
                    // held up.
                    var taskHeader = new Task(async () =>
                    {
                        await BrowserViewHelper.GetActionBarLogo(this, styleHeaderImage, percentageWidth);
                    });

                    taskHeader.Start();
				}

                // The header image stands in for the title text.
                SupportActionBar.Title = string.Empty;
			}
			else
			{
                bool showTitleWithLogo = false;

                // Style.Header.ShowText = "0" skips the whole block below, so no logo, title
                // colour or title text is set here.
                if (nodeRoot.HasTags() && nodeRoot.Tags.ContainsKey("Style.Header.ShowText") &&
                    nodeRoot.Tags["Style.Header.ShowText"] == "0")
                {
                    showTitleWithLogo = true;
                }

                if (!showTitleWithLogo)
                {
                    Drawable drawableGalnoRaLogo = (Drawable)Resources.GetDrawable(Resource.Drawable.galnora_action_bar);

                    SupportActionBar.SetLogo(drawableGalnoRaLogo);

                    Color actionBarColor;

                    // An explicit foreground colour wins; otherwise the colour follows the toolbar
                    // shade. If ParseColor rejects the string, the fallback colour is only kept
                    // for the custom-font title and the toolbar title colour is left unchanged.
                    try
                    {
                        if (!string.IsNullOrEmpty(styleHeaderForegroundColor))
                        {
                            actionBarColor = Color.ParseColor(styleHeaderForegroundColor);
                        }
                        else if (actionBarShade == ActionBarShade.Light)
                        {
                            actionBarColor = Resources.GetColor(Resource.Color.light_galnora_blue);
                        }
                        else
                        {
                            actionBarColor = Resources.GetColor(Resource.Color.galnora_blue);
                        }

                        toolbar.SetTitleTextColor((int)actionBarColor);
                    }
                    catch (Exception)
                    {
                        actionBarColor = Resources.GetColor(Resource.Color.galnora_blue);
                    }

                    // A custom header font needs an action_bar_title TextView in the layout. The
                    // font file is the tag value plus ".ttf", so "Heading" loads "Heading.ttf".
                    // Any failure falls back to the plain action-bar title.
                    if (!string.IsNullOrEmpty(styleHeaderFontName))
                    {
                        var textViewActionBarTitle = FindViewById<TextView>(Resource.Id.action_bar_title);
                        if (textViewActionBarTitle != null)
                        {
                            try
                            {
                                try
                                {
                                    var typeFace = app.GetTypeFace(this, nodeRoot.Tags["Style.Header.FontName"] + ".ttf");

                                    if (typeFace != null)
                                    {
                                        textViewActionBarTitle.SetTypeface(typeFace, TypefaceStyle.Normal);
                                    }
                                    textViewActionBarTitle.Visibility = ViewStates.Visible;
                                }
                                catch
                                { }

                                // The title text is Style.Header.Text when set and the node name
                                // otherwise, passed through Utilities.CleanText. Each fallback
                                // below uses the same rule.
                                textViewActionBarTitle.Text = Utilities.CleanText(string.IsNullOrEmpty(styleHeaderText) ? nodeRoot.Name : styleHeaderText);

                                if (!string.IsNullOrEmpty(styleHeaderFontSize))
                                {
                                    textViewActionBarTitle.SetTextSize(ComplexUnitType.Sp,
                                                                      BrowserViewHelper.SetFontSizeInSp(styleHeaderFontSize));
                                }

                                if (!string.IsNullOrEmpty(styleHeaderForegroundColor))
                                {
                                    textViewActionBarTitle.SetTextColor(actionBarColor);
                                }

                                // The built-in title is hidden so that only the styled TextView
                                // shows.
                                SupportActionBar.SetDisplayShowTitleEnabled(false);
                            }
                            catch
                            {
                                SupportActionBar.Title = Utilities.CleanText(string.IsNullOrEmpty(styleHeaderText) ? nodeRoot.Name : styleHeaderText);
                            }
                        }
                        else
                        {
                            SupportActionBar.Title = Utilities.CleanText(string.IsNullOrEmpty(styleHeaderText) ? nodeRoot.Name : styleHeaderText);
                        }
                    }
                    else
                    {
                        SupportActionBar.Title = Utilities.CleanText(string.IsNullOrEmpty(styleHeaderText) ? nodeRoot.Name : styleHeaderText);
                    }
                }
            }

			if (!string.IsNullOrEmpty(styleHeaderBackgroundColor))
			{
				Color actionBarBgColor = Android.Graphics.Color.ParseColor(styleHeaderBackgroundColor);
				SupportActionBar.SetBackgroundDrawable(new ColorDrawable(actionBarBgColor));
			}

			// A header background image also blanks the title and sets the standard logo,
			// overriding whatever the title block above chose.
			if (!string.IsNullOrEmpty(styleHeaderBackgroundImage))
			{
				var taskHeader = new Task(async () =>
				{
					await BrowserViewHelper.GetActionBarBackgroundImage(this, styleHeaderBackgroundImage);
				});

				taskHeader.Start();

				// Use standard logo - don't show icon
				SupportActionBar.Title = string.Empty;

				Drawable drawableGalnoRaLogo = (Drawable)Resources.GetDrawable(Resource.Drawable.galnora_action_bar);

				SupportActionBar.SetLogo(drawableGalnoRaLogo);
			}

            // The body colour goes through Utilities.GetColorFromHexString, whereas the header
            // colour uses ParseColor.
            if (!string.IsNullOrEmpty(styleBodyBackgroundColor))
			{
                Color bodyBgColor = Utilities.GetColorFromHexString(styleBodyBackgroundColor);

                mainViewGroupLayout.SetBackgroundColor(bodyBgColor);                        
			}

			if(!string.IsNullOrEmpty(styleBodyBackgroundImage))
			{
				var taskBody = new Task(async () =>
				{
                    await BrowserViewHelper.GetActivityBodyBackground(this, mainViewGroupLayout, styleBodyBackgroundImage);
				});

				taskBody.Start();
			}

            // Style.Header.Hide = "1" removes the toolbar view from its parent entirely rather
            // than hiding it. The removal is posted to the UI thread.
            if (nodeRoot.HasTags() && nodeRoot.Tags.ContainsKey("Style.Header.Hide") &&
                nodeRoot.Tags["Style.Header.Hide"] == "1")
            {
                try
                {
                    RunOnUiThread(() =>
                    {
                        if (toolbar != null)
                        {
                            var parentView = (ViewGroup)toolbar.Parent;
                            parentView.RemoveView(toolbar);
                        }
                    });
                }
                catch
                { }
            }
		}

		protected override void OnPostCreate(Bundle savedInstanceState)
		{
			base.OnPostCreate(savedInstanceState);

			// Sync the toggle state after onRestoreInstanceState has occurred.
			if(drawerToggle != null)
			{
				drawerToggle.SyncState();
			}
		}

		/// <summary>
		/// Forwards configuration changes to the drawer toggle so its icon state follows. Screens
		/// without a drawer have no toggle.
		/// </summary>
		public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
		{
			base.OnConfigurationChanged(newConfig);

			if(drawerToggle != null)
			{
				drawerToggle.OnConfigurationChanged(newConfig);
			}
		}

		/// <summary>
		/// Copies a node's tags into this activity's state: bucket registration, voucher status and
		/// timers, style fields (mirrored into app.rootActivityStyles on the root screen), and
		/// refresh and navigation switches. It runs in OnCreate before the UI is built and again
		/// after refreshes, so flags it sets to true are never reset, and timers are either reused
		/// or replaced. A node without tags changes nothing, including the voucher handling.
		/// </summary>
		public void SetActivityProperties(INode _node)
		{
			if(_node.Tags == null)
			{
				return;
			}

            if (_node.Tags.ContainsKey("Bucket.ID") &&
                _node.Tags.ContainsKey("Bucket.Name"))
            {
                var bucketID = _node.Tags["Bucket.ID"];
                var bucketName = _node.Tags["Bucket.Name"];

                if (!string.IsNullOrEmpty(bucketID) && !string.IsNullOrEmpty(bucketName))
                {
                    activityHasBucket = true;
                    activityBucketName = bucketName;


                    CoreApplication app = (CoreApplication)this.Application;

                    bool exists = false;

                    // Buckets are registered on the application once per ID. A later node with the
                    // same Bucket.ID does not update the stored name, and nothing is registered
                    // while app.Buckets is null.
                    if (app.Buckets != null)
                    {
                        exists = app.Buckets.Any(b => b.ID == bucketID);

                        if (!exists)
                        {
                            Bucket bucket = new Bucket(bucketName, bucketID);
                            app.Buckets.Add(bucket);
                        }
                    }
                }
            }
            
            // activityIsVoucher is set here first, which later in this method switches off
            // updating and swipe refresh for voucher screens.
            if(_node.Type == "Node.Voucher")
            {
                activityIsVoucher = true;

                Utilities.AutoActivateVouchers (app);
                                            
                Node.Voucher node_Voucher = (Node.Voucher)_node;

                if(node_Voucher.Expiry == DateTime.MinValue)
                {
                    // Ticket is available, i.e. not currently active
                    voucherStatus = VoucherStatus.available;
                }
                else
                {
                    // Time using DateTime.UtcNow to accommodate for daylight savings
                    if(DateTime.UtcNow < node_Voucher.Expiry.ToUniversalTime())
                    {
                        voucherStatus = VoucherStatus.active;
                    }
                    else
                    {
                        voucherStatus = VoucherStatus.expired;
                    }
                }

				// Set up code to refresh barcode if configured.
				var intBarCode = app.NodeStore.Children(node_Voucher.ID).Where(n => n is Node.Voucher.BarCode).Count();

				// The voucher becomes the JS context node before its Logic runs. Barcodes are
				// generated once immediately, then every Interval seconds: an Interval of 15 gives
				// a 15000 ms timer. An Interval of 0 or less creates no timer.
				if (intBarCode > 0)
				{
					app.jsContextNode = node_Voucher;
					RunVoucherLogicAndUpdateBarCodeFragments(node_Voucher.Logic);
					
					int ms = node_Voucher.Interval * 1000;

					if (ms > 0)
					{
						// The null check keeps a single barcode timer across repeated calls, so
						// its handler keeps the first voucher node it captured. Timer events fire
						// on a thread-pool thread.
						if (timerRefreshBarCode == null)
						{
							timerRefreshBarCode = new System.Timers.Timer();

							timerRefreshBarCode.Interval = ms;
							timerRefreshBarCode.Enabled = true;
							timerRefreshBarCode.Start();

							timerRefreshBarCode.Elapsed += (tsender, te) =>
							{
								RunVoucherLogicAndUpdateBarCodeFragments(node_Voucher.Logic);
							};
						}
					}							
				}

				// Fetch new Vouchers every 30 seconds.
				if (timerFetchVouchers != null)
				{
					// A repeat call disposes the old fetch timer first, so ticks for an earlier
					// node do not keep running.
					timerFetchVouchers.Stop();
					timerFetchVouchers.Dispose();
				}
				timerFetchVouchers = new System.Timers.Timer();

				timerFetchVouchers.Interval = 30000;
				timerFetchVouchers.Start();

                // Each tick runs on a thread-pool thread: it expires activated tickets and
                // downloads vouchers. Then, on the UI thread, it re-reads the voucher from the
                // store; if the Expiry has passed, the status becomes expired and the list is
                // rebuilt. The root, its children and the list view are then reloaded from the
                // store. The null failure callback means a failed download does nothing.
                timerFetchVouchers.Elapsed += (tsender, te) =>
				{
					((CoreApplication)Application).NodeStore.ExpireActivatedTickets(app);

					NodeFactory.FetchAndStoreVouchers(this, ((CoreApplication)Application).NodeStore,
					                                  () =>
					                                  {
						                                  RunOnUiThread(() =>
						                                  {
						                                  Node.Voucher nodeVoucher = (Node.Voucher)NodeStore.NodeWithID(_node.ID);

						                                  DateTime dtNowUTC = DateTime.UtcNow;

						                                  if(nodeVoucher.Expiry != DateTime.MinValue &&
						                                     nodeVoucher.Expiry < dtNowUTC)
						                                  {
							                                  voucherStatus = VoucherStatus.expired;
							                                  ReplaceCoreListFragment();
						                                  }

														  if(activityIsVoucher)
														  {
															  nodeRoot = app.NodeStore.NodeWithID(nodeRoot.ID);
															  listNodes = app.NodeStore.Children(nodeRoot.ID);
															  listChildren = listNodes.Where(n => n.ParentID == nodeRoot.ID)
															  .OrderBy(node => node.SortOrder).ThenBy(node => node.Name)
															  .ToList().DistinctBy(n => n.ID);

															  UpdateListFragment();
														  }
						                                  });
					                                  }, false,
					                                  null
					                                 );
				};
			}

            // On the root screen, the body colour, body image, body foreground colour, header
            // colours and header background image are published to app.rootActivityStyles even
            // when the tag is absent, so the current value, possibly null, always goes out. The
            // header font name is published only when its tag is present.
            if (_node.Tags.ContainsKey("Style.Body.BackgroundColor"))
            {
                styleBodyBackgroundColor = _node.Tags["Style.Body.BackgroundColor"];
            }

            if (activityIsRoot)
            {
				app.rootActivityStyles.styleBodyBackgroundColor = styleBodyBackgroundColor;
            }


            if (_node.Tags.ContainsKey("Style.Body.BackgroundImage"))
            {
                styleBodyBackgroundImage = _node.Tags["Style.Body.BackgroundImage"];
            }

            if (activityIsRoot)
            {
				app.rootActivityStyles.styleBodyBackgroundImage = styleBodyBackgroundImage;
            }


            if (_node.Tags.ContainsKey("Style.Body.ForegroundColor"))
            {
                styleBodyForegroundColor = _node.Tags["Style.Body.ForegroundColor"];
            }

            if (activityIsRoot)
            {
                app.rootActivityStyles.styleBodyForegroundColor = styleBodyForegroundColor;
            }


            if (_node.Tags.ContainsKey("Style.Header.BackgroundColor"))
            {
                styleHeaderBackgroundColor = _node.Tags["Style.Header.BackgroundColor"];
            }

            if (_node.Tags.ContainsKey("Style.Header.FontName"))
            {
                styleHeaderFontName = _node.Tags["Style.Header.FontName"];

                if (activityIsRoot)
                {
                    app.rootActivityStyles.styleHeaderFontName = styleHeaderFontName;
                }
            }

            if (_node.Tags.ContainsKey("Style.Header.FontSize"))
            {
                styleHeaderFontSize = _node.Tags["Style.Header.FontSize"];
            }

            if (_node.Tags.ContainsKey("Style.Header.Text"))
            {
                styleHeaderText = _node.Tags["Style.Header.Text"];
            }

            if (activityIsRoot)
            {
                app.rootActivityStyles.styleHeaderBackgroundColor = styleHeaderBackgroundColor;
            }


            if (_node.Tags.ContainsKey("Style.Header.ForegroundColor"))
            {
                styleHeaderForegroundColor = _node.Tags["Style.Header.ForegroundColor"];
            }

            if (activityIsRoot)
            {
                app.rootActivityStyles.styleHeaderForegroundColor = styleHeaderForegroundColor;
            }


            if (_node.Tags.ContainsKey("Style.Icon"))
            {
                styleIcon = _node.Tags["Style.Icon"];
            }

			// The mere presence of Style.Page.HideDividers hides dividers, whatever its value.
			if(_node.Tags.ContainsKey("Style.Page.HideDividers"))
			{
				activityHideDividers = true;
			}

            if (_node.Tags.ContainsKey("Style.Header.Image"))
            {
                // With Style.Header.ImageStyle = "Replacement", the header image is not taken as a
                // logo, and styleHeaderImage keeps its previous value.
                bool isHeaderImageReplacement = false;

                if (_node.Tags.ContainsKey("Style.Header.ImageStyle") &&
				    _node.Tags["Style.Header.ImageStyle"] == "Replacement")
				{
					isHeaderImageReplacement = true;
				}

                if (!isHeaderImageReplacement)
                {
                    styleHeaderImage = _node.Tags["Style.Header.Image"];
                }
			}


            if (_node.Tags.ContainsKey("Style.Header.BackgroundImage"))
            {
                styleHeaderBackgroundImage = _node.Tags["Style.Header.BackgroundImage"];
            }

            if (activityIsRoot)
            {
				app.rootActivityStyles.styleHeaderBackgroundImage = styleHeaderBackgroundImage;
            }

			// Updating is disabled for nodes with a DisableUpdate tag, for map screens and for
			// vouchers. activityUpdatingDisabled removes the Refresh menu entry and skips the
			// cache-expiry refresh on non-root resumes.
			if (_node.Tags.ContainsKey("DisableUpdate") || 
			    activityHasMapContent || activityIsVoucher)
			{
				activityUpdatingDisabled = true;
                activitySwipeRefreshDisabled = true;
			}

            if(_node is Node.Orderable.Purchaseable)
			{
				Node.Orderable.Purchaseable purchaseableNode = (Node.Orderable.Purchaseable)_node;
				activityPrice = purchaseableNode.Price;
			}

			// Style.Page.RefreshUIInterval is in seconds: "60" gives a 60000 ms timer that
			// rebuilds the list fragment. A non-numeric value leaves any existing timer running.
			if(_node.Tags.ContainsKey("Style.Page.RefreshUIInterval"))
			{
				int refreshUIInterval = -1;

				if(int.TryParse(_node.Tags["Style.Page.RefreshUIInterval"], out refreshUIInterval))
				{
					if (timerRefreshUI != null)
					{
						timerRefreshUI.Stop();
						timerRefreshUI.Dispose();
					}
					timerRefreshUI = new System.Timers.Timer();
					timerRefreshUI.Interval = refreshUIInterval * 1000;
					timerRefreshUI.Start();

                    timerRefreshUI.Elapsed += (tsender, te) =>
                    {
                        // Any calls here to something on the UI thread can cause a NullReferenceException => 
                        // You must call Looper.prepare() to run the handler in this thread
                        ReplaceCoreListFragment();
					};
				}
			}

			// Only the exact value "1" disables back or scrolling, and once set these flags stay
			// set for the life of the activity.
			if(_node.Tags.ContainsKey("Style.Page.DisableBackButton") &&
				_node.Tags["Style.Page.DisableBackButton"] == "1")
			{
				disableBackButton = true;
			}

			if(_node.Tags.ContainsKey("Style.Page.DisableScrolling") &&
				_node.Tags["Style.Page.DisableScrolling"] == "1")
			{
				disableScrolling = true;
			}
		}

        /// <summary>
        /// Runs on each resume of a voucher screen to detect a device clock set backwards. The last
        /// display time comes from app.TicketsLastDisplayed, or from the node's LastDisplayed when
        /// that is set. If it lies in the future (say, last shown at 10:00 UTC while the clock now
        /// reads 09:30), the voucher is force-expired and its ID is persisted.
        /// </summary>
        public async void CheckVoucherTimeTampering ()
		{
			var voucherNode = (Node.Voucher)nodeRoot;
		
            DateTime dtLastDisplayed = new DateTime();
		
            if(app.TicketsLastDisplayed.ContainsKey(voucherNode.ID))
            {
                string strLastDisplayedTimestamp = app.TicketsLastDisplayed[voucherNode.ID];
				var dt = strLastDisplayedTimestamp.ToUTCDateTime();
				dtLastDisplayed = dt.ToUniversalTime();
            }
            else
            {
                dtLastDisplayed = DateTime.MinValue;
            }

            if(voucherNode.LastDisplayed != DateTime.MinValue)
            {
                dtLastDisplayed = voucherNode.LastDisplayed;
            }
				
			if(dtLastDisplayed > DateTime.UtcNow)
			{
				voucherNode.ForceExpired = true;
				NodeStore.Update(voucherNode);
			
				app.VouchersTimeTampered.Add(voucherNode.ID);
				Settings.SerializeVouchersTimeTampered (this, app.VouchersTimeTampered);
			}
            
            // A tampered voucher is expired again on every view. Its expiry is set to now with
            // reason ClockTampering, the change is saved, ActivateClientTicket receives the reason
            // and the last view time, and the user sees an alert.
            if (voucherNode.ForceExpired ||
				app.VouchersTimeTampered.Contains(voucherNode.ID))
            {
                voucherNode.Expiry = DateTime.UtcNow;
                voucherNode.SetTag("Ticket.ExpiryReason", "ClockTampering");
                NodeStore.Update(voucherNode);

				await NodeStore.SaveToCache();

                voucherStatus = VoucherStatus.expired;

                UpdateListFragment();

                Dictionary<string, string> OpenedTicketParams = new Dictionary<string, string>();

				OpenedTicketParams.Add("Ticket_ExpiryReason", 
				                       app.Localisation.GetStringWithKey("ClockTampering"));

				OpenedTicketParams.Add("LastTicketViewDT", 
				                       voucherNode.LastDisplayed.ToString("u"));

                Utilities.ActivateClientTicket(this, voucherNode, OpenedTicketParams, true);

                if(!IsFinishing)
                {
                    Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                    alert.SetTitle(app.Localisation.GetStringWithKey("Sorry"));
                    alert.SetMessage(app.Localisation.GetStringWithKey("VoucherClockFraud"));
                    alert.SetNeutralButton(app.Localisation.GetStringWithKey("OK"), delegate(object sender, DialogClickEventArgs e) 
                    {
                        ((Android.App.AlertDialog)sender).Dismiss();
                    });

                    alert.Show();
                }
            }

			// The view time is stamped in both stores on every call, tampered or not, so the next
			// resume compares against this view.
			voucherNode.LastDisplayed = DateTime.UtcNow;
			NodeStore.Update(voucherNode);

			await NodeStore.SaveToCache();

			app.TicketsLastDisplayed[voucherNode.ID] = 
				voucherNode.LastDisplayed.ToString("u");
			Settings.SerializeTicketsLastDisplayed(this, app.TicketsLastDisplayed);
		}		

		/// <summary>
		/// Runs the voucher's Logic script in the shared app JS engine, then asks each registered
		/// barcode fragment to re-run its own logic and render. It is called from the timer thread,
		/// so rendering is posted to the UI thread. A script error is logged and skips the barcode
		/// refresh.
		/// </summary>
		public void RunVoucherLogicAndUpdateBarCodeFragments(string voucherLogic)
		{
			try
			{
				var logic = voucherLogic;

				if (!string.IsNullOrWhiteSpace(logic))
				{
					app.jsEngine.Execute(logic);
				}

				if (listBarCodeFragments != null)
				{
					listBarCodeFragments.ForEach(frag =>
					{
						RunOnUiThread(() =>
						{
							frag.RunBarCodeLogicAndRender();
						});
					});
				}
			}
			catch (Exception ex)
			{
				Utilities.ConsoleLog("Error generating barcodes: " + ex);
			}
		}

		/// <summary>
		/// Decides by direct children first: exactly one geotag child gives false, and two or more
		/// give true. With none, it looks one level down and returns true as soon as any child has
		/// a geotag child, for example a list of entries that each hold one location.
		/// </summary>
		bool ActivityHasGeoTagChildren(IEnumerable<INode> _listChildren)
		{
			bool hasGeoTagChildren = false;

			int geoTagCount = _listChildren.Count(c => c.Type.StartsWith("Node.GeoTag"));

			if (geoTagCount == 1)
			{
				return false;
			}

			if (geoTagCount > 1)
			{
				return true;
			}

			foreach (var child in _listChildren)
			{
				var childGeoTagCount = app.NodeStore.Children(child.ID)
					.Where(n => n.Type.StartsWith("Node.GeoTag"))
					.OrderBy(node => node.SortOrder)
					.ToList().Count;

				if (childGeoTagCount > 0)
				{
					hasGeoTagChildren = true;
					break;
				}
			}

			return hasGeoTagChildren;
		}

		/// <summary>
		/// Refreshes the existing list fragment's data in place without recreating it, unlike
		/// ReplaceCoreListFragment. It does nothing before the fragment exists.
		/// </summary>
		public void UpdateListFragment()
		{
			CoreListFragment listFragment = (CoreListFragment)SupportFragmentManager.FindFragmentByTag("list");

			if (listFragment != null)
			{
				listFragment.UpdateViewData();
			}
		}

		/// <summary>
		/// Rebuilds the list by swapping in a new CoreListFragment with a fade while keeping the
		/// scroll position. Timer threads can call it because all the work is posted to the UI
		/// thread.
		/// </summary>
		public void ReplaceCoreListFragment()
		{
			try
			{
				RunOnUiThread(() =>
				{
					CoreListFragment listFragment = (CoreListFragment)SupportFragmentManager.FindFragmentByTag("list");

					if (listFragment != null)
					{
						lastYScrollPos = listFragment.scrollView.ScrollY;

						CoreListFragment newCoreListFragment = new CoreListFragment();

						var ft = SupportFragmentManager.BeginTransaction();
						ft.SetCustomAnimations(Resource.Animation.abc_fade_in, Resource.Animation.abc_fade_out);
						ft.Remove(listFragment);
						ft.Add(Resource.Id.framelayout, newCoreListFragment, "list");
						// CommitAllowingStateLoss lets timer and network callbacks replace the
						// fragment even after state has been saved. ExecutePendingTransactions
						// then runs the transaction at once, so the new fragment's scrollView
						// exists for the next lines.
						ft.CommitAllowingStateLoss();

						SupportFragmentManager.ExecutePendingTransactions();

						if (newCoreListFragment.scrollView.ViewTreeObserver.IsAlive)
						{
							GlobalLayoutListener gll = null;

							// The offset can only be applied after the new view has been laid out,
							// so a one-shot global layout listener scrolls and then removes
							// itself. gll is declared before it is assigned so the lambda can
							// refer to it.
							gll = new GlobalLayoutListener(() =>
							{
								newCoreListFragment.scrollView.ScrollTo(0, (int)lastYScrollPos);
								newCoreListFragment.scrollView.ViewTreeObserver.RemoveGlobalOnLayoutListener(gll);
							});

							newCoreListFragment.scrollView.ViewTreeObserver.AddOnGlobalLayoutListener(gll);
						}
					}
				});
			}
			catch (Exception ex)
			{
				Utilities.ConsoleLog(ex.ToString());
			}
		}

		/// <summary>
		/// Refreshes the navigation drawer's data when a drawer exists; errors are swallowed.
		/// </summary>
		public void UpdateDrawerFragment()
		{
			try
			{
				NavigationDrawerFragment drawerListFragment =
					(NavigationDrawerFragment)SupportFragmentManager.FindFragmentByTag("navigationdrawer");

				if (drawerListFragment != null)
				{
					RunOnUiThread(() =>
					{
						drawerListFragment.UpdateViewData();
					});
				}
			}
			catch {}
		}

		public override void OnAttachFragment(Android.Support.V4.App.Fragment fragment)
		{
			base.OnAttachFragment(fragment);

			// Only the full-screen map fragment, tagged "map_fs", is logged; every fragment still
			// goes through the base class.
			if (fragment.Tag == "map_fs")
			{
				Utilities.ConsoleLog("Map Fragment OnAttachFragment");
			}
		}

		/// <summary>
		/// Re-applies application-wide state each time the screen returns to the foreground:
		/// check-in blocks, idle reset, voucher tampering, session reset, back-stack removal,
		/// resume messages, and the return-to-root and replace-root flags. It then restarts timers
		/// and may refresh from the server. The body sits in a catch-all, so a failure skips the
		/// remaining steps, but activityIsActive still becomes true.
		/// </summary>
		protected override void OnResume()
		{
			base.OnResume();

			try
			{
				CoreApplication app = (CoreApplication)this.Application;

				if (app != null)
				{
					app.CurrentActivity = this;
					activityIsPaused = false;

					if (app.CheckIn_BlockSession)
					{
						ShowBlockingDialog(app.Localisation.GetStringWithKey("FailedCheckInBlocking"));
					}

					if (app.CheckIn_ShowWarning)
					{
						ShowBlockWarningDialog(app.Localisation.GetStringWithKey("FailedCheckInWarning"));
					}

					if (app.AppIdleTimeout.HasValue)
					{
						app.ResetAppIdleCount();
					}

					if (activityIsVoucher)
					{
						CheckVoucherTimeTampering();
					}

					if (app.ClientActions.VoucherListSessionReset)
					{
						app.ClientActions.VoucherListSessionReset = false;
						SessionReset();
					}

					if (nodeRoot != null)
					{
						// Another screen asked for this one to be removed. The ID bookkeeping is
						// cleared only if this screen had resumed before, but it finishes either
						// way.
						if (app.ActivityBrowserIDsToRemoveFromBackStack.Contains(ActivityBrowserID))
						{
							if (activityIsActive)
							{
								app.ActivityBrowserIDs.Remove(ActivityBrowserID);
								app.ActivityBrowserIDsToRemoveFromBackStack.Remove(ActivityBrowserID);
							}

							Finish();
						}
						else if (!string.IsNullOrEmpty(app.ShowDialogInfoOnActivityResume))
						{
							RunOnUiThread(() =>
							{
								HideProgress();

								if (app.ShowDialogInfoOnActivityResume.StartsWith("toast://"))
								{
									app.ShowDialogInfoOnActivityResume = app.ShowDialogInfoOnActivityResume.Remove(0, 8);
									ShowToast(app.ShowDialogInfoOnActivityResume);
								}
								else
								{
									ShowDialog(app.Localisation.GetStringWithKey("Information"), app.ShowDialogInfoOnActivityResume, false);
								}
							});

							app.ShowDialogInfoOnActivityResume = null;
						}

						if (app.ClientActions.ResetToLoginScreen)
						{
							ResetSessionToLaunchLogin();
						}

						// ReplaceRoot finishes each non-root screen as it resumes. The root clears
						// the flag and starts a fresh root for the BrandContent node with
						// ClearTop.
						if (app.ClientActions.ReplaceRoot)
						{
							if (!activityIsRoot)
							{
								Finish();
							}
							else
							{
								app.ClientActions.ReplaceRoot = false;

								var intent = new Intent();

								intent.SetClass(this, typeof(ABS_Browser_Activity));
								intent.AddFlags(ActivityFlags.NewTask);
								intent.PutExtra("NodeID", Settings.GetSetting(app, "BrandContent"));
								intent.PutExtra("IsRoot", true);
								intent.AddFlags(ActivityFlags.ClearTop);

								StartActivity(intent);
							}
						}

						// ReturnToRoot unwinds the stack. Each non-root screen finishes on resume,
						// except one whose ID equals NavigateBackToID, which clears the flag and
						// reloads its data. Otherwise the root clears the flag and refreshes
						// itself when ReturnToRootAndRefresh is also set.
						if (app.ReturnToRoot)
						{
							if (!activityIsRoot)
							{
								if (!string.IsNullOrEmpty(app.NavigateBackToID))
								{
									if (ActivityBrowserID == app.NavigateBackToID)
									{
										app.ReturnToRoot = false;
										SetActivityProperties(nodeRoot);
										UpdateListFragment();
									}
									else
									{
										Finish();
									}
								}
								else
								{
									Finish();
								}
							}
							else
							{
								app.ReturnToRoot = false;

								if (app.ClientActions.ReturnToRootAndRefresh)
								{
									RefreshRootActivity();
									app.ClientActions.ReturnToRootAndRefresh = false;
								}

								SupportInvalidateOptionsMenu();
							}
						}
					}
					else if (activityIsRoot)
					{
						// DisplayRatingDialogue also advances the stored counter each time it is
						// consulted.
						showRatingDialog = DisplayRatingDialogue();
					}

					// A barcode timer exists only for voucher roots, so the cast holds here.
					// Barcodes are regenerated immediately instead of waiting for the next tick.
					if (timerRefreshBarCode != null)
					{
						if (!timerRefreshBarCode.Enabled)
						{
							timerRefreshBarCode.Start();
						}

						var voucherNode = (Node.Voucher)nodeRoot;
						RunVoucherLogicAndUpdateBarCodeFragments(voucherNode.Logic);
					}

					if (!string.IsNullOrEmpty(app.ClientActions.SessionDisplayMsg) && activityIsRoot)
					{
						ShowSessionReset(true);
					}

					if (timerFetchVouchers != null && !timerFetchVouchers.Enabled)
					{
						timerFetchVouchers.Start();
					}

					// Beacon scanning runs in foreground mode while a browser screen is visible;
					// OnPause switches it back to background mode.
					if (app != null && app.beaconManager != null && app.beaconManager.IsBound(app))
					{
						app.beaconManager.SetBackgroundMode(false);
					}

					// On later resumes, iterated rows are refreshed while the root's cached data
					// is still valid, that is, while now is earlier than CacheExpires.
					if (activityIsActive && activityHasIteratedNodesToRefresh)
					{
						if (DateTime.UtcNow.CompareTo(nodeRoot.CacheExpires) < 0)
						{
							RefreshIterators();
						}
					}

					// This reads as activityIsRoot || (activityIsActive &&
					// !activityUpdatingDisabled), so the root checks even on its first resume and
					// even with updating disabled. The MinValue test uses the stored node, but the
					// comparison uses nodeRoot's own CacheExpires; once now is later than that, a
					// refresh without the spinner runs.
					if (activityIsRoot || activityIsActive && !activityUpdatingDisabled)
					{
						var node = app.NodeStore.NodeWithID(nodeRoot.ID);

						if (node.CacheExpires != DateTime.MinValue)
						{
							if (DateTime.UtcNow.CompareTo(nodeRoot.CacheExpires) > 0)
							{
								PerformManualRefresh(false);
							}
						}
					}
				}
			}
			catch {}

			// Set last so that the checks above see false on the first resume after creation.
			activityIsActive = true;
		}

		/// <summary>
		/// Asks the list fragment, and on tabbed screens every tab fragment, to refresh iterated
		/// content. A missing list fragment throws, and the exception is swallowed.
		/// </summary>
		public void RefreshIterators()
		{
			try
			{
				CoreListFragment listFragment = (CoreListFragment)SupportFragmentManager.FindFragmentByTag("list");
				listFragment.RefreshIterators();

				if (activityHasTabContainer)
				{
					RefreshTabListsFragments();
				}
			}
			catch {}
		}

		/// <summary>
		/// Hides the progress dialog, pauses both voucher timers and puts beacons into background
		/// mode; OnResume undoes each step.
		/// </summary>
		protected override void OnPause()
		{
			base.OnPause();

			try
			{
				if (pd != null && pd.IsShowing)
				{
					RunOnUiThread(() =>
					{
						pd.Hide();

						// From API 24 the dialog is also dismissed and replaced, so later
						// ShowProgress calls use an instance that was never dismissed.
						if (Build.VERSION.SdkInt >= BuildVersionCodes.N)
						{
							pd.Dismiss();
							pd = new ProgressDialog(this);
						}
					});
				}

				activityIsPaused = true;

				if (timerRefreshBarCode != null && timerRefreshBarCode.Enabled)
				{
					timerRefreshBarCode.Stop();
				}

				if (timerFetchVouchers != null && timerFetchVouchers.Enabled)
				{
					timerFetchVouchers.Stop();
				}

				if (app != null && app.beaconManager != null && app.beaconManager.IsBound(app))
				{
					app.beaconManager.SetBackgroundMode(true);
				}
			}
			catch {}
		}

		protected override void OnStop()
		{
			base.OnStop();
		}

		/// <summary>
		/// Releases everything this screen owns, each step in its own try so that one failure
		/// cannot skip the rest: the sensor service, progress dialog, tracker entry, back-stack
		/// IDs, cached bitmaps, timers and media player.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();

			if (app.PackageName == "nl.telnovia.brimetia" && activityIsRoot && mSensorServiceIntent != null)
			{
				StopService(mSensorServiceIntent);
			}

			try
			{
				if (pd != null)
				{
					pd.Dismiss();
				}
			}
			catch {}

			try
			{
				// While the app is exiting, the tracker is left alone. Otherwise this exact
				// instance, matched by reference, is removed.
				if (!app.AppIsExitting && app.ActivityReferenceTracker.Count > 0)
				{
					var trackedActivity = app.ActivityReferenceTracker
						.SingleOrDefault(a => ReferenceEquals(a, this));

					if (trackedActivity != null)
					{
						app.ActivityReferenceTracker.Remove(trackedActivity);
					}
				}
			}
			catch {}

			try
			{
				app.ActivityBrowserIDs.Remove(ActivityBrowserID);
				app.ActivityBrowserIDsToRemoveFromBackStack.Remove(ActivityBrowserID);
			}
			catch {}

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
			catch {}

			try
			{
				// A generation-0 collection is requested after the bitmaps are recycled, except on
				// map screens.
				if (!activityHasMapContent)
				{
					GC.Collect(0);
				}
			}
			catch {}

			try
			{
				if (timerRefreshBarCode != null)
				{
					timerRefreshBarCode.Stop();
					timerRefreshBarCode.Dispose();
				}

				if (listBarCodeFragments != null)
				{
					listBarCodeFragments.Clear();
				}

				if (timerFetchVouchers != null)
				{
					timerFetchVouchers.Stop();
					timerFetchVouchers.Dispose();
				}

				if (timerRefreshUI != null)
				{
					timerRefreshUI.Stop();
					timerRefreshUI.Dispose();
				}

				if (mp != null)
				{
					mp.Release();
					mp = null;
				}
			}
			catch {}
		}

		public override void OnBackPressed()
		{
			// With Style.Page.DisableBackButton = "1", the back key does nothing on this screen.
			if (disableBackButton)
			{
				return;
			}

			base.OnBackPressed();
		}

		/// <summary>
		/// Builds the menu in item-ID ranges that OnOptionsItemSelected dispatches on: context
		/// items from the node (ID 1), app toolbar items (10 plus their index), and fixed actions
		/// 20 Refresh, 21 Login, 22 Logout, 23 Exit and 26 Development. Icons come in white and
		/// black variants chosen by actionBarShade.
		/// </summary>
		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			bool hasContextRefreshItem = false;

			if (listContextItems != null && listContextItems.Count() != 0)
			{
				// i is never changed after this line, so every context item gets ID 1, and
				// OnOptionsItemSelected tells them apart by title.
				int i = 1;

				listContextItems.ForEach(n =>
				{
					var contextItem = n as Node.FormControls.ContextItem;

					Action<int, int, ShowAsAction> addContextMenuItem = (darkIcon, lightIcon, showAsAction) =>
					{
						var menuItem = menu.Add(0, i, 1, n.Name);
						menuItem.SetIcon(actionBarShade == ActionBarShade.Dark ? darkIcon : lightIcon);
						MenuCompat.SetShowAsAction(menuItem, (int)showAsAction);
					};

					// Matching is case-insensitive on the node name or its IconType, and the first
					// matching rule wins. Unmatched items go to the overflow menu without an icon.
					if (n.Name.ToLowerInvariant() == "favourite" || contextItem.IconType.ToLowerInvariant() == "favourite")
					{
						addContextMenuItem(Resource.Drawable.ic_star_white, Resource.Drawable.ic_star_black, ShowAsAction.IfRoom);
					}
					else if (n.Name.ToLowerInvariant() == "share" || contextItem.IconType.ToLowerInvariant() == "share")
					{
						addContextMenuItem(Resource.Drawable.ic_share_white, Resource.Drawable.ic_share_black, ShowAsAction.IfRoom);
					}
					else if (n.Name.ToLowerInvariant() == "add" || contextItem.IconType.ToLowerInvariant() == "systemadd")
					{
						addContextMenuItem(Resource.Drawable.ic_add_white, Resource.Drawable.ic_add_black, ShowAsAction.Always);
					}
					else if (contextItem.IconType.ToLowerInvariant() == "love")
					{
						addContextMenuItem(Resource.Drawable.ic_heart_white, Resource.Drawable.ic_heart_black, ShowAsAction.Always);
					}
					else if (n.Name.ToLowerInvariant() == "eye")
					{
						addContextMenuItem(Resource.Drawable.ic_eye_white, Resource.Drawable.ic_eye_black, ShowAsAction.Always);
					}
					else if (contextItem.IconType.ToLowerInvariant() == "tick")
					{
						addContextMenuItem(Resource.Drawable.ic_check_white, Resource.Drawable.ic_check_black, ShowAsAction.Always);
					}
					else if (n.Name.ToLowerInvariant() == "refresh listings")
					{
						// A context item named "refresh listings" stands in for the generic
						// Refresh entry, which is added below only when no such item exists.
						hasContextRefreshItem = true;
						addContextMenuItem(Resource.Drawable.ic_refresh_white, Resource.Drawable.ic_refresh_black, ShowAsAction.Always);
					}
					else if (n.Name.ToLowerInvariant() == "cancel")
					{
						var menuItemCancel = menu.Add(0, i, 1, n.Name);
						MenuCompat.SetShowAsAction(menuItemCancel, (int)ShowAsAction.Always);
					}
					else
					{
						var menuItemOther = menu.Add(0, i, 1, n.Name);
						MenuCompat.SetShowAsAction(menuItemOther, (int)ShowAsAction.Never);
					}
				});
			}

			if (app != null && app.ToolbarItems != null && app.ToolbarItems.Count() > 0)
			{
				// Each menu ID is 10 plus the toolbar item's index, so the third item gets 12.
				// MyAccount records its ID so that OnPrepareOptionsMenu can show or hide it.
				app.ToolbarItems.ForEach((item, i) =>
				{
					if (item != null)
					{
						switch (item.Title)
						{
						case "MyAccount":
							var menuItemAccount = menu.Add(0, i + 10, 1, app.Localisation.GetStringWithKey("MyAccount"));
							MenuCompat.SetShowAsAction(menuItemAccount, (int)ShowAsAction.Never);
							menuItemAccount.SetIcon(actionBarShade == ActionBarShade.Dark ? Resource.Drawable.ic_person_white : Resource.Drawable.ic_person_black);
							MyAccountMenuItemIndex = i + 10;
							break;
						case "TicketsAndVouchers":
							var menuItemTickets = menu.Add(0, i + 10, 1, app.Localisation.GetStringWithKey("TicketsAndVouchers"));
							MenuCompat.SetShowAsAction(menuItemTickets, (int)ShowAsAction.IfRoom);
							menuItemTickets.SetIcon(actionBarShade == ActionBarShade.Dark ? Resource.Drawable.ic_ticket_white : Resource.Drawable.ic_ticket_black);
							break;
						case "ScanBarcode":
							var menuItemScan = menu.Add(0, i + 10, 1, app.Localisation.GetStringWithKey("ScanBarcode"));
							MenuCompat.SetShowAsAction(menuItemScan, (int)ShowAsAction.Never);
							menuItemScan.SetIcon(actionBarShade == ActionBarShade.Dark ? Resource.Drawable.ic_barcode_white : Resource.Drawable.ic_barcode_black);
							break;
						case "Home":
							if (!activityIsRoot)
							{
								var menuItemHome = menu.Add(0, i + 10, 1, app.Localisation.GetStringWithKey("Home"));
								MenuCompat.SetShowAsAction(menuItemHome, (int)ShowAsAction.IfRoom);
								menuItemHome.SetIcon(actionBarShade == ActionBarShade.Dark ? Resource.Drawable.ic_home_white : Resource.Drawable.ic_home_black);
							}
							break;
						case "SelectLanguage":
							if (app.LanguageSupport)
							{
								var menuItemLanguage = menu.Add(0, i + 10, 1, app.Localisation.GetStringWithKey("SelectLanguage"));
								MenuCompat.SetShowAsAction(menuItemLanguage, (int)ShowAsAction.Never);
							}
							break;
						default:
							var menuItemEndPoint = menu.Add(0, i + 10, 1, item.Title);
							MenuCompat.SetShowAsAction(menuItemEndPoint, (int)ShowAsAction.IfRoom);

							// Custom icons are looked up as drawable resources named after
							// item.Icon with a "_dark" or "_light" suffix: Icon "map" on a dark
							// toolbar becomes "drawable/map_dark". A missing resource leaves the
							// item without an icon.
							try
							{
								string iconName = "drawable/" + item.Icon;
								iconName += (actionBarShade == ActionBarShade.Dark) ? "_dark" : "_light";

								int iconId = app.Resources.GetIdentifier(iconName, null, app.PackageName);
								Drawable iconDrawable = app.Resources.GetDrawable(iconId);
								menuItemEndPoint.SetIcon(iconDrawable);
							}
							catch {}
							break;
						}
					}
				});
			}

			if (!activityUpdatingDisabled && !hasContextRefreshItem)
			{
				var menuItemRefresh = menu.Add(0, 20, 1, app.Localisation.GetStringWithKey("Refresh"));
				MenuCompat.SetShowAsAction(menuItemRefresh, (int)ShowAsAction.Never);
			}

			bool loginDisabled = false;

			// Any Style.Page.DisableLogin tag, whatever its value, removes both the login and the
			// logout entries.
			if (nodeRoot.Tags != null && nodeRoot.Tags.ContainsKey("Style.Page.DisableLogin"))
			{
				loginDisabled = true;
			}

			if (!loginDisabled)
			{
				var menuItemLogin = menu.Add(0, 21, 1, app.Localisation.GetStringWithKey("LoginSignup"));
				MenuCompat.SetShowAsAction(menuItemLogin, (int)ShowAsAction.Never);

				var menuItemLogout = menu.Add(0, 22, 1, app.Localisation.GetStringWithKey("Logout"));
				MenuCompat.SetShowAsAction(menuItemLogout, (int)ShowAsAction.Never);
			}

			// Exit is hidden for one specific package and on voucher screens.
			if (app.PackageName != "uk.gov.prilavex.cyclehire" && !activityIsVoucher)
			{
				var menuItemExit = menu.Add(0, 23, 1, app.Localisation.GetStringWithKey("Exit"));
				MenuCompat.SetShowAsAction(menuItemExit, (int)ShowAsAction.Never);
			}

			if (app.ShowDevMenu)
			{
				var menuItemDev = menu.Add(0, 26, 1, "Development");
				MenuCompat.SetShowAsAction(menuItemDev, (int)ShowAsAction.Never);
			}

			return true;
		}

		/// <summary>
		/// Shows Login when no AuthHeader setting is stored, and Logout and MyAccount when one is.
		/// This runs again whenever the menu is invalidated, for example after logout or when the
		/// drawer opens or closes.
		/// </summary>
		public override bool OnPrepareOptionsMenu(IMenu menu)
		{
			try
			{
				var menuItemLogin = menu.FindItem(21);
				if (menuItemLogin != null)
				{
					menuItemLogin.SetVisible(string.IsNullOrEmpty(Settings.GetSetting(Android.App.Application.Context, "AuthHeader")));
				}

				var menuItemLogout = menu.FindItem(22);
				if (menuItemLogout != null)
				{
					menuItemLogout.SetVisible(!string.IsNullOrEmpty(Settings.GetSetting(Android.App.Application.Context, "AuthHeader")));
				}

				var menuItemAccount = menu.FindItem(MyAccountMenuItemIndex);
				if (menuItemAccount != null)
				{
					menuItemAccount.SetVisible(!string.IsNullOrEmpty(Settings.GetSetting(Android.App.Application.Context, "AuthHeader")));
				}
			}
			catch {}

			return true;
		}

		/// <summary>
		/// Dispatches by item-ID range, matching OnCreateOptionsMenu: the home button, 0–9 for
		/// context items, 10–19 for toolbar items matched by localised title, and 20–29 for fixed
		/// actions. Most paths end in the base call.
		/// </summary>
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			CoreApplication app = (CoreApplication)this.Application;

			if (item.ItemId == Android.Resource.Id.Home)
			{
				// On drawer screens the home button toggles the drawer; elsewhere it closes this
				// screen.
				if (StylePageDrawerNode != null)
				{
					if (mainDrawerLayout.IsDrawerOpen(drawerList))
					{
						mainDrawerLayout.CloseDrawer(drawerList);
					}
					else
					{
						mainDrawerLayout.OpenDrawer(drawerList);
					}
				}
				else
				{
					Finish();
				}
			}

			if (item.ItemId >= 0 && item.ItemId < 10)
			{
				// Context items all share ID 1, so the item is found by title; when two items have
				// the same name, the first wins.
				var contextItem = listContextItems
					.FirstOrDefault(n => n.Name == item.TitleFormatted.ToString()) as Node.FormControls.ContextItem;

				if (contextItem != null)
				{
					// On the root, a "refresh listings" item refreshes in place. On other screens
					// it falls through and is navigated like any other item.
					if (activityIsRoot && contextItem.Name.ToLowerInvariant() == "refresh listings")
					{
						PerformManualRefresh(true);
						return base.OnOptionsItemSelected(item);
					}

					if (contextItem.Name.ToLowerInvariant() == "cancel" && contextItem.TargetUri.StartsWith("internal://back?id="))
					{
						var uriParts = contextItem.TargetUri.Split('=');
						app.NavigateBackToID = uriParts[1];
						app.ReturnToRoot = true;

						if (app.ActivityBrowserIDsToRemoveFromBackStack.Contains(app.NavigateBackToID))
						{
							app.ActivityBrowserIDsToRemoveFromBackStack.Remove(app.NavigateBackToID);
						}

						app.CurrentActivity.Finish();
						return base.OnOptionsItemSelected(item);
					}

					var connectionStatus = Utilities.DeviceIsConnected(this);

					if (connectionStatus == Utilities.DeviceConnectionStatus.Connected)
					{
						var navParams = new Dictionary<string, string>();

						if (contextItem.TargetUri.StartsWith("part://"))
						{
							navParams.Add("InitType", "Query");
							navParams.Add("Query", contextItem.TargetUri);
						}
						else
						{
							navParams.Add("InitType", "HandleControlClickEvent");
							navParams.Add("ControlNodeID", contextItem.ID);
						}

						bool isContentShareable = false;

						// Shareable context items open the share chooser for the resolved node
						// instead of navigating to it.
						if (contextItem.Tags.ContainsKey("Node.ContentShareable") && contextItem.Tags["Node.ContentShareable"] == "1")
						{
							isContentShareable = true;
						}

						NavigationProcessor.GetNodeIDForNavAction(navParams, this, (strNodeID) =>
						{
							RunOnUiThread(() =>
							{
								if (isContentShareable)
								{
									HideProgress();
									var nodeShare = NodeStore.NodeWithID(strNodeID);

									if (nodeShare != null)
									{
										var intentShare = new Intent();
										var shareChildren = app.NodeStore.Children(nodeShare.ID).OrderBy(node => node.SortOrder).ToList();

										// A childless node shares its link URI (Node.Link) or its
										// name (plain Node). Otherwise the first child by
										// SortOrder is shared when it is a plain Node. Any other
										// type reaches the chooser with an empty intent.
										if (shareChildren.Count == 0)
										{
											if (nodeShare.Type == "Node.Link")
											{
												var link = nodeShare as Node.Link;
												intentShare.PutExtra(Intent.ExtraText, link.Uri);
												intentShare.SetType("text/plain");
												intentShare.SetAction(Intent.ActionSend);
											}
											else if (nodeShare.Type == "Node")
											{
												intentShare.PutExtra(Intent.ExtraText, nodeShare.Name);
												intentShare.SetType("text/plain");
												intentShare.SetAction(Intent.ActionSend);
											}

											StartActivity(Intent.CreateChooser(intentShare, app.Localisation.GetStringWithKey("SendTo")));
										}
										else
										{
											if (shareChildren.ElementAt(0).Type == "Node")
											{
												intentShare.PutExtra(Intent.ExtraText, shareChildren.ElementAt(0).Name);
												intentShare.SetType("text/plain");
												intentShare.SetAction(Intent.ActionSend);
											}

											StartActivity(Intent.CreateChooser(intentShare, app.Localisation.GetStringWithKey("SendTo")));
										}
									}
								}
								else
								{
									// Non-shareable items open the resolved node in a new browser
									// screen on top of this one.
									var intent = new Intent();
									intent.SetClass(this, typeof(ABS_Browser_Activity));
									intent.PutExtra("NodeID", strNodeID);
									StartActivity(intent);
								}
							});
						});
					}
					else if (connectionStatus == Utilities.DeviceConnectionStatus.Connecting)
					{
						Android.Widget.Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
					}
					else
					{
						Android.Widget.Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
					}
				}
			}
			else if (item.ItemId >= 10 && item.ItemId < 20)
			{
				var itemTitle = item.TitleFormatted.ToString();

				if (itemTitle == app.Localisation.GetStringWithKey("MyAccount"))
				{
					var connectionStatus = Utilities.DeviceIsConnected(this);

					if (connectionStatus == Utilities.DeviceConnectionStatus.Connected)
					{
						var navParams = new Dictionary<string, string>();
						navParams.Add("InitType", "GetAccountEditor");

						NavigationProcessor.GetNodeIDForNavAction(navParams, this, (strNodeID) =>
						{
							RunOnUiThread(() =>
							{
								var intent = new Intent();
								intent.SetClass(this, typeof(ABS_Browser_Activity));
								intent.PutExtra("NodeID", strNodeID);
								intent.AddFlags(ActivityFlags.NewTask);
								StartActivity(intent);
							});
						});
					}
					else if (connectionStatus == Utilities.DeviceConnectionStatus.Connecting)
					{
						Android.Widget.Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
					}
					else
					{
						Android.Widget.Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
					}
				}
				else if (itemTitle == app.Localisation.GetStringWithKey("TicketsAndVouchers"))
				{
					// With tickets already stored, the wallet opens at once with
					// CheckForNewTickets "true". Otherwise, when online, vouchers are downloaded
					// first and the wallet opens with "false".
					int intWalletVouchers = app.NodeStore.Tickets().Count();

					bool isConnected = false;

					if (Utilities.DeviceIsConnected(this) == Utilities.DeviceConnectionStatus.Connected)
					{
						isConnected = true;
					}

					if (intWalletVouchers > 0)
					{
						var intent = new Intent();
						intent.SetClass(this, typeof(TicketWalletActivity));
						intent.AddFlags(ActivityFlags.NewTask);
						intent.PutExtra("LaunchActivityNodeID", nodeRoot.ID);
						intent.PutExtra("CheckForNewTickets", "true");

						StartActivity(intent);
					}
					else if (isConnected)
					{
						// The progress dialog is shown only when a runtime auth header is present.
						if (!string.IsNullOrEmpty(app.RuntimeAuthHeader))
						{
							ShowProgress(app.Localisation.GetStringWithKey("CheckingForTickets"), app.Localisation.GetStringWithKey("PleaseWait"));
						}

						app.NodeStore.ExpireActivatedTickets(app);

						NodeFactory.FetchAndStoreVouchers(this, app.NodeStore,
							() =>
							{
								RunOnUiThread(() =>
								{
									HideProgress();
								});

								var intent = new Intent();
								intent.SetClass(this, typeof(TicketWalletActivity));
								intent.AddFlags(ActivityFlags.NewTask);
								intent.PutExtra("LaunchActivityNodeID", nodeRoot.ID);
								intent.PutExtra("CheckForNewTickets", "false");

								StartActivity(intent);
							}, false,
							ex =>
							{
								HideProgress();

								RunOnUiThread(() =>
								{
									ShowDialog(app.Localisation.GetStringWithKey("Sorry"),
										app.Localisation.GetStringWithKey("UnableToContactServer"), false);
								});
							});
					}
					else if (!IsFinishing)
					{
						// Offline with no stored tickets, the user gets only an information
						// dialog.
						var alert = new Android.Support.V7.App.AlertDialog.Builder(this);

						alert.SetTitle(app.Localisation.GetStringWithKey("Information"));
						alert.SetMessage(app.Localisation.GetStringWithKey("NoStoredTicketsAndNoNetworkConnection"));
						alert.SetNeutralButton(app.Localisation.GetStringWithKey("Close"), (object btn, DialogClickEventArgs e) =>
						{
							((Android.Support.V7.App.AlertDialog)btn).Dismiss();
						});

						alert.Show();
					}
				}
				else if (itemTitle == app.Localisation.GetStringWithKey("ScanBarcode"))
				{
					var intent = new Intent();
					intent.SetClass(this, typeof(BarcodeScanActivity));
					// NoHistory keeps the scanner out of the back stack once the user leaves it.
					intent.AddFlags(ActivityFlags.NoHistory);
					intent.PutExtra("LaunchActivityNodeID", nodeRoot.ID);
					intent.PutExtra("ContextNodeID", "contextnodeid");

					StartActivity(intent);
				}
				else if (itemTitle == app.Localisation.GetStringWithKey("Home"))
				{
					app.ReturnToRoot = true;
					Finish();
				}
				else if (itemTitle == app.Localisation.GetStringWithKey("SelectLanguage"))
				{
					// The picker appears only when there is more than one language, and row 0 is
					// always pre-checked.
					if (app.Localisation.AvailableLanguages.Count > 1)
					{
						var languageAdapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1,
							app.Localisation.AvailableLanguages.Select(l => l.Name).ToArray());

						if (!IsFinishing)
						{
							var alert = new Android.Support.V7.App.AlertDialog.Builder(this);

							alert.SetTitle(app.Localisation.GetStringWithKey("SelectLanguage"));
							alert.SetSingleChoiceItems(languageAdapter, 0, LanguageDialogClicked);
							alert.SetNegativeButton(app.Localisation.GetStringWithKey("Cancel"), (object sender, DialogClickEventArgs e) =>
							{
								((Android.Support.V7.App.AlertDialog)sender).Dismiss();
							});

							alert.Show();
						}
					}
					else
					{
						Android.Widget.Toast.MakeText(this, app.Localisation.GetStringWithKey("NoLanguagesAreAvailable"), ToastLength.Short).Show();
					}
				}
				else if (app.ToolbarItems != null && app.ToolbarItems.Count() > 0)
				{
					// Any other toolbar item is matched by title and opened through its endpoint
					// URL.
					app.ToolbarItems.ForEach((endPointItem, i) =>
					{
						if (endPointItem.Title == item.TitleFormatted.ToString())
						{
							var connectionStatus = Utilities.DeviceIsConnected(this);

							if (connectionStatus == Utilities.DeviceConnectionStatus.Connected)
							{
								var navParams = new Dictionary<string, string>();
								navParams.Add("InitType", "GetEndPointUrl");
								navParams.Add("EndPointUrl", endPointItem.Url);

								NavigationProcessor.GetNodeIDForNavAction(navParams, this, (strNodeID) =>
								{
									RunOnUiThread(() =>
									{
										var intent = new Intent();
										intent.SetClass(this, typeof(ABS_Browser_Activity));
										intent.PutExtra("NodeID", strNodeID);
										StartActivity(intent);
									});
								});
							}
							else if (connectionStatus == Utilities.DeviceConnectionStatus.Connecting)
							{
								Android.Widget.Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
							}
							else
							{
								Android.Widget.Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
							}
						}
					});
				}
			}
			else if (item.ItemId >= 20 && item.ItemId < 30)
			{
				switch (item.ItemId)
				{
				case 20:
					PerformManualRefresh(true);
					break;
				case 21:
					var loginConnectionStatus = Utilities.DeviceIsConnected(this);

					if (loginConnectionStatus == Utilities.DeviceConnectionStatus.Connected)
					{
						var navParams = new Dictionary<string, string>();
						navParams.Add("InitType", "ServerLogin");

						NavigationProcessor.GetNodeIDForNavAction(navParams, this, (strNodeID) =>
						{
							RunOnUiThread(() =>
							{
								var intent = new Intent();
								intent.SetClass(this, typeof(ABS_Browser_Activity));
								intent.PutExtra("NodeID", strNodeID);
								intent.AddFlags(ActivityFlags.NewTask);
								StartActivity(intent);
							});
						});
					}
					else if (loginConnectionStatus == Utilities.DeviceConnectionStatus.Connecting)
					{
						Android.Widget.Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
					}
					else
					{
						Android.Widget.Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
					}
					break;
				case 22:
					if (!IsFinishing)
					{
						var alertLogout = new Android.Support.V7.App.AlertDialog.Builder(this);

						alertLogout.SetTitle(app.Localisation.GetStringWithKey("Logout"));
						alertLogout.SetMessage(app.Localisation.GetStringWithKey("ConfirmLogout"));
						alertLogout.SetPositiveButton(app.Localisation.GetStringWithKey("Yes"), (object sender, DialogClickEventArgs e) =>
						{
							LogOutUser();
							SupportInvalidateOptionsMenu();
						});
						alertLogout.SetNeutralButton(app.Localisation.GetStringWithKey("No"), (object sender, DialogClickEventArgs e) =>
						{
						});

						alertLogout.Show();
					}
					break;
				case 23:
					app.KillAppAndProcess();
					break;
				case 24:
					break;
				case 25:
					Communications.CheckInAsync(this, false, false);
					break;
				case 26:
					if (!IsFinishing)
					{
						// DevFeaturesDialogClicked handles these choices by index, so this order
						// must match that method.
						var devFeatures = new List<string>()
						{
							"1. Row based Fragments",
							"2. TicketWalletActivity",
							"3. Crash app",
							"4. Email Data Diagnostics"
						};

						var devAdapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, devFeatures.ToArray());

						var alertDev = new Android.Support.V7.App.AlertDialog.Builder(this);

						alertDev.SetTitle("Select item");
						alertDev.SetSingleChoiceItems(devAdapter, 0, DevFeaturesDialogClicked);
						alertDev.SetNegativeButton(app.Localisation.GetStringWithKey("Cancel"), (object sender, DialogClickEventArgs e) =>
						{
							((Android.Support.V7.App.AlertDialog)sender).Dismiss();
						});

						alertDev.Show();
					}
					break;
				default:
					break;
				}
			}

			return base.OnOptionsItemSelected(item);
		}

		/// <summary>
		/// A hardware Menu key opens the toolbar's overflow menu. Other keys, and any failure, go
		/// to the base handler.
		/// </summary>
		public override bool OnKeyUp(Keycode keyCode, KeyEvent e)
		{
			try
			{
				if (keyCode == Keycode.Menu && toolbar != null)
				{
					toolbar.ShowOverflowMenu();
					return true;
				}

				return base.OnKeyUp(keyCode, e);
			}
			catch
			{
				return base.OnKeyUp(keyCode, e);
			}
		}

		/// <summary>
		/// Index 0 opens the node in the row-fragment activity, 1 opens the ticket wallet, 2 throws
		/// a test exception and 3 emails diagnostics.
		/// </summary>
		void DevFeaturesDialogClicked(object sender, DialogClickEventArgs e)
		{
			((Dialog)sender).Dismiss();

			if (e.Which == 0)
			{
				RunOnUiThread(() =>
				{
					var intent = new Intent();
					intent.SetClass(this, typeof(ActivityRowFragments));
					intent.PutExtra("NodeID", nodeRoot.ID);
					StartActivity(intent);
				});
			}
			else if (e.Which == 1)
			{
				RunOnUiThread(() =>
				{
					var intent = new Intent();
					intent.PutExtra("CheckForNewTickets", "true");
					intent.SetClass(this, typeof(TicketWalletActivity));
					StartActivity(intent);
				});
			}
			else if (e.Which == 2)
			{
				throw new Exception("Test crash!");
			}
			else if (e.Which == 3)
			{
				EmailDataDiagnostics();
			}
		}

		/// <summary>
		/// Collects shared preferences, the app's log and ticket collections and the node count
		/// into a text body. It copies every file from the ApplicationData and Personal folders
		/// into CacheDir and sends them through an email chooser as FileProvider URIs, with read
		/// permission granted.
		/// </summary>
		void EmailDataDiagnostics()
		{
			var newLine = System.Environment.NewLine;

			var sbPrefs = new StringBuilder();
			sbPrefs.Append("PREFERENCES");
			sbPrefs.Append(newLine);

			using (var prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(this))
			{
				prefs.All.ForEach(kv =>
				{
					sbPrefs.Append(kv.Key + " - " + kv.Value);
					sbPrefs.Append(newLine);
				});
			}

			var sbSettings = new StringBuilder();
			sbSettings.Append(newLine);
			sbSettings.Append(newLine);
			sbSettings.Append("SETTINGS");
			sbSettings.Append(newLine);

			sbSettings.Append("*LogItems* Count: " + app.LogItems.Count);
			sbSettings.Append(newLine);
			app.LogItems.ForEach(logItem =>
			{
				sbSettings.Append(logItem.NodeId + " -  - " + logItem.RefererId + " - " + logItem.DateLogged);
				sbSettings.Append(newLine);
			});

			sbSettings.Append(newLine);
			sbSettings.Append("*ActivatedTickets* Count: " + app.ActivatedTickets.Count);
			sbSettings.Append(newLine);
			app.ActivatedTickets.ForEach(kv =>
			{
				sbSettings.Append(kv.Key + " -  - " + kv.Value);
				sbSettings.Append(newLine);
			});

			sbSettings.Append(newLine);
			sbSettings.Append("*CachedRegisterRegionEvents* Count: " + app.CachedRegisterRegionEvents.Count);
			sbSettings.Append(newLine);
			app.CachedRegisterRegionEvents.ForEach(kv =>
			{
				sbSettings.Append(kv.Key + " -  - " + kv.Value);
				sbSettings.Append(newLine);
			});

			sbSettings.Append(newLine);
			sbSettings.Append("*ServiceBookmarks* Count: " + app.ServiceBookmarks.Count);
			sbSettings.Append(newLine);
			app.ServiceBookmarks.ForEach(bookmark =>
			{
				sbSettings.Append(bookmark);
				sbSettings.Append(newLine);
			});

			sbSettings.Append(newLine);
			sbSettings.Append("*TicketOpenDTs* Count: " + app.TicketOpenDTs.Count);
			sbSettings.Append(newLine);
			app.TicketOpenDTs.ForEach(kv =>
			{
				sbSettings.Append(kv.Key + " -  - " + kv.Value);
				sbSettings.Append(newLine);
			});

			sbSettings.Append(newLine);
			sbSettings.Append("*TicketsLastDisplayed* Count: " + app.TicketsLastDisplayed.Count);
			sbSettings.Append(newLine);
			app.TicketsLastDisplayed.ForEach(kv =>
			{
				sbSettings.Append(kv.Key + " -  - " + kv.Value);
				sbSettings.Append(newLine);
			});

			sbSettings.Append(newLine);
			sbSettings.Append("*TicketTimeouts* Count: " + app.TicketTimeouts.Count);
			sbSettings.Append(newLine);
			app.TicketTimeouts.ForEach(kv =>
			{
				sbSettings.Append(kv.Key + " -  - " + kv.Value);
				sbSettings.Append(newLine);
			});

			sbSettings.Append(newLine);
			sbSettings.Append("*VouchersTimeTampered* Count: " + app.VouchersTimeTampered.Count);
			sbSettings.Append(newLine);
			app.VouchersTimeTampered.ForEach(voucherID =>
			{
				sbSettings.Append(voucherID);
				sbSettings.Append(newLine);
			});

			sbSettings.Append(newLine);
			sbSettings.Append("NODESTORE Count: " + app.NodeStore.Count());
			sbSettings.Append(newLine);

			var sbFiles = new StringBuilder();
			var attachments = new List<IParcelable>();

			// Only top-level entries are copied; a subdirectory makes ReadAllBytes throw, and that
			// is logged and skipped. Copies keep their names in CacheDir, so same-named files from
			// the two folders overwrite each other.
			Action<System.Environment.SpecialFolder> copyFolderForAttachment = folder =>
			{
				var directory = new DirectoryInfo(System.Environment.GetFolderPath(folder));

				foreach (var fileInfo in directory.GetFileSystemInfos())
				{
					try
					{
						var fileBytes = File.ReadAllBytes(fileInfo.FullName);
						var externalPath = System.IO.Path.Combine(CacheDir.AbsolutePath, fileInfo.Name);
						File.WriteAllBytes(externalPath, fileBytes);

						var attachmentFile = new Java.IO.File(externalPath);
						attachmentFile.SetReadable(true, true);

						sbFiles.Append(attachmentFile.Name + " - " + attachmentFile.Length() + " bytes");
						sbFiles.Append(newLine);

						attachments.Add(FileProvider.GetUriForFile(this, PackageName + ".fileprovider", attachmentFile));
					}
					catch (Exception ex)
					{
						Console.WriteLine(ex.ToString());
					}

					Console.WriteLine(attachments.Count);
				}
			};

			sbFiles.Append(newLine);
			sbFiles.Append(newLine);
			sbFiles.Append("*System.Environment.SpecialFolder.ApplicationData*");
			sbFiles.Append(newLine);
			copyFolderForAttachment(System.Environment.SpecialFolder.ApplicationData);

			sbFiles.Append(newLine);
			sbFiles.Append(newLine);
			sbFiles.Append("*System.Environment.SpecialFolder.Personal*");
			sbFiles.Append(newLine);
			copyFolderForAttachment(System.Environment.SpecialFolder.Personal);

			var sbBody = new StringBuilder();
			sbBody.Append(newLine);
			sbBody.Append("Please describe current behaviour of app:");
			// Six blank lines leave room for the user's description above the data.
			for (int i = 0; i < 6; i++)
			{
				sbBody.Append(newLine);
			}

			var intentEmail = new Intent(Intent.ActionSendMultiple);
			intentEmail.PutParcelableArrayListExtra(Intent.ExtraStream, attachments);
			intentEmail.PutExtra(Intent.ExtraEmail, new string[] { "diagnostics@support.example" });
			intentEmail.PutExtra(Intent.ExtraSubject, "Galnora Diagnostic Data");
			intentEmail.PutExtra(Intent.ExtraText, sbBody.ToString() + sbPrefs.ToString() + sbSettings.ToString() + sbFiles.ToString());
			intentEmail.SetType("message/rfc822");
			intentEmail.AddFlags(ActivityFlags.GrantReadUriPermission);

			StartActivity(Intent.CreateChooser(intentEmail, "Send mail..."));
		}

		/// <summary>
		/// The adapter was built from AvailableLanguages in the same order, so e.Which indexes that
		/// list directly. Picking the current language does nothing.
		/// </summary>
		void LanguageDialogClicked(object sender, DialogClickEventArgs e)
		{
			((Dialog)sender).Dismiss();

			var language = app.Localisation.AvailableLanguages[e.Which];

			if (language.ISO == app.Localisation.CurrentLanguage)
			{
				return;
			}

			var connectionStatus = Utilities.DeviceIsConnected(this);

			if (connectionStatus == Utilities.DeviceConnectionStatus.Connected)
			{
				// The new language and locale are set before the resources are requested, and the
				// localised asset strings are sent along. SwitchLanguage or SwitchLanguage_Failed
				// runs when the request ends.
				app.Localisation.SetCurrentLanguage(language.ISO);
				app.Localisation.SetCurrentLocale(language.Locale);

				ShowProgressWithTitle(app.Localisation.GetStringWithKey("SwitchingLanguage"), app.Localisation.GetStringWithKey("PleaseWait"));

				string assetsJson = app.Localisation.GetAssetsStringsAsJson();

				Communications.GetLocalisedResources(this, assetsJson, language.ISO, SwitchLanguage, SwitchLanguage_Failed);
			}
			else if (connectionStatus == Utilities.DeviceConnectionStatus.Connecting)
			{
				Android.Widget.Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
			}
			else
			{
				Android.Widget.Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
			}
		}

		/// <summary>
		/// Refetches the BrandContent node and reloads the string dictionary. The root then
		/// restarts itself; other screens let HandleClientAction_ReturnToRootAndRefresh unwind to
		/// it. Form values and buckets are cleared, and the menu is rebuilt with the new titles.
		/// </summary>
		public void SwitchLanguage(string ISO)
		{
			var nodeBrandContent = NodeStore.NodeWithID(app.BrandContent);

			NodeFactory.FetchWithNode(this, nodeBrandContent,
				(nodes) =>
				{
					app.Localisation.LoadLanguageDictionary(app);

					if (activityIsRoot)
					{
						app.HandleClientAction_ReturnToRootAndRefresh(this, nodes, false);
						app.ReturnToRoot = false;
						RefreshRootActivity();
					}
					else
					{
						app.HandleClientAction_ReturnToRootAndRefresh(this, nodes, true);
					}

					app.FormValues.Clear();
					app.Buckets.Clear();

					SupportInvalidateOptionsMenu();

					RunOnUiThread(() =>
					{
						HideProgress();
					});
				},
				(ex) =>
				{
					SwitchLanguage_Failed(app.Localisation.GetStringWithKey("ProblemChangingLanguage"));
				});
		}

		public void SwitchLanguage_Failed(string s)
		{
			// Shared by the request failure and the content-fetch failure: it hides the progress
			// dialog and shows the message as a long toast.
			HideProgress();

			RunOnUiThread(() =>
			{
				Android.Widget.Toast.MakeText(this, s, ToastLength.Long).Show();
			});
		}

		/// <summary>
		/// Runs the same refresh as SwipeRefresh but is started from menus, OnResume and language
		/// flows. It optionally shows the spinner, refreshes the drawer and tab fragments, then
		/// refetches nodeRoot and rebuilds the list. It does not treat an error node specially, and
		/// when the refreshed root is missing, nodeRoot keeps its old value.
		/// </summary>
		public void PerformManualRefresh(bool showRefresher = true)
		{
			if (showRefresher)
			{
				try
				{
					RunOnUiThread(() =>
					{
						if (refresher != null)
						{
							refresher.Refreshing = true;
						}
					});
				}
				catch {}
			}

			UpdateDrawerFragment();
			RefreshTabListsFragments();

			try
			{
				CoreListFragment listFragment = (CoreListFragment)SupportFragmentManager.FindFragmentByTag("list");

				if (listFragment != null)
				{
					NodeFactory.FetchWithNode(this, nodeRoot,
						async (nodes) =>
						{
							if (listNodes != null &&
								listChildren != null)
							{
								listNodes = nodes;

								listChildren = listNodes.ToList().Where(n => n.ParentID == nodeRoot.ID)
									.OrderBy(node => node.SortOrder).ThenBy(node => node.Name)
									.ToList().DistinctBy(n => n.ID);

								var doNotify = (activityIsRoot) ? false : true;

								await ((CoreApplication)Application).NodeStore.Add(listNodes, doNotify, false, false, true);

								NavigationProcessor.ProcessImagesAndPrefetch(listNodes, this);

								var refreshedRoot = listNodes.Where(n => n.ID == nodeRoot.ID)
									.SingleOrDefault();

								if (refreshedRoot != null)
								{
									nodeRoot = refreshedRoot.Copy();
									SetActivityProperties(nodeRoot);
									ReplaceCoreListFragment();
								}

								RunOnUiThread(() =>
								{
									refresher.Refreshing = false;
								});
							}
						},
						(ex) =>
						{
							RunOnUiThread(() =>
							{
								if (refresher != null)
								{
									refresher.Refreshing = false;
								}
							});
						});
				}
			}
			catch
			{
				RunOnUiThread(() =>
				{
					if (refresher != null)
					{
						refresher.Refreshing = false;
					}
				});
			}
		}

		/// <summary>
		/// Forces expiry of the "root" node and clears the bucket-submission and screen-capture
		/// settings. It then takes one of three paths: launch-login apps reset to the login screen;
		/// server-login apps either reset data in place or wipe everything and end the process; all
		/// others reset data and return to the root, which rebuilds its list and drawer.
		/// </summary>
		public void LogOutUser()
		{
			app.NodeStore.ForceExpiry("root");
			app.DisableBucketSubmission = string.Empty;
			app.AllowScreenCapture = false;

			if (app.RequireLoginAtLaunch)
			{
				ResetSessionToLaunchLogin();

				RunOnUiThread(() =>
				{
					Android.Widget.Toast.MakeText(this, app.Localisation.GetStringWithKey("YouHaveBeenLoggedOut"), ToastLength.Short).Show();
				});
			}
			else if (app.RequireServerLoginAtLaunch)
			{
				if (app.ResetSessionOnlyAfterLogout)
				{
					ResetSessionData();

					RunOnUiThread(() =>
					{
						Android.Widget.Toast.MakeText(this, app.Localisation.GetStringWithKey("YouHaveBeenLoggedOut"), ToastLength.Short).Show();
					});

					if (!activityIsRoot)
					{
						app.ReturnToRoot = true;
						Finish();
					}
					else
					{
						RunOnUiThread(() =>
						{
							ReplaceCoreListFragment();
							UpdateDrawerFragment();
							pd.Dismiss();

							if (mainDrawerLayout != null)
							{
								mainDrawerLayout.CloseDrawer(drawerList);
							}
						});
					}
				}
				else
				{
					ResetSessionForServerLogin();
				}
			}
			else
			{
				ResetSessionData();

				RunOnUiThread(() =>
				{
					Android.Widget.Toast.MakeText(this, app.Localisation.GetStringWithKey("YouHaveBeenLoggedOut"), ToastLength.Short).Show();
				});

				if (!activityIsRoot)
				{
					app.ReturnToRoot = true;
					Finish();
				}
				else
				{
					RunOnUiThread(() =>
					{
						ReplaceCoreListFragment();
						UpdateDrawerFragment();
						pd.Dismiss();

						if (mainDrawerLayout != null)
						{
							mainDrawerLayout.CloseDrawer(drawerList);
						}
					});
				}
			}
		}

		/// <summary>
		/// Activates a voucher either by running its Ticket.ActivationLogic script or through a
		/// native confirmation dialog. The script path registers host functions in the JS engine,
		/// runs the script on a thread-pool thread and returns, showing any error as a toast.
		/// </summary>
		public void ActivateVoucher(Node.Voucher voucherNode, CoreApplication app, 
                                    ABS_Browser_Activity activity)
		{
			// Handle JS
			if (voucherNode != null && 
				voucherNode.HasTag("Ticket.ActivationLogic") && 
				!string.IsNullOrWhiteSpace(voucherNode.Tags["Ticket.ActivationLogic"]))
			{
				var strActivationLogic = voucherNode.Tags["Ticket.ActivationLogic"];
				
				if(app.jsEngine != null)
				{
					try
					{
						// These names become global functions that the activation script can call,
						// so they are set before Execute.
						app.jsEngine.SetValue("confirmVoucherActivation", 
							                      new Func<bool>(CoreApplication.ConfirmVoucherActivation));
						app.jsEngine.SetValue("scanBarcode", 
							                      new Func<string, string>(CoreApplication.ScanBarcode));
						app.jsEngine.SetValue("getNodeInternal", 
							                      new Func<string, string>(CoreApplication.GetNode));
						app.jsEngine.SetValue("saveNodeInternal", 
							                      new Func<string, bool>(CoreApplication.SaveNode));
						app.jsEngine.SetValue("activateVoucher", 
							                      new Func<object, bool>(CoreApplication.ActivateVoucher));
					}
					catch (Exception ex)
					{
						Utilities.ConsoleLog(ex.ToString());
					}
				}

				ThreadPool.QueueUserWorkItem(o => 
				{
		              try
		              {
		                 app.jsEngine.Execute(strActivationLogic);
		              }
			          catch (Exception ex) 
			          {
			              Utilities.ConsoleLog("Err running ticket activation logic: " + ex.Message); 

				          activity.RunOnUiThread(() => 
				          {
					          activity.ShowToast("Error: " + ex.Message);
				          });
			          }
	            });

				return;
			}

			// Item1 is the title, Item2 the message and Item4 whether activation is allowed now.
			// Outside that window, the only button just dismisses.
			var vals = Utilities.ActivateVoucherCheck(activity, voucherNode);

			bool voucherInWindow = vals.Item4;
			var alertTitle = vals.Item1;
			var alertMsg = vals.Item2;
			var negativeBtnText = vals.Item3;

			var negativeBtnMode = 
				voucherInWindow ? app.Localisation.GetStringWithKey("Cancel") : app.Localisation.GetStringWithKey("OK");

			Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(activity);

			alert.SetTitle(alertTitle);
			alert.SetMessage(alertMsg);

			if (voucherInWindow)
			{
				alert.SetPositiveButton(app.Localisation.GetStringWithKey("OK"), 
					new EventHandler<DialogClickEventArgs>((object btnConfirm, DialogClickEventArgs de) =>
					{
						var expiryTime = new DateTime();

                        bool ticketAlreadyExpired = false;

                        // Ticket.Timeout is a UTC cutoff. If it has passed by the time OK is
                        // pressed, the voucher is expired with that cutoff as its expiry instead
                        // of being activated.
                        if(voucherNode.Tags.ContainsKey("Ticket.Timeout"))
                        {
                            var strTimeout = voucherNode.Tags["Ticket.Timeout"];

                            expiryTime = strTimeout.ToUTCDateTime().ToUniversalTime();
             
                            if(expiryTime < DateTime.UtcNow)
                            {
                                ticketAlreadyExpired = true;
                            }
                        }
					
                        if (!ticketAlreadyExpired)
						{
							activity.voucherStatus = VoucherStatus.active;
							
							var OpenedTicketParams = new Dictionary<string, string>();
							
							Utilities.ActivateClientTicket(activity, voucherNode, OpenedTicketParams, false);

							activity.UpdateListFragment();
		  
							// Each activation sound gets a new MediaPlayer. The previous one is
							// stopped and released first, so only one player exists at a time, and
							// OnDestroy releases the last.
							if(app.PlayVoucherActivationSound)
							{
								try
								{
									// Release any previous player, stopping it if still playing
									if (mp != null)
									{
										if (mp.IsPlaying)
										{
											mp.Stop();
										}
										mp.Release();
									}

									mp = MediaPlayer.Create(this, Resource.Raw.steamtrain_whistle);
 
									mp.Start();
								}
								catch
								{}
							}
						}
						else
						{
							voucherNode.Expiry = expiryTime;
                                    		
                            ((CoreApplication)activity.Application).NodeStore.Update(voucherNode);
                            // The cache save runs in the background so the expired notice can show
                            // at once.
                            Task.Run(async () =>
                            {
                                await ((CoreApplication)activity.Application).NodeStore.SaveToCache();
							});
          
							activity.voucherStatus = VoucherStatus.expired;

							activity.UpdateListFragment();
		  
							((Android.App.AlertDialog)btnConfirm).Dismiss();

							Android.App.AlertDialog.Builder alertTimeout = new Android.App.AlertDialog.Builder(activity);

							alertTimeout.SetTitle(app.Localisation.GetStringWithKey("Sorry"));
							alertTimeout.SetMessage(app.Localisation.GetStringWithKey("VoucherHasExpired"));
							alertTimeout.SetPositiveButton(app.Localisation.GetStringWithKey("OK"),
							delegate(object btnTimeoutClose, DialogClickEventArgs dce)
							{				
								// Closing the expired notice also closes the voucher screen.
								activity.Finish();
							}).Show();
						}
					}));
			}

			alert.SetNegativeButton(negativeBtnMode, 
				delegate(object btn, DialogClickEventArgs de) 
				{
					((Android.App.AlertDialog)btn).Dismiss();
				});

			alert.Show ();
		}

		/// <summary>
		/// Scans direct children for a Style.Page.Drawer tag. When several have it, the last one
		/// wins, and its lower-cased value becomes the drawer side. The results are left in
		/// StylePageDrawerNode and StylePageDrawerSide; the method itself returns null.
		/// </summary>
		public INode SetStylePageDrawerNode(INode _nodeRoot, IEnumerable<INode> _listChildren)
		{
			_listChildren.ForEach(node =>
            {
                if (node.ParentID == _nodeRoot.ID &&
                    node.Tags.ContainsKey("Style.Page.Drawer"))
                {
                    StylePageDrawerNode = node;
                    StylePageDrawerSide = node.Tags["Style.Page.Drawer"].ToLowerInvariant();
                }
            });

            return null;
		}

		/// <summary>
		/// Decides whether to show the rate-app prompt and advances the counter stored on the app.
		/// It requires ShowAppReviewDialog = "true" and a first launch more than five days ago. The
		/// prompt then shows at counts 0, 5, 10 and so on, so a stored "0" shows it and becomes
		/// "1". Any parse failure returns false.
		/// </summary>
		bool DisplayRatingDialogue()
		{
			var showDialogue = false;

			try
			{
				CoreApplication app = (CoreApplication)this.Application;

				if (app.ShowAppReviewDialog == "true")
				{
					bool metGraceDateReq = false;

					if (!string.IsNullOrEmpty(app.AppFirstLaunchTimestamp))
					{
						try
						{
							DateTime timestamp;

							if (DateTime.TryParse(app.AppFirstLaunchTimestamp, out timestamp))
							{
								DateTime graceDate = timestamp.AddDays(5);

								if (graceDate < DateTime.UtcNow)
								{
									metGraceDateReq = true;
								}
							}
						}
						catch (Exception)
						{}
					}

					if (metGraceDateReq)
					{
						int rateDialogCount = Int32.Parse(app.AppRateDialogCount);

						if (rateDialogCount == 0 || (rateDialogCount % 5) == 0)
						{
							showDialogue = true;
						}

						if (app.AppRateDialogCount != null)
						{
							rateDialogCount++;
							app.AppRateDialogCount = rateDialogCount.ToString();
						}
					}
				}
			}
			catch (Exception)
			{}

			return showDialogue;
		}

		void OpenRatingDialogue()
		{
            try
            {
                if (!this.IsFinishing && app != null)
				{
					var alert = new Android.Support.V7.App.AlertDialog.Builder(this);

					alert.SetTitle(app.Localisation.GetStringWithKey(@"RateAppTitle"));
					alert.SetMessage(app.Localisation.GetStringWithKey(@"RateAppBody"));

					alert.SetPositiveButton(app.Localisation.GetStringWithKey(@"RateItNow"),
						(sender, e) => 
					   {
						   // Disable showing dialog going forward
						   app.ShowAppReviewDialog = "false";

						   ((Android.Support.V7.App.AlertDialog)sender).Dismiss();

						   var intentRate = new Intent(Intent.ActionView, Android.Net.Uri.Parse(string.Format("market://details?id={0}", Android.App.Application.Context.PackageName)));
						   StartActivity(intentRate);
					   });

					alert.SetNeutralButton(app.Localisation.GetStringWithKey(@"RemindMeLater"), (sender, e) => 
					                       {
						((Android.Support.V7.App.AlertDialog)sender).Dismiss();
					});

					alert.SetNegativeButton(app.Localisation.GetStringWithKey(@"NoThanks"),
						(sender, e) => 
		               {
						   // Disable showing dialog going forward
						   app.ShowAppReviewDialog = "false";

						   ((Android.Support.V7.App.AlertDialog)sender).Dismiss();
					});

					alert.Show();
				}
			}
			catch (Exception)
			{
			}
		}

		public void ShowToast (string title)
		{
			RunOnUiThread(() =>
			{
				Android.Widget.Toast.MakeText(this, title, ToastLength.Short).Show();
			});
		}

		/// <summary>
		/// Posts a one-button information dialog; with finish set to true, OK also closes the
		/// activity. Nothing is shown once the activity is finishing.
		/// </summary>
		public void ShowDialog (string title, string msg, bool finish = false)
		{
			if(!IsFinishing)
			{
				RunOnUiThread(() =>
					{
						var alert = new Android.Support.V7.App.AlertDialog.Builder(this);

						alert.SetTitle(title);
						alert.SetMessage(msg);
						alert.SetNeutralButton (app.Localisation.GetStringWithKey("OK"), 
							delegate(object sender, DialogClickEventArgs e) 
							{
								((Android.Support.V7.App.AlertDialog)sender).Dismiss();

								if(finish)
								{
									Finish();
								}
							});				
		
						alert.Show();
					});
			}
		}

		public void ShowProgress(string Message)
		{
			ShowProgress (Message, app.Localisation.GetStringWithKey("PleaseWait"));
		}

		public void ShowProgress(string Message, bool IsCancelable)
		{	
			ShowProgress (Message, app.Localisation.GetStringWithKey("PleaseWait"), IsCancelable);
		}

		/// <summary>
		/// The Title argument is not applied here; ShowProgressWithTitle is the variant that sets a
		/// title.
		/// </summary>
		public void ShowProgress(string Message, string Title)
		{
			if(!IsFinishing)
			{
				RunOnUiThread(() =>
				   {
					   pd.SetMessage(Message);
					   pd.Indeterminate = true;
					   pd.SetProgressStyle(ProgressDialogStyle.Spinner);
					   pd.Show();
				   });
			}
		}

		/// <summary>
		/// IsCancelable controls both back-button and outside-touch cancelling, and the setting
		/// stays on pd for later calls.
		/// </summary>
		public void ShowProgress(string Message, string Title, bool IsCancelable)
		{
			if(!IsFinishing)
			{
				RunOnUiThread(() =>
				   {
					   pd.SetMessage(Message);
					   pd.Indeterminate = true;
					   pd.SetProgressStyle(ProgressDialogStyle.Spinner);
					   pd.SetCancelable(IsCancelable);
					   pd.SetCanceledOnTouchOutside(IsCancelable);

					   pd.Show();
				   });
			}
		}

		public void ShowProgressWithTitle(string Message, string Title)
		{
			if(!IsFinishing)
			{
				RunOnUiThread(() =>
				   {
					   pd.SetTitle(Title);
					   pd.SetMessage(Message);
					   pd.Indeterminate = true;
					   pd.SetProgressStyle(ProgressDialogStyle.Spinner);
					   pd.Show();
				   });
			}
		}

		/// <summary>
		/// Hides rather than dismisses, so the next ShowProgress call can show pd again.
		/// </summary>
		public void HideProgress ()
		{
			RunOnUiThread(() =>
			{
				pd.Hide();
			});
		}

		/// <summary>
		/// Chooses the reset that matches the login model: launch-login apps go back to the login
		/// screen, server-login apps wipe data and exit, and others clear session data and return
		/// to the root with a notice.
		/// </summary>
		public void SessionReset()
		{
			var app = (CoreApplication)this.Application;

			if(app.RequireLoginAtLaunch)
			{
				ResetSessionToLaunchLogin();
			}
			else if(app.RequireServerLoginAtLaunch)
			{
				ResetSessionForServerLogin();
			}
			else
			{
				// Scan tickets, remove any currently active, reset any elements with style properties resetOnSessionReset.
				ResetSessionData();

				// Go back to root
				if(!activityIsRoot)
				{
					ShowSessionResetToast(true);
					app.ReturnToRoot = true;
					Finish();
				}
				else
				{
					ShowSessionReset(true);
				}
			}
		}

		/// <summary>
		/// Clears all settings but writes BrandContent and DeviceGUID back, so the app keeps its
		/// content root and device identity. It then clears forms, wallet items, buckets and the
		/// auth header, deletes tickets, saves the node cache, unregisters push and rereads the
		/// config file.
		/// </summary>
		public async Task ResetSessionData()
		{
			var brandContent = app.BrandContent;

			Settings.ClearAllSettings(this);
			Settings.SaveSetting(Android.App.Application.Context, "BrandContent", brandContent);
			Settings.SaveSetting(Android.App.Application.Context, "DeviceGUID", app.RuntimeDeviceGUID);

			app.FormValues.Clear();
			app.SecureWalletItemRepository.DeleteAllWalletItems();
			app.Buckets.Clear();
			app.RuntimeAuthHeader = string.Empty;

			app.NodeStore.DeleteAllTickets();

			await app.NodeStore.SaveToCache();

			GcmClient.UnRegister(this);

			await app.ReadConfigFile();
		}

		/// <summary>
		/// Unlike ResetSessionData, nothing is kept: all settings and all nodes are deleted, the
		/// cache is saved, push is unregistered and the process is killed.
		/// </summary>
		public async void ResetSessionForServerLogin()
		{
			Settings.ClearAllSettings(this);

			app.FormValues.Clear();
			app.SecureWalletItemRepository.DeleteAllWalletItems();
			app.RuntimeAuthHeader = string.Empty;
			NodeStore.DeleteAllNodes(true);

			await app.NodeStore.SaveToCache();

			GcmClient.UnRegister(this);

			app.KillAppAndProcess();
		}

		/// <summary>
		/// The BrandContent node is read before the reset and re-added after the cache is cleared,
		/// so the login screen still has its content. The login activity starts with NoHistory and
		/// ClearTop, then every tracked activity is finished and the tracker emptied.
		/// ResetToLoginScreen is cleared last so OnResume does not trigger this again.
		/// </summary>
		public async void ResetSessionToLaunchLogin()
		{
			var nodeLaunchLogin = app.NodeStore.NodeWithID(app.BrandContent);

			await ResetSessionData();
			app.NodeStore.ClearCache();

			if (nodeLaunchLogin != null)
			{
				app.NodeStore.Add(nodeLaunchLogin, false, false);
			}

			await app.NodeStore.SaveToCache();

			// Unregister for GCM to prevent login attempts when logged off.
			GcmClient.UnRegister (this);

			var intent = new Intent();
				
			intent.SetClass(this, typeof(ABS_Login_Activity));
			intent.AddFlags(ActivityFlags.NoHistory);
			intent.AddFlags(ActivityFlags.ClearTop);

			StartActivity (intent);

			// Kill Activities				
			foreach(ICoreActivity activity in app.ActivityReferenceTracker)
			{
				if(activity != null)
				{
					activity.FinishActivity();
				}
			}

			app.ActivityReferenceTracker.Clear();

			app.ClientActions.ResetToLoginScreen = false;
		}

		public void SessionResetVouchers()
		{
			// Signal that ticket download should occur to 
			app.ClientActions.LastTicketDownloadTimeStamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

			// All stored tickets are deleted and downloaded again. A voucher screen then finishes
			// and shows the notice with false; other screens show it with true.
			NodeStore.DeleteAllTickets();

			NodeFactory.FetchAndStoreVouchers(this, app.NodeStore, 
			                                  () =>
			                                  {
				                                  if (activityIsVoucher)
				                                  {
					                                  Finish();
					                                  ShowSessionReset(false);
				                                  }
				                                  else
				                                  {
					                                  ShowSessionReset(true);
				                                  }
										 }
										 , false,
					                       ex =>
					                       {
				                             }
					                      );
		}


		/// <summary>
		/// Restricts activity UI until a successful check-in is established.
		/// </summary>
		/// <param name="msg">Message.</param>
		public void ShowBlockingDialog(string msg)
		{
			RunOnUiThread(() =>
				{
					SupportActionBar.Hide();

					var alert = new Android.Support.V7.App.AlertDialog.Builder(this);

					alert.SetTitle(app.Localisation.GetStringWithKey("Sorry"));
					alert.SetMessage(msg);
					// The only button retries a check-in; HideBlockingDialog reverses each of the
					// steps below.
					alert.SetPositiveButton(app.Localisation.GetStringWithKey("ConnectToServer"), 
					(s, ea) => 
					{
						Communications.CheckInAsync(this, false, false);
					});

					alert.Show();

					// Disable UI elements until a successful check-in.
					var relLayoutLinksRegion1 = FindViewById<RelativeLayout>(Resource.Id.framelayout);
					if (relLayoutLinksRegion1 != null)
					{
						Utilities.SetViewGroupEnabled(relLayoutLinksRegion1, false);
					}

					var relLayoutLinksRegion2 = FindViewById<RelativeLayout>(Resource.Id.framelayout_tablist);
					if (relLayoutLinksRegion2 != null)
					{
						Utilities.SetViewGroupEnabled(relLayoutLinksRegion2, false);
					}

					if (mainDrawerLayout != null && drawerToggle != null)
					{
					   mainDrawerLayout.SetDrawerLockMode(DrawerLayout.LockModeLockedClosed);
					   drawerToggle.DrawerIndicatorEnabled = false;
					}
				});
		}

		/// <summary>
		/// Restores UI elements that are disabled as a result of a show blocking dialog request.
		/// </summary>
		public void HideBlockingDialog()
		{
			RunOnUiThread(() =>
			{
				try
				{
					SupportActionBar.Show();

					var relLayoutLinksRegion1 = FindViewById<RelativeLayout>(Resource.Id.framelayout);
					if (relLayoutLinksRegion1 != null)
					{
						Utilities.SetViewGroupEnabled(relLayoutLinksRegion1, true);
					}

					var relLayoutLinksRegion2 = FindViewById<RelativeLayout>(Resource.Id.framelayout_tablist);
					if (relLayoutLinksRegion2 != null)
					{
						Utilities.SetViewGroupEnabled(relLayoutLinksRegion2, true);
					}

					if (mainDrawerLayout != null && drawerToggle != null)
					{
						mainDrawerLayout.SetDrawerLockMode(DrawerLayout.LockModeUnlocked);
						drawerToggle.DrawerIndicatorEnabled = true;
					}
				}
				catch
				{}
			});
		}

		/// <summary>
		/// Shows a dialog warning.
		/// </summary>
		/// <param name="msg">Message.</param>
		public void ShowBlockWarningDialog(string msg)
		{
			// The flag is cleared before posting, so the warning appears only once rather than on
			// every resume.
			app.CheckIn_ShowWarning = false;

			RunOnUiThread(() =>
				{
					if (!IsFinishing)
					{
						var alert = new Android.Support.V7.App.AlertDialog.Builder(app.CurrentActivity);

						alert.SetTitle(app.Localisation.GetStringWithKey("Information"));
						alert.SetMessage(msg);
						alert.SetNeutralButton(app.Localisation.GetStringWithKey("Dismiss"),
							(s, ea) =>
							{
							});

						alert.Show();
					}
				});
		}

		/// <summary>
		/// Reload the current activity when the language is changed.
		/// </summary>
		public void RefreshRootActivity ()
		{
			// Restarts this screen with the same node and root flag, then finishes the current
			// instance. OnResume's ReturnToRootAndRefresh path uses it as well.
			var intent = new Intent();

			intent.SetClass(this, typeof(ABS_Browser_Activity));
			intent.PutExtra("IsRoot", activityIsRoot);
			intent.PutExtra ("NodeID", nodeRoot.ID);

			StartActivity (intent);	
			Finish ();
		}

		public void RefreshView ()
		{
		}

		/// <summary>
		/// Persists the node store after a ticket download. Being async void, it gives callers
		/// nothing to wait on.
		/// </summary>
		public async void OnTicketDownloadComplete ()
		{
			await app.NodeStore.SaveToCache ();
		}

		/// <summary>
		/// Lets ResetSessionToLaunchLogin finish this screen through the ICoreActivity interface.
		/// </summary>
		public void FinishActivity ()
		{
			Finish ();
		}

		/// <summary>
		/// Stores the screen size in pixels and in density-independent pixels: 1080×1920 px at
		/// density 3.0 gives 360×640 dp.
		/// </summary>
		public void GetMetrics ()
        {
			var winMan = WindowManager.DefaultDisplay;
			var realDisplayMetrics = new DisplayMetrics ();

			winMan.GetMetrics (realDisplayMetrics);

			activityDensity = Resources.DisplayMetrics.Density;
			activityHeightDp = realDisplayMetrics.HeightPixels / activityDensity;
			activityHeightPx = realDisplayMetrics.HeightPixels;
			activityWidthDp = realDisplayMetrics.WidthPixels / activityDensity;
			activityWidthPx = realDisplayMetrics.WidthPixels;
		}

		/// <summary>
		/// float.MinValue means nothing has been saved yet, so RestoreBrightness does nothing until
		/// IncreaseBrightness has run.
		/// </summary>
		public float _oldBrightness = float.MinValue;

		/// <summary>
		/// Saves the window's current brightness override and sets it to full (1.0) for this window
		/// only.
		/// </summary>
		public void IncreaseBrightness()
		{
			WindowManagerLayoutParams layout = Window.Attributes;
			_oldBrightness = layout.ScreenBrightness;
			layout.ScreenBrightness = 1;

			Window.Attributes = layout;
		}

		/// <summary>
		/// Only a non-negative saved value is restored; a negative value leaves the current
		/// brightness unchanged.
		/// </summary>
		public void RestoreBrightness()
		{
			if (_oldBrightness < 0)
				return;

            WindowManagerLayoutParams layout = Window.Attributes;
			layout.ScreenBrightness = _oldBrightness;

			Window.Attributes = layout;
		}

		/// <summary>
		/// Dark selects white icons and the dark layouts; Light selects black icons and the light
		/// layouts.
		/// </summary>
		public enum ActionBarShade
		{
			Dark = 0,
			Light = 1,
		}

		/// <summary>
		/// none marks a screen that is not a voucher; the numeric values are given explicitly.
		/// </summary>
		public enum VoucherStatus
		{
			active = 0,
			available = 1,
			expired = 2,
			none = 3,
		}
	}
}
