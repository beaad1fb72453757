/*
 * Shows a three-tab wallet of tickets and vouchers (active, available, expired) in a ViewPager.
 * Each page is a TicketWalletListFragment, and each custom tab label shows the size of its list.
 * OnCreate checks login, picks a theme and fills the voucher lists on CoreApplication through
 * PopulateVoucherDataLists, then builds the toolbar, tabs and adapter; the fragments and tab
 * counts read those shared lists, which PopulateVoucherDataLists and ResetTickets rewrite. A
 * 30-second timer, stopped in OnPause and restarted in OnResume, expires activated tickets,
 * fetches vouchers and posts a repopulate and refresh to the UI thread. OnPause saves the active
 * and available IDs so OnResumeFragments can tell whether anything changed while the activity was
 * away.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using System.Threading;
using System.Threading.Tasks;
using Android.Support.Design.Widget;
using Android.Support.V4.View;
using Android.Text.Style;
using Android.Text;
using Android.Graphics;
using Android.Net;
using Jint.Native;
using Jint;
using Android.Content.PM;
using System.Timers;
using Android.Provider;
using ImageView = Android.Widget.ImageView;
using Bitmap = Android.Graphics.Bitmap;
using System.Linq;
using Android.Support.V4.App;
using Orientation = Android.Widget.Orientation;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Newtonsoft.Json.Linq;
using ScreenOrientation = Android.Content.PM.ScreenOrientation;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace Core
{
	[Activity (Label = "TicketWalletActivity",ScreenOrientation=ScreenOrientation.Portrait,Theme="@style/TicketWalletActivity")]
	class TicketWalletActivity : Base_ActionBarActivity, ICoreActivity     
	{
		/// <summary>
		/// Assigned from Application at the top of OnCreate. Almost every member reads voucher
		/// lists, localisation and settings through it, so it must be set before anything else
		/// runs.
		/// </summary>
		CoreApplication app;
		/// <summary>
		/// Raw ticket nodes last read from the node store by PopulateVoucherDataLists, passed on to
		/// Voucher.PopulateVoucherDataLists to be sorted into lists.
		/// </summary>
		IEnumerable<INode> listVouchers = null;
		/// <summary>
		/// Header foreground colour string copied by StyleHeaderAndTabs. It is static so
		/// Adapter.UpdateSelectedTabViewTextColour can read it without an activity reference, and
		/// it stays null when no colour is styled.
		/// </summary>
		public static string staticForegroundColour = null;
		/// <summary>
		/// Splits expired vouchers into those kept and those deleted from NodeStore with their
		/// children, and returns the kept list for the caller to store back. A voucher is dated
		/// unless it is both force-expired and tagged Ticket_InvalidDevice. Such vouchers are kept,
		/// as are those whose Expiry is DateTime.MinValue and those whose Expiry attribute can't be
		/// parsed. Example: run at noon UTC, the cutoff is noon two days earlier, so a ticket that
		/// expired three days ago is removed and one that expired yesterday is kept.
		/// </summary>
		public List<Node.Voucher> TrimmedOldExpiredTickets (List<Node.Voucher> _listExpiredVouchers)
		{
			// Only every do this once per run!

			TrimTicketsHasBeenCalled = true;
			 
			// Keep two days off expired tickets - remove the rest

			DateTime dtTwoDaysAgo = DateTime.UtcNow.AddDays (-2);

			List<Node.Voucher> listExpiredVouchersToKeep = new List<Node.Voucher> ();
			List<Node.Voucher> listExpiredVouchersToRemove = new List<Node.Voucher> ();

			_listExpiredVouchers.ForEach ((voucher) =>  
			{
					
				if ((!voucher.ForceExpired) ||
					(!voucher.Tags.ContainsKey("Ticket_InvalidDevice")))
				{
						
					if (voucher.Expiry != DateTime.MinValue)
					{	
						try
						{
							// The comparison uses the Expiry attribute parsed and converted to
							// UTC, not the Expiry property checked above. A parse failure lands in
							// the catch and keeps the voucher.
							System.DateTime ticketExpire = voucher["Expiry"].ToUTCDateTime().ToUniversalTime();

							if (ticketExpire<dtTwoDaysAgo)
							{
								listExpiredVouchersToRemove.Add(voucher);
							}
							else
							{
								listExpiredVouchersToKeep.Add(voucher);
							}
						}
						catch
						{
							// Not a valid Expiry date::keep for now!
							listExpiredVouchersToKeep.Add(voucher);
						}
					}
					else
					{
						listExpiredVouchersToKeep.Add(voucher);
					}
				}
				else
				{
					listExpiredVouchersToKeep.Add(voucher);
				}
			});

			Utilities.ConsoleLog("items to keep: "+ listExpiredVouchersToKeep.Count);
			Utilities.ConsoleLog("items to trim: "+ listExpiredVouchersToRemove.Count);

			// The removed vouchers are deleted from the store here, before returning, so they are
			// gone even if the caller ignores the result.
			NodeStore.DeleteVouchersAndChildren(listExpiredVouchersToRemove);

			return listExpiredVouchersToKeep;
		}

		public ViewPager viewPager;
		/// <summary>
		/// Static so OnTabSelectedListener can recolour the tab text through it; each OnCreate
		/// replaces it.
		/// </summary>
		public static TicketWalletActivity.Adapter adapter;

		/// <summary>
		/// The three pages, at positions 0, 1 and 2 in both the pager and the tabs. On recreation
		/// they are restored from saved state, so the fragment manager's existing instances are
		/// reused rather than duplicated.
		/// </summary>
		public TicketWalletListFragment activeListFragment;
		public TicketWalletListFragment availableListFragment;
		public TicketWalletListFragment expiredListFragment;

		/// <summary>
		/// Reset to false in OnCreate and then handed to OnTabSelectedListener, which tracks first
		/// loads in its own fields from then on.
		/// </summary>
		internal bool activeListLoaded = false;
		internal bool availableListLoaded = false;
		internal bool expiredListLoaded = false;

		/// <summary>
		/// Set in OnPause. OnResumeFragments compares voucher lists only after the activity has
		/// been paused at least once, so the first resume skips that work.
		/// </summary>
		bool navigatedAway = false;

		/// <summary>
		/// Polls for vouchers. A System.Timers.Timer raises Elapsed on a thread-pool thread, which
		/// is why the UI work it triggers goes through RunOnUiThread.
		/// </summary>
		System.Timers.Timer timerVouchers;

		/// <summary>
		/// IDs saved in OnPause and compared in OnResumeFragments to decide whether the list
		/// fragments need rebuilding.
		/// </summary>
		List<string> cachedActiveTicketIDs = new List<string> ();
		List<string> cachedAvailableTicketIDs = new List<string> ();

		/// <summary>
		/// Guards TrimmedOldExpiredTickets so expired vouchers are trimmed at most once per
		/// activity instance.
		/// </summary>
		public bool TrimTicketsHasBeenCalled = false;

		/// <summary>
		/// Pager position chosen by SetDefaultTabIndex: 0 active, 1 available, 2 expired.
		/// </summary>
		public int defaultTabIndex = 0;


		public Android.Support.V7.Widget.Toolbar toolbar;
		/// <summary>
		/// Static so OnTabSelectedListener can set the selected-tab indicator colour.
		/// </summary>
		public static Android.Support.Design.Widget.TabLayout tabLayout;
		/// <summary>
		/// Offer to load more expired vouchers. The tab listener shows it on the expired tab when
		/// that fragment limits its results, and dismisses it on the other two tabs.
		/// </summary>
		public static Android.Support.Design.Widget.Snackbar snackBarLoadMoreExpired;

		/// <summary>
		/// Set by SelectTheme from the app's default theme. It chooses the content layout, the home
		/// icon colour and the initial tab text colour.
		/// </summary>
		public enum ActionBarShade
		{
			Dark,
			Light
			}
		public static TicketWalletActivity.ActionBarShade actionBarShade;

		/// <summary>
		/// Bitmaps cached by key for this activity. Every non-null bitmap is disposed in OnDestroy,
		/// so holders must not use them after the activity is destroyed.
		/// </summary>
		IDictionary<string,Bitmap> _dictBitmapCache = new Dictionary<string, Bitmap>() {};  // new style way!

		public IDictionary<string,Bitmap> BitmapCache {
			get{ return _dictBitmapCache;}
		}

		public static bool activityIsRestored = false;

		#region save orientation changes

		/// <summary>
		/// Stores the three list fragments under fixed keys that OnCreate reads back, so a
		/// recreated activity reuses them instead of adding new ones. PutFragment requires each
		/// fragment to be attached to SupportFragmentManager at this point.
		/// </summary>
		protected override void OnSaveInstanceState (Bundle savedInstanceState)
		{
			base.OnSaveInstanceState (savedInstanceState);
			SupportFragmentManager.PutFragment(savedInstanceState, "ActiveListFragment", activeListFragment);
			SupportFragmentManager.PutFragment(savedInstanceState, "AvailableListFragment", availableListFragment);
			SupportFragmentManager.PutFragment(savedInstanceState, "ExpiredListFragment", expiredListFragment);
		}

		protected override void OnRestoreInstanceState (Bundle savedInstanceState)
		{
			base.OnRestoreInstanceState (savedInstanceState);
		}

		#endregion

		/// <summary>
		/// Guards the one-time registration in ActivityReferenceTracker during OnCreate.
		/// </summary>
		bool _activityCreated = false;
		public bool activityCreated {
			get{ return _activityCreated;}
			set{ _activityCreated = value;}
		}

		/// <summary>
		/// Key that OnDestroy uses to find this activity in ActivityReferenceTracker; it is set in
		/// OnCreate.
		/// </summary>
		public string activityRefTrackingID {get; set;}

		/// <summary>
		/// True between OnPause and OnResume.
		/// </summary>
		bool _activityIsPaused = false;
		public bool activityIsPaused {
			get{ return _activityIsPaused;}
			set{ _activityIsPaused = value;}
		}



		/// <summary>
		/// Order matters here. SelectTheme must run before SetContentView, because a theme only
		/// affects views inflated after it. PopulateVoucherDataLists runs before the tabs are
		/// built, so their counts and the default tab are based on filled lists.
		/// </summary>
		protected override void OnCreate (Bundle savedInstanceState)
		{	
			base.OnCreate (savedInstanceState);

			app = (CoreApplication)Application;

			CheckUserIsLoggedIn ();

			activeListLoaded = false;
			availableListLoaded = false;
			expiredListLoaded = false;

			SelectTheme ();
			PopulateVoucherDataLists ();

			// When the app forbids screen capture, the Secure window flag blocks screenshots and
			// hides the content in the recent-apps preview. The flag exists from API 11 onward.
			if ((app != null) && (!app.AllowScreenCapture)) {
				if ((int)global::Android.OS.Build.VERSION.SdkInt >= 11) {	// HONEYCOMB=11
					Window.AddFlags (WindowManagerFlags.Secure);
				}
			}

			// Replaces the dialog that all instances share, so later ShowProgress calls show a
			// dialog bound to this activity.
			pd = new ProgressDialog(this);
			GetMetrics ();		// user function!

			if (actionBarShade == TicketWalletActivity.ActionBarShade.Dark) {
				SetContentView (Resource.Layout.TicketWalletActivityLayout);
			} else {
				SetContentView (Resource.Layout.TicketWalletActivityLayoutLight);
			}

			toolbar = FindViewById<Android.Support.V7.Widget.Toolbar> (Resource.Id.toolbar1);
			SetSupportActionBar(toolbar);
			SupportActionBar.SetDisplayShowTitleEnabled(true);
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);

			// Depends on the lists just populated: with no DefaultTab extra, it picks the first
			// non-empty list.
			defaultTabIndex = SetDefaultTabIndex();

			viewPager = FindViewById<ViewPager> (Resource.Id.viewpager1);

			// Only on recreation: fetch the fragments saved under the keys used in
			// OnSaveInstanceState. Any that come back null are created fresh below.
			if (savedInstanceState != null) 
			{
				activeListFragment = (TicketWalletListFragment) SupportFragmentManager.GetFragment(savedInstanceState, "ActiveListFragment");
				availableListFragment = (TicketWalletListFragment) SupportFragmentManager.GetFragment(savedInstanceState, "AvailableListFragment");
				expiredListFragment = (TicketWalletListFragment) SupportFragmentManager.GetFragment(savedInstanceState, "ExpiredListFragment");
			}

			if (activeListFragment == null) {
				// The second argument matches the fragment's position in the pager.
				activeListFragment = TicketWalletListFragment.newInstance("active", 0);
			}

			if (availableListFragment == null) {
				availableListFragment = TicketWalletListFragment.newInstance("available", 1);
			}

			if (expiredListFragment == null) {
				expiredListFragment = TicketWalletListFragment.newInstance("expired", 2);
			}

			List<TicketWalletListFragment> listFragments = new List<TicketWalletListFragment> {activeListFragment, availableListFragment, expiredListFragment};

			tabLayout = FindViewById<TabLayout> (Resource.Id.sliding_tabs1);

			// One tab per fragment. The TabLayout is filled by hand rather than from the pager,
			// and the two listeners below keep tabs and pages in step.
			listFragments.ForEach((item)=>{
				tabLayout.AddTab(tabLayout.NewTab());
			});

			tabLayout.TabGravity = TabLayout.GravityFill;


			adapter = new TicketWalletActivity.Adapter(
				SupportFragmentManager);
			adapter.AddFragment(listFragments[0], app.Localisation.GetStringWithKey("Active"));
			adapter.AddFragment(listFragments[1], app.Localisation.GetStringWithKey("Available"));
			adapter.AddFragment(listFragments[2], app.Localisation.GetStringWithKey("Expired"));

			viewPager.Adapter = adapter;
			// A limit of 2 keeps both neighbours alive, so with three pages none is destroyed
			// while switching tabs.
			viewPager.OffscreenPageLimit = 2;

			viewPager.AddOnPageChangeListener(new TabLayout.TabLayoutOnPageChangeListener(tabLayout));

			// The page-change listener moves the tab indicator on swipes. This listener moves the
			// pager on taps and fills each list the first time its tab is chosen.
			tabLayout.SetOnTabSelectedListener(new OnTabSelectedListener(viewPager, activeListLoaded, activeListFragment, availableListLoaded, availableListFragment, expiredListLoaded, expiredListFragment));

			// Custom views are created in index order, which fills the adapter's text view list at
			// positions 0 to 2. UpdateTabText and UpdateSelectedTabViewTextColour index into that
			// list, so they must run after this loop.
			for (int i = 0; i < tabLayout.TabCount; i++) {
				var tab = tabLayout.GetTabAt (i);
				tab.SetCustomView (adapter.GetTabView (i, actionBarShade));
			}

			// StyleHeaderAndTabs sets staticForegroundColour, which the colour update two lines
			// below reads, so this call must come first.
			StyleHeaderAndTabs ();
			UpdateTabText ();

			adapter.UpdateSelectedTabViewTextColour (defaultTabIndex);

			app.CurrentActivity = this;

			// The interval is in milliseconds, so 30000 is 30 seconds. Enabling the timer
			// schedules the first tick 30 seconds from now.
			timerVouchers = new System.Timers.Timer ();
			timerVouchers.Elapsed += new ElapsedEventHandler (timerVouchers_Elapsed); 
			timerVouchers.Interval = 30000;
			timerVouchers.Enabled = true;

			// Registers this activity once; activityCreated is only true if this instance has
			// already run OnCreate.
			if (!activityCreated) {
				(app.ActivityReferenceTracker).Add (this);
			}
			activityCreated = true;
			activityRefTrackingID = "ticketwalletactivity";

			// A CheckForNewTickets extra of exactly "true" fetches at once instead of waiting for
			// the first timer tick. The fetch callback is not assumed to run on the UI thread, so
			// the repopulate and refresh are posted to it.
			var checkForNewTickets = this.Intent.GetStringExtra("CheckForNewTickets");
			Utilities.ConsoleLog(checkForNewTickets);
			if ((!string.IsNullOrEmpty(checkForNewTickets)) &&
				(checkForNewTickets == "true"))
			{

				// Just go get them straight away...

				app.NodeStore.ExpireActivatedTickets(app);

				NodeFactory.FetchAndStoreVouchers(this, app.NodeStore, ()=>{

					RunOnUiThread(()=>{
						PopulateVoucherDataLists();
						RefreshListFragments();
					});

				},false);

			}


		}



		/// <summary>
		/// Colours the toolbar and title from the app's root styles. Black is the fallback for both
		/// the header background and the title text, and Color.ParseColor throws on a malformed
		/// colour string. The tab strip is always white.
		/// </summary>
		void StyleHeaderAndTabs()
		{
			
			// Header

			SupportActionBar.SetDisplayShowTitleEnabled(false);

			var actionBarText = FindViewById<TextView>(Resource.Id.action_bar_title);
			actionBarText.Text = app.Localisation.GetStringWithKey("TicketsAndVouchers");

			Color fgcolor = Color.Black;

			if (!string.IsNullOrEmpty(app.rootActivityStyles.styleHeaderBackgroundColor)) {
				fgcolor = Color.ParseColor (app.rootActivityStyles.styleHeaderBackgroundColor);
			}

			SupportActionBar.SetBackgroundDrawable (new ColorDrawable (fgcolor));

			// Tabs

			tabLayout.SetBackgroundColor            (Color.White);

			Color fgcolor2 = Color.Black;

			if (!string.IsNullOrEmpty(app.rootActivityStyles.styleHeaderForegroundColor)) {
				// Only the foreground colour is published for the adapter. The selected tab text
				// uses it unless it is exactly "#FFFFFF", which would match the white tab strip
				// set above.
				staticForegroundColour = app.rootActivityStyles.styleHeaderForegroundColor;
				fgcolor2 = Color.ParseColor (app.rootActivityStyles.styleHeaderForegroundColor);
			}

			actionBarText.SetTextColor (fgcolor2);

			// The font is loaded from a .ttf file named after the style. A null result or any
			// exception leaves the default typeface in place.
			if (!string.IsNullOrEmpty(app.rootActivityStyles.styleHeaderFontName)) {
				try {
					var tf = this.app.GetTypeFace(this, app.rootActivityStyles.styleHeaderFontName + ".ttf");
					if (tf != null) {
						actionBarText.SetTypeface (tf, TypefaceStyle.Normal);
					}
				}
				catch {}
			}

			// The background image is fetched on a separate task while the title is cleared and a
			// transparent logo is set in its place.
			if (!string.IsNullOrEmpty(app.rootActivityStyles.styleHeaderBackgroundImage)) {

				Task t = new Task (async () => {
					await BrowserViewHelper.GetActionBarBackgroundImage(this, app.rootActivityStyles.styleHeaderBackgroundImage);
				});
				t.Start ();

				SupportActionBar.Title = string.Empty;

				Drawable d = Resources.GetDrawable(Resource.Drawable.TransparentLogo);

				SupportActionBar.SetLogo (d);
			}

		}

		/// <summary>
		/// Recomputes the default tab from the intent and the current lists, then scrolls there
		/// with animation. It runs on every resume and after a refresh in OnResumeFragments.
		/// </summary>
		void SelectDefaultTab()
		{
			defaultTabIndex = SetDefaultTabIndex();
			viewPager.SetCurrentItem(defaultTabIndex, true);
		}

		/// <summary>
		/// Labels read, for example, "Active (3)", using the counts of the lists on
		/// CoreApplication. Call this after any change to those lists, once the tab views for
		/// positions 0 to 2 exist.
		/// </summary>
		void UpdateTabText()
		{
			adapter.UpdateTabViewText(0, app.Localisation.GetStringWithKey("Active") + " (" + app.ListActiveVouchers.Count +")");
			adapter.UpdateTabViewText(1, app.Localisation.GetStringWithKey("Available") + " (" + app.ListAvailableVouchers.Count +")");
			adapter.UpdateTabViewText(2, app.Localisation.GetStringWithKey("Expired") + " (" + app.ListExpiredVouchers.Count +")");
		}

		/// <summary>
		/// The user counts as logged in if either a stored AuthHeader setting or a runtime header
		/// exists. Otherwise the method shows a toast, finishes the activity and records
		/// showvoucherlisting as the post-login action. Then, when online, it resolves the node for
		/// a ServerLogin action and opens ABS_Browser_Activity on it. When connecting or offline it
		/// only shows a status toast.
		/// </summary>
		void CheckUserIsLoggedIn()
		{
			if ((string.IsNullOrEmpty(Settings.GetSetting(Android.App.Application.Context, "AuthHeader"))) &&
				(string.IsNullOrEmpty(this.app.RuntimeAuthHeader)) )
			{
				// Not logged in
				Toast.MakeText(this, app.Localisation.GetStringWithKey("YouNeedToBeLoggedInToDownloadTickets"), ToastLength.Short).Show();
				this.Finish();
				app.PostLoginInternalAction = "showvoucherlisting";

				if (Utilities.DeviceIsConnected(this) == Utilities.DeviceConnectionStatus.Connected)
				{
					Dictionary<string,string> initDetails = new Dictionary<string, string> {{ "InitType", "ServerLogin"}};

					Core.NavigationProcessor.GetNodeIDForNavAction(initDetails, this, (strNodeID)=>{

						// The node lookup returns through a callback, so the activity start is
						// posted to the UI thread.
						RunOnUiThread(()=>{

							Intent i3 = new Intent();
							i3.SetClass(this, typeof(ABS_Browser_Activity));
							i3.PutExtra("NodeID", strNodeID);
							i3.AddFlags(ActivityFlags.NewTask);

							StartActivity(i3);

						});
					});
				}
				else if (Utilities.DeviceIsConnected(this) == Utilities.DeviceConnectionStatus.Connecting)
				{
					Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
				}
				else
				{
					Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
				}

			}

		}

		/// <summary>
		/// Rebuilds each list from the app's current voucher lists by removing and then re-adding
		/// its voucher fragments, then refreshes the tab counts. Null fragments are skipped. Any
		/// exception is swallowed, so a failure in one list leaves the later lists and the counts
		/// unchanged.
		/// </summary>
		void RefreshListFragments()
		{
			try
			{

				if (activeListFragment != null)
				{
					activeListFragment.RemoveVoucherNodeFragments();
					activeListFragment.AddVoucherNodeFragments();
				}

				if (availableListFragment != null)
				{
					availableListFragment.RemoveVoucherNodeFragments();
					availableListFragment.AddVoucherNodeFragments();
				}

				if (expiredListFragment != null)
				{
					expiredListFragment.RemoveVoucherNodeFragments();
					expiredListFragment.AddVoucherNodeFragments();
				}

				UpdateTabText();
			}
			catch
			{
				// Some Android issue happens here...I just don't know what...
			}
		}

		/// <summary>
		/// Empties all three lists without refilling them. ResetTickets calls it right after
		/// clearing the app lists, so the tab counts drop to zero.
		/// </summary>
		void EmptyListFragments()
		{
			try
			{

				if (activeListFragment != null)
				{
					activeListFragment.RemoveVoucherNodeFragments();
				}

				if (availableListFragment != null)
				{
					availableListFragment.RemoveVoucherNodeFragments();
				}

				if (expiredListFragment != null)
				{
					expiredListFragment.RemoveVoucherNodeFragments();
				}

				UpdateTabText();
			}
			catch
			{
				// Some Android issue happens here...I just don't know what...
			}
		}

		/// <summary>
		/// A DefaultTab extra wins: "active" gives 0, "available" 1, "expired" 2, and any other
		/// non-empty value 0. With no extra, the method picks active if it has vouchers, then
		/// available, else 0, so expired is chosen only when asked for. Example: no extra, 0 active
		/// and 4 available gives 1.
		/// </summary>
		public int SetDefaultTabIndex()
		{
			int defTab = 0;
			string passedDefaultTab = this.Intent.GetStringExtra("DefaultTab");

			if (!string.IsNullOrEmpty(passedDefaultTab))
			{
				if (passedDefaultTab == "active")
				{
					defTab = 0;
				}
				else if (passedDefaultTab == "available")
				{
					defTab = 1;
				}
				else if (passedDefaultTab == "expired")
				{
					defTab = 2;
				}
				return defTab;
			}
			else if (app.ListActiveVouchers.Count != 0)
			{
				defTab = 0;
			}
			else if (app.ListAvailableVouchers.Count != 0)
			{
				defTab = 1;
			}
			return defTab;
		}

		/// <summary>
		/// Must run before SetContentView. It also sets the static actionBarShade that OnCreate
		/// uses to choose the layout.
		/// </summary>
		public void SelectTheme()
		{
			if (app.DefaultActionBarTheme == CoreApplication.StyleTheme.Dark)
			{
				SetTheme(Resource.Style.Theme_ABS_DEFAULT);
				actionBarShade = TicketWalletActivity.ActionBarShade.Dark;
			}
			else
			{
				SetTheme(Resource.Style.Theme_ABS_Lite);
				actionBarShade = TicketWalletActivity.ActionBarShade.Light;
			}
		}

		/// <summary>
		/// Runs on a timer thread. It expires activated tickets and fetches vouchers, then posts
		/// the repopulate and the fragment refresh to the UI thread when the fetch completes.
		/// </summary>
		private void timerVouchers_Elapsed(object sender, ElapsedEventArgs e)
		{
			app.NodeStore.ExpireActivatedTickets(app);

			NodeFactory.FetchAndStoreVouchers(this, app.NodeStore, ()=>{

				RunOnUiThread(()=>{
					PopulateVoucherDataLists();
					RefreshListFragments();
				});

			},false);

		}

		/// <summary>
		/// Marks the activity paused, hides any progress dialog that is showing, stops the polling
		/// timer and saves the active and available IDs for OnResumeFragments.
		/// </summary>
		protected override void OnPause()
		{
			base.OnPause();

			navigatedAway = true;
			activityIsPaused = true;

			if (TicketWalletActivity.pd != null) {
				if (TicketWalletActivity.pd.IsShowing) {
					RunOnUiThread (() => {
						TicketWalletActivity.pd.Hide (); 

						// On API 24 and above, the dialog is also dismissed and a fresh one is
						// created for this activity.
						if ((int)Android.OS.Build.VERSION.SdkInt >= 24) {	// NOUGAT=24
							TicketWalletActivity.pd.Dismiss ();
							TicketWalletActivity.pd = new ProgressDialog (this);
						}
					}); 
				}
			}

			if ((timerVouchers != null) && (timerVouchers.Enabled) )
			{
				Utilities.ConsoleLog("stopping voucher list timer");
				timerVouchers.Stop();
			}

			// The caches are cleared first, so they hold exactly the lists as they were at pause
			// time.
			cachedActiveTicketIDs.Clear ();
			cachedAvailableTicketIDs.Clear ();

			app.ListActiveVouchers.ForEach (node => cachedActiveTicketIDs.Add (node.ID));
			app.ListAvailableVouchers.ForEach (node => cachedAvailableTicketIDs.Add (node.ID));

		}

		/// <summary>
		/// After the activity has been away, this re-runs auto-activation and repopulation, then
		/// rebuilds the lists only if the active or available set changed. Example: the cached
		/// active IDs are A and B and the current ones are A and C. The counts match, but C is not
		/// cached, so the lists refresh and the default tab is reselected.
		/// </summary>
		protected override void OnResumeFragments()
		{
			base.OnResumeFragments ();

			if (navigatedAway)
			{
					Utilities.AutoActivateVouchers(app);
					PopulateVoucherDataLists();

				bool refreshList = false;

				if (app.ListActiveVouchers.Count != cachedActiveTicketIDs.Count)
				{
					refreshList = true;
				}
				else
				{
					app.ListActiveVouchers.ForEach (node => { if (!cachedActiveTicketIDs.Contains (node.ID)) refreshList = true; });
				}

				if (app.ListAvailableVouchers.Count != cachedAvailableTicketIDs.Count)
				{
					refreshList = true;
				}
				else
				{
					app.ListAvailableVouchers.ForEach (node => { if (!cachedAvailableTicketIDs.Contains (node.ID)) refreshList = true; });
				}

				if (refreshList) {
					RefreshListFragments ();
					SelectDefaultTab ();
				}
			}
		}

		/// <summary>
		/// Reselects the default tab, restarts the timer, and finishes if a return to root has been
		/// requested. A pending ticket reset runs once, because its flag is cleared before
		/// ResetTickets is called.
		/// </summary>
		protected override void OnResume()
		{
			base.OnResume();

			SelectDefaultTab ();

			app.CurrentActivity = this;
			if (app.ReturnToRoot)
			{
				this.Finish();
			}
			activityIsPaused = false;

			if (app.AppIdleTimeout != null)
			{
				app.ResetAppIdleCount();
			}

			if ((timerVouchers != null) && (!timerVouchers.Enabled))
			{
				Utilities.ConsoleLog("restarting voucher list timer");
				timerVouchers.Start();
			}

			if (app.ResetTicketsOnResume)
			{
				app.ResetTicketsOnResume = false;
				ResetTickets(); // ::clear and off server!
			}

			if (!string.IsNullOrEmpty(app.ClientActions.SessionDisplayMsg))
			{
				ShowSessionReset(true);
			}

			if (app.ReturnToRoot)
			{
				this.Finish();
			}
		}

		/// <summary>
		/// Returns without doing anything when there is no application object. Offline, it shows a
		/// toast and leaves the stored tickets untouched. Online, it shows a progress dialog that
		/// both the success callback and the error callback hide.
		/// </summary>
		protected void ResetTickets()
		{
			if (app == null)
			{
				return;
			}

			app.NodeStore.ExpireActivatedTickets(app);

			if (Utilities.DeviceIsConnected(this) == Utilities.DeviceConnectionStatus.Connected)
			{	
				ShowProgress(app.Localisation.GetStringWithKey("CheckingForTickets"), app.Localisation.GetStringWithKey("PleaseWait"));

				// Sets the last download time back to the Unix epoch, then deletes every stored
				// ticket and empties the three app lists and their fragments before refetching.
				app.ClientActions.LastTicketDownloadTimeStamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

				app.NodeStore.DeleteAllTickets();

				app.ListActiveVouchers.Clear ();
				app.ListAvailableVouchers.Clear ();
				app.ListExpiredVouchers.Clear ();
				EmptyListFragments ();

				NodeFactory.FetchAndStoreVouchers(this, app.NodeStore,()=>{
					RunOnUiThread(()=>{
						
						// Auto-activation runs before the lists are rebuilt, in the same order as
						// in OnResumeFragments.
						Utilities.AutoActivateVouchers(app);
						PopulateVoucherDataLists();

						RefreshListFragments();
						HideProgress();
					});

				},false,(ex)=>{
					
					HideProgress();
				});
			}
			else
			{
				Toast.MakeText(this, app.Localisation.GetStringWithKey("UnableToContactServer"), ToastLength.Long).Show();
			}
		}

		/// <summary>
		/// Reads all tickets from the node store and lets Voucher.PopulateVoucherDataLists fill the
		/// app's lists; that call returns the vouchers it activated. Each of those is recorded in
		/// ActivatedTickets and persisted before the server call. It is removed and persisted again
		/// only when the first reply node is named OK, so unconfirmed activations stay saved.
		/// Callers don't wait for the cache save, whose exceptions are caught and logged here.
		/// </summary>
		async public void PopulateVoucherDataLists()
		{
			listVouchers = app.NodeStore.Tickets();

			List<Node.Voucher> activatedVouchers = Voucher.PopulateVoucherDataLists(this.listVouchers, this.NodeStore, this.app);

			activatedVouchers.ForEach ((voucher) => {
				// The "u" format gives the universal sortable date-time pattern ending in Z.
				Dictionary <String, String> dict = new Dictionary<string, string>  () {
					{"ticketid", voucher.ID},
					{"todt", voucher.Expiry.ToString("u") },
					{"activateddt", voucher.Activated.ToString("u")}
				};

				app.ActivatedTickets[voucher.ID] = dict;
				Settings.SerializeActivatedTickets(this, app.ActivatedTickets);

				NodeFactory.ActivateServerTicket(this, dict, (nodes)=>{
					INode node = nodes.FirstOrDefault();
					if ((node != null) && (node.Name == "OK"))
					{
						app.ActivatedTickets.Remove(voucher.ID);
					}
					Settings.SerializeActivatedTickets(this, app.ActivatedTickets);
				});


			}); 

			// Trimming is considered only once per instance, and only when there are more than 10
			// expired vouchers; with exactly 10, nothing is trimmed.
			if (!TrimTicketsHasBeenCalled && (app.ListExpiredVouchers.Count>10))
			{
				app.ListExpiredVouchers = TrimmedOldExpiredTickets(app.ListExpiredVouchers);
			}

			try
			{
				await app.NodeStore.SaveToCache ();
			}
			catch (Exception ex)
			{
				Utilities.ConsoleLog("Unable to save tickets to cache: " + ex.Message);
			}

			Settings.SerializeTicketsLastDisplayed(app.CurrentActivity, app.TicketsLastDisplayed);
		}
			

		#region MENU 

		/// <summary>
		/// Home (id 1) is always shown as an action unless the app hides it. Login (2), Reset (3)
		/// and auto delete (4) sit in the overflow menu. These ids are what OnOptionsItemSelected
		/// and OnPrepareOptionsMenu act on.
		/// </summary>
		public override bool OnCreateOptionsMenu (IMenu menu) 
		{
			if (!app.HideTicketWalletHomeBtn) {
				var menuItemHome = menu.Add(0, 1, 1, app.Localisation.GetStringWithKey("Home"));
				MenuCompat.SetShowAsAction(menuItemHome, 2);	// ShowAsActionAlways = 2
				if (actionBarShade == ActionBarShade.Dark) {
					menuItemHome.SetIcon (Resource.Drawable.HomeIconWhite);
				} else {
					menuItemHome.SetIcon (Resource.Drawable.HomeIconBlack);
				}
			}

			var menuItemLogin=menu.Add(0,2,1,app.Localisation.GetStringWithKey("Login"));
			MenuCompat.SetShowAsAction(menuItemLogin, 8);	// ShowAsActionNever = 8

			var menuItemReset = menu.Add(0,3,1,app.Localisation.GetStringWithKey("ResetTickets"));
			MenuCompat.SetShowAsAction(menuItemReset, 8);	// ShowAsActionNever = 8

			var menuItemDelete = menu.Add(0,4,1,app.Localisation.GetStringWithKey("AutoDeleteOldVouchers"));
			MenuCompat.SetShowAsAction(menuItemDelete, 8);	// ShowAsActionNever = 8


			return true;
		}

        /// <summary>
        /// Home sets ReturnToRoot, the flag OnResume checks, before finishing. Login follows the
        /// same connection-dependent path as CheckUserIsLoggedIn. Reset asks for confirmation
        /// before calling ResetTickets.
        /// </summary>
        public override bool OnOptionsItemSelected (IMenuItem item) 
		{
			switch (item.ItemId) 
			{
				case 1:	// Home
					app.ReturnToRoot = true;
					this.Finish();
				break;

				case 2:	//Login
					
					if (Utilities.DeviceIsConnected(this) == Utilities.DeviceConnectionStatus.Connected)
					{
						Dictionary<string,string> initDetails = new Dictionary<string, string> {{ "InitType", "ServerLogin"}};

						Core.NavigationProcessor.GetNodeIDForNavAction(initDetails, this, (strNodeID)=>{

							RunOnUiThread(()=>{

								Intent i3 = new Intent();
								i3.SetClass(this, typeof(ABS_Browser_Activity));
								i3.PutExtra("NodeID", strNodeID);
								i3.AddFlags(ActivityFlags.NewTask);

								StartActivity(i3);

							});
						});
					}
					else if (Utilities.DeviceIsConnected(this) == Utilities.DeviceConnectionStatus.Connecting)
					{
						Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
					}
					else
					{
						Toast.MakeText(this, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
					}
				break;

				case 3: //Clear Tickets
					// Structured Ticket reset

					AlertDialog.Builder adb = new AlertDialog.Builder (this);

					adb.SetTitle (app.Localisation.GetStringWithKey("Confirm"));
					adb.SetMessage (app.Localisation.GetStringWithKey("ResetTicketsConfirm"));
					adb.SetPositiveButton (app.Localisation.GetStringWithKey("OK"), (sender, e) => {
						
						// The dismissal is posted to the UI thread, while ResetTickets starts
						// immediately.
						RunOnUiThread (()=>{ ((AlertDialog)sender).Dismiss (); });

						ResetTickets();
					});
					adb.SetNeutralButton (app.Localisation.GetStringWithKey("Close"), (sender, e) => {
						((AlertDialog)sender).Dismiss ();
					});

					adb.Show ();

				return true;

				case 4: //Auto Delete Old Vouchers

				return true;

				// The toolbar's up arrow, enabled in OnCreate, simply closes this screen.
				case global::Android.Resource.Id.Home:
					this.Finish();
				break;
			}
			return base.OnOptionsItemSelected (item);
		}

		/// <summary>
		/// Login is shown only when no AuthHeader setting is stored; a runtime-only header still
		/// leaves it visible.
		/// </summary>
		public override bool OnPrepareOptionsMenu (IMenu menu)
		{
			IMenuItem loginMenuItem = menu.FindItem(2);

			if(string.IsNullOrEmpty(Settings.GetSetting(Android.App.Application.Context, "AuthHeader")))
				loginMenuItem.SetVisible(true);
			else
				loginMenuItem.SetVisible(false);

			return true;
		}
		#endregion

		/// <summary>
		/// Removes this activity from the tracker by its tracking ID, but only when the app isn't
		/// exiting and the tracker holds more than one entry. If the lookup throws, for example
		/// because SingleOrDefault finds two entries with the same ID, this instance is removed
		/// directly.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();

			try
			{
				if (!app.AppIsExitting && (app.ActivityReferenceTracker.Count > 1) )
				{
					var getActivityReference = (from a in app.ActivityReferenceTracker where a.activityRefTrackingID == this.activityRefTrackingID select a).SingleOrDefault();
					if (getActivityReference != null)
					{
						app.ActivityReferenceTracker.Remove(getActivityReference);
					}
				}
			}
			catch (Exception ex)
			{
				Utilities.ConsoleLog("Unable to remove activity reference: " + ex.Message);
				app.ActivityReferenceTracker.Remove(this);
			}

			// The shared dialog is dismissed and cleared only if it belongs to this activity,
			// either directly or through a ContextWrapper. A dialog owned by another instance is
			// left alone.
			if (TicketWalletActivity.pd != null)
			{
				var pdContext = TicketWalletActivity.pd.Context;
				var pdBaseContext = pdContext as ContextWrapper;
				if ((pdContext == this) || ((pdBaseContext != null) && (pdBaseContext.BaseContext == this)))
				{
					TicketWalletActivity.pd.Dismiss();
					TicketWalletActivity.pd = null;
				}
			}

			// The timer is stopped before it is disposed, so no further Elapsed ticks are raised.
			if (timerVouchers != null)
			{
				timerVouchers.Stop();
				Utilities.ConsoleLog("stopping ticket list timer...");
				timerVouchers.Dispose();
			}

			Utilities.ConsoleLog("Disposing of " +  _dictBitmapCache.Count + " cached Drawable(s)");

			if (_dictBitmapCache != null)
			{
				_dictBitmapCache.ForEach ((d) => { 
					if (d.Value != null) {	// has a bitmap been set?
						d.Value.Dispose (); 
					}
				});
				_dictBitmapCache.Clear ();
			}

		}

		/// <summary>
		/// Handles tab taps: it scrolls the pager, recolours the tab text and sets a per-tab
		/// indicator colour. Each list is filled the first time its tab is chosen, once its
		/// scrollViewLayout exists, and later selections reuse it. The loaded flags and fragment
		/// references are copies taken at construction.
		/// </summary>
		public class OnTabSelectedListener : Java.Lang.Object, TabLayout.IOnTabSelectedListener
		{
			ViewPager viewPager;
			bool activeListLoaded;
			TicketWalletListFragment activeListFragment;
			bool availableListLoaded;
			TicketWalletListFragment availableListFragment;
			bool expiredListLoaded;
			TicketWalletListFragment expiredListFragment;

			public OnTabSelectedListener(ViewPager viewPager, bool activeListLoaded, TicketWalletListFragment activeListFragment, bool availableListLoaded, TicketWalletListFragment availableListFragment, bool expiredListLoaded, TicketWalletListFragment expiredListFragment) {
				this.viewPager = viewPager;
				this.activeListLoaded = activeListLoaded;
				this.activeListFragment = activeListFragment;

				this.availableListLoaded = availableListLoaded;
				this.availableListFragment = availableListFragment;

				this.expiredListLoaded = expiredListLoaded;
				this.expiredListFragment = expiredListFragment;


			}


			public void OnTabSelected(TabLayout.Tab tab) {
				viewPager.SetCurrentItem (tab.Position, true);
				TicketWalletActivity.adapter.UpdateSelectedTabViewTextColour (tab.Position);

				if (tab.Position == 0) {
					if ((!activeListLoaded)&&(activeListFragment.scrollViewLayout!=null)) {
						activeListFragment.RemoveVoucherNodeFragments (); 
						activeListFragment.AddVoucherNodeFragments (); 
						activeListLoaded = true;
					}
					if (TicketWalletActivity.snackBarLoadMoreExpired != null) {
						TicketWalletActivity.snackBarLoadMoreExpired.Dismiss ();
					}
					TicketWalletActivity.tabLayout.SetSelectedTabIndicatorColor((int) global::Android.Graphics.Color.DarkGreen);

				} else if (tab.Position == 1) {
					if ((!availableListLoaded)&&(availableListFragment.scrollViewLayout!=null)) {
						availableListFragment.RemoveVoucherNodeFragments (); 
						availableListFragment.AddVoucherNodeFragments (); 
						availableListLoaded = true;
					}
					if (TicketWalletActivity.snackBarLoadMoreExpired != null) {
						TicketWalletActivity.snackBarLoadMoreExpired.Dismiss ();
					}
					TicketWalletActivity.tabLayout.SetSelectedTabIndicatorColor((int) global::Android.Graphics.Color.Orange);

				} else if (tab.Position == 2) {
					// On the expired tab, the refill, the indicator colour and the snackbar are
					// applied only once the view exists. The snackbar appears when the fragment
					// limits its results.
					if (expiredListFragment.scrollViewLayout!=null) {
						if (!expiredListLoaded) {
							expiredListFragment.RemoveVoucherNodeFragments (); 
							expiredListFragment.AddVoucherNodeFragments (); 
							expiredListLoaded = true;
						}
						if (expiredListFragment.limitListResults) {
							expiredListFragment.CreateSnackBarLoadMoreExpired ();
							if (TicketWalletActivity.snackBarLoadMoreExpired != null) {
								TicketWalletActivity.snackBarLoadMoreExpired.Show ();
							}
						} 
						TicketWalletActivity.tabLayout.SetSelectedTabIndicatorColor((int) global::Android.Graphics.Color.Red);
					}
				}

			}

			public void OnTabUnselected(TabLayout.Tab tab) 
			{
			}
			public void OnTabReselected(Android.Support.Design.Widget.TabLayout.Tab tab)
			{
			}
		}

		/// <summary>
		/// Serves pages from an in-memory list in AddFragment order, so positions 0 to 2 map to
		/// active, available and expired. It also holds the tab text views created by GetTabView,
		/// indexed in creation order.
		/// </summary>
		public class Adapter : FragmentPagerAdapter {

			private List<Android.Support.V4.App.Fragment> pageFragments = new List<Android.Support.V4.App.Fragment>();
			private List<string> listTitles = new List<string>();
			private List<TextView> listTabTextViews = new List<TextView>();


			public Adapter(Android.Support.V4.App.FragmentManager fm) : base(fm) { }

			public void AddFragment(Android.Support.V4.App.Fragment fragment, string title)
			{
				pageFragments.Add(fragment);
				listTitles.Add(title);
			}

			public override Android.Support.V4.App.Fragment GetItem(int position)
			{
				return pageFragments[position];
			}
			public override int GetItemPosition(Java.Lang.Object objectValue) 
			{
				return base.GetItemPosition(objectValue);
			 }

			public override int Count
			{
				get { 
					return pageFragments.Count; 
				}
			}

			/// <summary>
			/// Builds a title with four leading spaces and places an ImageSpan of the TabsSelect
			/// drawable over the first space, so the icon sits before the title text.
			/// </summary>
			public override Java.Lang.ICharSequence GetPageTitleFormatted(int position)
			{
				Drawable drawable = global::Android.App.Application.Context.Resources.GetDrawable(Resource.Drawable.TabsSelect);	// tabs_select
				drawable.SetBounds(0, 0, drawable.IntrinsicWidth, drawable.IntrinsicHeight);

				SpannableString sb = new SpannableString("    " + listTitles[position]); // space added before text for convenience

				ImageSpan imageSpan = new ImageSpan(drawable, SpanAlign.Bottom);

				sb.SetSpan(imageSpan, 0, 1, SpanTypes.ExclusiveExclusive);

				return sb;
			}

			/// <summary>
			/// Inflates a custom tab view with white text for a dark bar and black for a light one,
			/// and appends its TextView to the list. Call it once per position, in order, because
			/// later updates look up the views by position.
			/// </summary>
			public View GetTabView(int position, TicketWalletActivity.ActionBarShade actionBarShade)
			{
				View tab = LayoutInflater.From(Android.App.Application.Context).Inflate(Resource.Layout.tabLayout, null);
				TextView tv = (TextView)tab.FindViewById(Resource.Id.tabLayoutTextView);
				tv.Text = listTitles[position];
				if (actionBarShade == TicketWalletActivity.ActionBarShade.Dark) {
					tv.SetTextColor (Android.Graphics.Color.ParseColor("#FFFFFF"));	// enabled
				} else {
					tv.SetTextColor (Android.Graphics.Color.ParseColor("#000000"));	// enabled
				}

				listTabTextViews.Add (tv);
				return tab;
			}

			public void UpdateTabViewText(int position, string text)
			{
				TextView tv = listTabTextViews [position];
				tv.Text = text;
			}

			/// <summary>
			/// Resets every tab label to black, then colours the selected one with
			/// staticForegroundColour unless that value is empty or the exact string "#FFFFFF".
			/// </summary>
			public void UpdateSelectedTabViewTextColour(int position)
			{
				listTabTextViews.ForEach ((tv) => {
					tv.SetTextColor (Android.Graphics.Color.ParseColor("#000000"));
				});

				TextView tv2 = listTabTextViews [position];

				if (!string.IsNullOrEmpty (TicketWalletActivity.staticForegroundColour)) {
					if (TicketWalletActivity.staticForegroundColour != "#FFFFFF") {
						tv2.SetTextColor (Android.Graphics.Color.ParseColor (TicketWalletActivity.staticForegroundColour));
					}
				} 
			}

			public override void NotifyDataSetChanged()
			{
				base.NotifyDataSetChanged();
			}
		}


		#region Dialogs

        /// <summary>
        /// Shared by all instances. ShowProgress creates it when it is null; OnPause and OnDestroy
        /// may replace it or clear it.
        /// </summary>
        public static ProgressDialog pd = null;

		/// <summary>
		/// Built and shown on the UI thread, so it can be called from background callbacks. When
		/// finish is true, tapping OK also closes the activity.
		/// </summary>
		public void ShowDialog(string title, string msg, bool finish = false) {
			RunOnUiThread (() => {
				Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder (this);
				alert.SetTitle (title);
				alert.SetMessage (msg);
				alert.SetNeutralButton (app.Localisation.GetStringWithKey ("OK"), (sender, e) => {
					((Android.App.AlertDialog)sender).Dismiss ();
					if (finish) {
						this.Finish ();
					}
				});
				alert.Show ();
			});
		}

		public void ShowToast(string msg) {
         
		}

		#endregion

		#region ICoreActivity implementation
		public void ShowProgress(string Message) 
		{
			ShowProgress(Message, app.Localisation.GetStringWithKey("PleaseWait"));
		}

		public void ShowProgress(string Message, bool IsCancelable) 
		{
			ShowProgress(Message, app.Localisation.GetStringWithKey("PleaseWait"),IsCancelable);
		}

		public void ShowProgress(string Message, string Title)
		{
			ShowProgress(Message, Title, true);
		}

		/// <summary>
		/// The other overloads all end here, with PleaseWait as the default title and true as the
		/// default for cancelable. Nothing is shown once the activity is finishing. Otherwise the
		/// shared dialog is reused, or created for this activity, and shown as indeterminate.
		/// </summary>
		public void ShowProgress(string Message, string Title, bool IsCancelable) 
		{
			if (this.IsFinishing == false) {
				RunOnUiThread(() => { 
					if (TicketWalletActivity.pd == null) {
						TicketWalletActivity.pd = new ProgressDialog(this);
					}
					TicketWalletActivity.pd.SetMessage(Message);
					TicketWalletActivity.pd.Indeterminate = true;
					TicketWalletActivity.pd.SetCancelable(IsCancelable);
					TicketWalletActivity.pd.SetCanceledOnTouchOutside(IsCancelable);
					TicketWalletActivity.pd.Show();
				}); 
			}
		}

        /// <summary>
        /// Hides the dialog rather than dismissing it, so ShowProgress can show the same one again.
        /// </summary>
        public void HideProgress() 
		{
			RunOnUiThread(() => { 

				if (TicketWalletActivity.pd != null) {
					TicketWalletActivity.pd.Hide(); 
				}

			}); 
		}

		public void FinishActivity() 
		{		
		}

		/// <summary>
		/// Converts pixels to dp by dividing by the display density: 1080 by 1920 px at density 3.0
		/// gives 360 by 640 dp.
		/// </summary>
		public void GetMetrics() 
		{
			var metrics = this.WindowManager.DefaultDisplay;
			var mtr = new global::Android.Util.DisplayMetrics();
			metrics.GetMetrics(mtr);

			this.activityDensity = this.Resources.DisplayMetrics.Density;
			this.activityHeightDp = mtr.HeightPixels / this.activityDensity;
			this.activityHeightPx = mtr.HeightPixels;
			this.activityWidthDp = mtr.WidthPixels / this.activityDensity;
			this.activityWidthPx = mtr.WidthPixels;
		}

		public void SessionReset() 
		{
		}

		public void SessionResetVouchers() 
		{
		}

		public void ShowBlockingDialog(string msg) 
		{
		}

		public void HideBlockingDialog() 
		{
		}

		public void ShowBlockWarningDialog(string msg) 
		{
		}

		public void RefreshView() 
		{
		}

		#endregion
	}
}
