/*
 * Shows a row of tabs over a ViewPager, with one tab and one page for each entry in the host
 * activity's listTabNodeGroups, and colours the selected-tab indicator from node tags. OnAttach
 * stores the host activity, and OnCreateView builds the tabs, adapter and pager from that
 * activity's list, so the list needs at least one group. The adapter, TabLayout, host activity and
 * group border colour live in static fields so the nested tab listener can reach them. The
 * lifecycle methods rebind or clear those fields only when they belong to this instance.
 */
using System;
using Android.App;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using ZXing.Mobile;
using Android.Support.Design.Widget;
using Android.Graphics;
using Android.Content;
using Android.Content.Res;
using Android.Widget;
using Android.Media;
using Android.Runtime;


namespace Core
{
	public class TabListFragment_v2 : Android.Support.V4.App.Fragment
	{
		public CoreApplication app;
		public View tabListFragmentView;
		public static PagerAdapter_v2 adapter;
		public static TabLayout tabLayout;
		public static Base_ActionBarActivity staticActivity;
		/// <summary>
		/// Group-level fallback indicator colour, read in OnCreateView from the parent node's
		/// "Style.Cell.BorderColor.Active" tag. It is overwritten only when that tag is present.
		/// </summary>
		public static string tabGroupSelectedBorderColor = String.Empty;
		internal ABS_Browser_Activity activity;

		public TabListFragment_v2 ()
		{
		}

		public override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			base.OnCreateView (inflater, container, savedInstanceState);

			app = (CoreApplication)this.Context.ApplicationContext;

			tabListFragmentView = inflater.Inflate (Resource.Layout.TabLayout_Id, container, false);
			tabLayout = tabListFragmentView.FindViewById<TabLayout> (Resource.Id.tabLayout);

			activity.listTabNodeGroups.ForEach (item => {
				tabLayout.AddTab(tabLayout.NewTab());
			});

			tabLayout.TabGravity = TabLayout.GravityFill;

			// Group-level style tags are read from the parent of the first group's node, so an
			// empty listTabNodeGroups fails here at index 0.
			var pureTabNode = app.NodeStore.NodeWithID (activity.listTabNodeGroups [0].Node.ParentID);
			if (pureTabNode.HasTags ()) {

				// Tab.Layout.BorderWidth
				if (pureTabNode.Tags.ContainsKey ("Style.Cell.BorderWidth")) {
					var tabLayoutBorderWidth = 0;
					// A non-numeric width is ignored, and the default indicator height stays.
					if (int.TryParse (pureTabNode.Tags ["Style.Cell.BorderWidth"], out tabLayoutBorderWidth)) {
						tabLayout.SetSelectedTabIndicatorHeight (tabLayoutBorderWidth);
					}
				}

				// Tab.Layout.BorderColour
				if (pureTabNode.Tags.ContainsKey ("Style.Cell.BorderColor.Active")) {
					tabGroupSelectedBorderColor = pureTabNode.Tags ["Style.Cell.BorderColor.Active"];
				}

			}
			// Indicator colour comes first from the first tab's own node tag, then from the
			// group-level colour, then defaults to black. OnTabSelected applies the same order to
			// whichever tab becomes selected.
			if (activity.listTabNodeGroups [0].Node.HasTags () && TabListFragment_v2.staticActivity.listTabNodeGroups [0].Node.Tags.ContainsKey ("Style.Cell.BorderColor.Active")) {
				string colour = activity.listTabNodeGroups [0].Node.Tags ["Style.Cell.BorderColor.Active"];
				tabLayout.SetSelectedTabIndicatorColor ((int)Color.ParseColor (colour));
			} else if (!String.IsNullOrEmpty (tabGroupSelectedBorderColor)) {
				tabLayout.SetSelectedTabIndicatorColor ((int)Color.ParseColor (tabGroupSelectedBorderColor));
			} else {
				tabLayout.SetSelectedTabIndicatorColor ((int)Color.Black);
			}


			var viewPager = tabListFragmentView.FindViewById<Android.Support.V4.View.ViewPager> (Resource.Id.viewpager);

			adapter = new PagerAdapter_v2 (this.FragmentManager, activity.listTabNodeGroups, this.activity);

			viewPager.Adapter = adapter;
			// Keeps two pages alive on each side of the current one, so neighbouring tabs are not
			// rebuilt on every swipe.
			viewPager.OffscreenPageLimit = 2;
			// Swiping the pager moves the tab selection, and the listener below moves the pager
			// when a tab is tapped. Both are needed to keep the two in step.
			viewPager.AddOnPageChangeListener (new TabLayout.TabLayoutOnPageChangeListener (tabLayout));

