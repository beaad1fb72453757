/*
 * Hosts one tab's list inside a gesture-detecting scroll view, and saves enough of its
 * TabNodeGroup in the state Bundle to rebuild the group after the fragment is recreated. On a
 * fresh create, OnCreateView builds a ListFragment_v2 from the group's nodes, adds it as a child
 * fragment inside the scroll view and records it in the host activity's dictionary under a tag
 * built from the tab index. On a restore it only rebuilds the group from the Bundle and the node
 * store. OnAttach must run before OnCreateView so that baseActivity is set.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Util;
using System.Collections.Generic;
using Android.Support.V4.View;
using System.Linq;
using Android.Support.V4.App;
using System.Text;
using Android.Support.V7.Widget;
using Core;

namespace Core
{
	public class ScrollViewFragment_v2 : Android.Support.V4.App.Fragment {
		private CoreApplication app;
		private Base_ActionBarActivity baseActivity;
		public TabNodeGroup tabNodeGroup;

		/// <summary>
		/// Stays -1 until the two-argument constructor or a restored Bundle sets it; it forms the
		/// child fragment tag.
		/// </summary>
		public int tabIndex = -1;
		public string tabNodeGroupID = String.Empty;

		private List<Tuple<INode, int, int>> listRowAdjacentNodes;
		private List<RowFragment_v2> listCycleHireRowFragment;
		private List<string> listRowFragmentTagNames;

		/// <summary>
		/// Android recreates fragments through this constructor, so in that case the fields are
		/// filled from the Bundle in OnCreateView.
		/// </summary>
		public ScrollViewFragment_v2() {}

		public ScrollViewFragment_v2(TabNodeGroup tabNodeGroup, int tabIndex) {
			this.tabNodeGroup = tabNodeGroup;
			this.tabIndex = tabIndex;
		}

		/// <summary>
		/// These keys must match the ones read in OnCreateView; the group's Nodes are not saved,
		/// because RestoreTabNodeGroup reloads them from the node store by ID.
		/// </summary>
		public override void OnSaveInstanceState(Bundle savedInstanceState) {			
			savedInstanceState.PutInt ("TabIndex", this.tabIndex);
			savedInstanceState.PutString ("TabNodeGroupID", tabNodeGroup.ID);
			savedInstanceState.PutString ("TabNodeGroupName", tabNodeGroup.Name);
			savedInstanceState.PutString ("TabNodeGroupAliasUri", tabNodeGroup.AliasUri);
			savedInstanceState.PutInt ("TabNodeGroupSortOrder", tabNodeGroup.SortOrder);
			savedInstanceState.PutStringArrayList ("ListRowFragmentTagNames", listRowFragmentTagNames);

			base.OnSaveInstanceState (savedInstanceState);
		}

		public override void OnAttach(Context context)
		{
			base.OnAttach(context);
			// The cast expects the host to be a Base_ActionBarActivity, whose dictionary
			// OnCreateView writes to.
			baseActivity = (Base_ActionBarActivity)context;
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container,
			Bundle savedInstanceState)
		{
			app = ((CoreApplication)Activity.Application);

			// check incase the app got destroyed and was being rebuilt
			if (savedInstanceState != null) {
				this.tabIndex = savedInstanceState.GetInt ("TabIndex");
				this.tabNodeGroup = RestoreTabNodeGroup (savedInstanceState.GetString ("TabNodeGroupID"), 
					savedInstanceState.GetString ("TabNodeGroupName"), savedInstanceState.GetString ("TabNodeGroupAliasUri"), 
					savedInstanceState.GetInt ("TabNodeGroupSortOrder"));
			}

			GestureScrollView_v2 scrollView = inflater.Inflate (Resource.Layout.Scroller, container, false) as GestureScrollView_v2;
			scrollView.detectGestures = true;

			// The child list is added only on a fresh start, since on restore the child fragment
			// manager brings the earlier child back; for example, tabIndex 2 gives the tag
			// tabListFragment_2.
			if (savedInstanceState == null) {
				string strTag = "tabListFragment_" + tabIndex.ToString ();
				ListFragment_v2 tabListFragment = new ListFragment_v2 (tabNodeGroup.ID, tabNodeGroup.Nodes, 
					false, true, tabNodeGroup.AliasUri);
				Android.Support.V4.App.FragmentTransaction fragmentTransaction = ChildFragmentManager.BeginTransaction ();
				fragmentTransaction.Add (scrollView.Id, tabListFragment,
					"tabListFragment_" + tabIndex.ToString ());
				fragmentTransaction.Commit ();
				baseActivity.dictActivityTabListFragments [strTag] = tabListFragment;
			}

			return scrollView;		
		}

		/// <summary>
		/// Rebuilds a group from the saved scalar fields and pulls its Node and child Nodes from
		/// app.NodeStore by ID, so app must already be set, as OnCreateView does first.
		/// </summary>
		public TabNodeGroup RestoreTabNodeGroup(string tabNodeGroupID, string tabNodeGroupName, string tabNodeGroupAliasUri, int tabNodeGroupSortOrder) {
			TabNodeGroup tabNodeGroup = new TabNodeGroup () {
				ID = tabNodeGroupID,
				Name = tabNodeGroupName,
				SortOrder = tabNodeGroupSortOrder,
				AliasUri = tabNodeGroupAliasUri,
				Node = app.NodeStore.NodeWithID (tabNodeGroupID),
				Nodes = app.NodeStore.Children (tabNodeGroupID).ToList ()
			};

			return tabNodeGroup;
		}
	}
}