			tabLayout.SetOnTabSelectedListener (new OnTabSelectedListener (viewPager));

			for (int i = 0; i < tabLayout.TabCount; i++) {

				TabLayout.Tab tab = tabLayout.GetTabAt (i);

				tab.SetCustomView (adapter.GetTabView (i, activity.listTabNodeGroups [i]));
			}

			return tabListFragmentView;
		}

		/// <summary>
		/// Refreshes every tab title from the node store. A node whose name starts with
		/// "javascript:" is evaluated, and the resulting node's Name is shown instead. The text
		/// assignment is posted to the UI thread. The method does nothing until the adapter has tab
		/// text views.
		/// </summary>
		public void UpdateTabTextViews ()
		{

			if (adapter != null && adapter.listTabTextViews != null && adapter.listTabTextViews.Count > 0) {

				adapter.listTabTextViews.ForEach (tabTextView => {
					var node = app.NodeStore.NodeWithID (tabTextView.nodeID);

					var tabTitle = node.Name;

					if (node.Name.StartsWith ("javascript:")) {
						var script = Utilities.EvaluateNodeJavascript (app, node, null);
						tabTitle = script.Name;
					}

					((Activity)activity).RunOnUiThread (() => {
						tabTextView.textView.Text = tabTitle;
					});

				});
			}
		}

		public override void OnAttach (Context context)
		{
			base.OnAttach (context);
			activity = (ABS_Browser_Activity)context;
			TabListFragment_v2.staticActivity = activity;
		}

		public override void OnResume ()
		{
			base.OnResume ();
			// The static fields may point at another instance's views, so they are pointed back at
			// this view's tab layout and pager adapter.
			if (tabListFragmentView != null) {
				tabLayout = tabListFragmentView.FindViewById<TabLayout> (Resource.Id.tabLayout);
				adapter = (PagerAdapter_v2)tabListFragmentView.FindViewById<Android.Support.V4.View.ViewPager> (Resource.Id.viewpager).Adapter;
			}
			TabListFragment_v2.staticActivity = activity;
		}

		public override void OnDestroyView ()
		{
			// The statics are cleared only if they still reference this view's TabLayout, so
			// destroying one instance does not wipe another's references.
			if (tabListFragmentView != null && tabLayout == tabListFragmentView.FindViewById<TabLayout> (Resource.Id.tabLayout)) {
				tabLayout = null;
				adapter = null;
			}
			tabListFragmentView = null;
			base.OnDestroyView ();
		}

		public override void OnDetach ()
		{
			if (TabListFragment_v2.staticActivity == activity) {
				TabListFragment_v2.staticActivity = null;
			}
			base.OnDetach ();
		}

		/// <summary>
		/// Drives the pager and the indicator colour from the tapped tab. It reads the static
		/// fields rather than holding the fragment.
		/// </summary>
		public class OnTabSelectedListener : Java.Lang.Object, TabLayout.IOnTabSelectedListener
		{
			Android.Support.V4.View.ViewPager viewPager;

			public OnTabSelectedListener (Android.Support.V4.View.ViewPager viewPager)
			{
				this.viewPager = viewPager;
			}

			public void OnTabSelected (TabLayout.Tab tab)
			{
				viewPager.SetCurrentItem (tab.Position, true);
				TabListFragment_v2.adapter.UpdateSelectedTabViewTextColour (tab.Position);

				// Tab.Layout.BorderColour
				if (TabListFragment_v2.staticActivity.listTabNodeGroups [tab.Position].Node.HasTags () && TabListFragment_v2.staticActivity.listTabNodeGroups [tab.Position].Node.Tags.ContainsKey ("Style.Cell.BorderColor.Active")) {
					var colour = TabListFragment_v2.staticActivity.listTabNodeGroups [tab.Position].Node.Tags ["Style.Cell.BorderColor.Active"];
					TabListFragment_v2.tabLayout.SetSelectedTabIndicatorColor((int)Color.ParseColor(colour));
				}else if (!String.IsNullOrEmpty(TabListFragment_v2.tabGroupSelectedBorderColor)) {
					TabListFragment_v2.tabLayout.SetSelectedTabIndicatorColor((int)Color.ParseColor(TabListFragment_v2.tabGroupSelectedBorderColor));
				} else {
					TabListFragment_v2.tabLayout.SetSelectedTabIndicatorColor((int)Color.Black);
				}

			}

			public void OnTabUnselected (TabLayout.Tab tab)
			{

			}

			public void OnTabReselected (TabLayout.Tab tab)
			{

			}
		}
	}
}
