/*
 * Renders the activity's root node and its children as child fragments inside a flow layout within
 * an endless scroll view. On first creation, PopulateListsAndAddFragments builds views for the
 * parent node, filters and expands activity.listChildren into listChildNodeData, turns those nodes
 * into fragments through ReturnChildNodeDataViews, and wraps width-tagged fragments in fabricated
 * row fragments. It adds everything in one child-fragment transaction. Later, UpdateViewData
 * compares a rebuilt node list with the existing fragments, RefreshIterators regenerates
 * voucher-iterator output, and reaching the bottom of the scroll pages in nodes that follow
 * paging-break nodes. These paths share listChildNodeData, listChildNodeDataViews,
 * listRowAdjacentViews and activity.collapseGroupState, and a footer bucket bar is built and
 * refreshed alongside them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Timers;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Hardware.Camera2;
using Android.Locations;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Util;
using Android.Views;
using Android.Widget;
using Core.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Android.Views.ViewGroup;
using AlertDialog = Android.Support.V7.App.AlertDialog;
using FragmentTransaction = Android.Support.V4.App.FragmentTransaction;
using View = Android.Views.View;

namespace Core
{
	/// <summary>
	/// Implements EndlessScrollView.ScrollViewListener so that OnScrollChanged receives scroll
	/// events once OnCreateView registers this fragment with the scroll view. Most members read
	/// both activity and app, so they require OnAttach and OnCreateView to have run first.
	/// </summary>
	public class CoreListFragment : Android.Support.V4.App.Fragment, EndlessScrollView.ScrollViewListener
	{
		/// <summary>
		/// Assigned in OnCreateView from the activity's Application, so it is null during OnAttach
		/// and OnCreate.
		/// </summary>
		public CoreApplication app;
		/// <summary>
		/// Set by OnAttach; the cast there fails for any host activity that is not an
		/// ABS_Browser_Activity.
		/// </summary>
		internal ABS_Browser_Activity activity;

		/// <summary>
		/// Used as the starting suffix number for voucher iterator output. It is passed by value,
		/// so the increments inside ProcessVoucherIterators never write back, and every call starts
		/// numbering from this field's value.
		/// </summary>
		public int iteratorIndex = 1;

		public EndlessScrollView scrollView = null;
		public FlowLayout flowLayoutView = null;

		public LinearLayout layoutFooter = null;
		public LinearLayout layoutPinToTopRow = null;
		public RelativeLayout layoutBucketBar = null;
		public RelativeLayout layoutDisabledBucketBar = null;
		public Button btnBucket = null;
		public Button btnBucketDisabledInfo = null;

		public View listFragmentView;
		public List<Browser_Base_Fragment> listParentNodeDataViews;

		/// <summary>
		/// The filtered, expanded and ordered node list that the fragments are built from; the pin
		/// lists below hold subsets of it and are rebuilt by ProcessNodesToPinToTop and
		/// ProcessNodesToPinToBottom.
		/// </summary>
		public List<INode> listChildNodeData;
		public List<INode> listChildNodeDataToPinToBottom;
		public List<INode> listChildNodeDataToPinToTop;

		/// <summary>
		/// Holds both individual node fragments and the fabricated row fragments appended by
		/// ProcessAdjacentViewsIntoRows. listRowAdjacentViews is replaced on every call of that
		/// method, so it only describes the batch processed most recently.
		/// </summary>
		public List<Browser_Base_Fragment> listChildNodeDataViews;
		public List<RowAdjacentView> listRowAdjacentViews;

		/// <summary>
		/// Created once in SetUpTimerReevaluateChildren, restarted by ReevaluateChildContent, and
		/// stopped and disposed in OnDestroy.
		/// </summary>
		public Timer timerReevaluateChildren;

		/// <summary>
		/// Node ID of the image picker whose camera or gallery result is expected; OnActivityResult
		/// builds that fragment's tag from it.
		/// </summary>
		public string activeFormImagePickerFragmentID = string.Empty;

		// Collapsing content
		List<CollapseItem> listDefaultVisibleItems = new List<CollapseItem>();
		/// <summary>
		/// Filled by ProcessCollapseSets. Items in the visible list are shown when their set's
		/// state in activity.collapseGroupState is true, and items in the hidden list are shown
		/// when it is false.
		/// </summary>
		List<CollapseItem> listDefaultHiddenItems = new List<CollapseItem>();

		// Paging
		List<KeyValuePair<string, int>> listPagingBreaks = new List<KeyValuePair<string, int>>();

		/// <summary>
		/// Parameterless public constructor, which the Android fragment manager needs in order to
		/// re-create the fragment.
		/// </summary>
		public CoreListFragment()
		{ }

		#region Activity/fragment UI lifecycle
		public override void OnAttach(Activity _activity)
		{
			base.OnAttach(_activity);
			// The cast is kept so the rest of the class can use the browser activity's node tree,
			// flags and views directly.
			activity = (ABS_Browser_Activity)_activity;
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			// The inflated view is kept in listFragmentView so that OnScrollChanged can look the
			// scroll view up again later.
			app = ((CoreApplication)activity.Application);
			listFragmentView = inflater.Inflate(Resource.Layout.Core_ListFragment, container, false);

			scrollView = listFragmentView.FindViewById<EndlessScrollView>(Resource.Id.scrollView);
			flowLayoutView = listFragmentView.FindViewById<FlowLayout>(Resource.Id.flowLayout);

			// Assign for pagination
			scrollView.setOnScrollViewListener(this);

			// With disableScrolling set, the EndlessScrollView is told not to scroll; the
			// pagination listener is still attached.
			if (activity.disableScrolling)
			{
				scrollView.scrollable = false;
			}

			return listFragmentView;
		}

		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			base.OnActivityCreated(savedInstanceState);

			// Lists and fragments are built only on a fresh creation. When saved state exists,
			// this method builds no lists; the child fragment manager is left to restore its own
			// fragments.
			if (savedInstanceState == null)
				PopulateListsAndAddFragments();

			activity.activityCreated = true;

			if (!activity.activityUpdatingDisabled)
				CheckNodeCacheExpires();

			// The bucket bar is built only when the app allows the built-in bar and the page has a
			// bucket. With HideBucketWhenEmpty set, it is shown only if app.Buckets holds a bucket
			// whose ID equals the root's "Bucket.ID" tag and that bucket's Count() is above zero.
			if (!app.HideBuiltInBucketBar)
			{
				if (activity.activityHasBucket)
				{
					SetUpBucketBar();

					if (!app.HideBucketWhenEmpty)
					{
						ShowBucketBar();
					}
					else
					{
						var bucket = app.Buckets.FirstOrDefault(b => b.ID == activity.nodeRoot.Tags["Bucket.ID"]);
						if (bucket != null && bucket.Count() > 0)
						{
							ShowBucketBar();
						}
						else
						{
							HideBucketBar();
						}
					}
				}
			}

			// Position fragment below tab container
			if (activity.activityHasTabContainer)
			{
				// With a tab container, the scroll view is positioned below layoutPinToTopRow in
				// the RelativeLayout, and the tab container is given wrap-content LinearLayout
				// parameters.
				RelativeLayout.LayoutParams flowLayoutEscapeForTabContainerLayoutparams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
				flowLayoutEscapeForTabContainerLayoutparams.AddRule(LayoutRules.Below, Resource.Id.layoutPinToTopRow);
				scrollView.LayoutParameters = flowLayoutEscapeForTabContainerLayoutparams;

				RelativeLayout tabContainer = activity.FindViewById<RelativeLayout>(Resource.Id.tabContainer);
				tabContainer.LayoutParameters = new LinearLayout.LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
			}

			// The timer is created last, after the fragment lists exist, because its Elapsed
			// handler walks listChildNodeDataViews.
			SetUpTimerReevaluateChildren();
		}

		/// <summary>
		/// Creates the re-evaluation timer only once. When it fires, it calls UpdateContent with
		/// each fragment's own node for every fragment whose node type starts with
		/// "Node.FormControls", then stops itself. System.Timers.Timer raises Elapsed on a
		/// thread-pool thread unless a SynchronizingObject is set, so these UpdateContent calls run
		/// off the UI thread.
		/// </summary>
		public void SetUpTimerReevaluateChildren()
		{
			// Re-evaluate form control nodes 100ms after a re-evaluation has been triggered via ReevaluateChildContent
			if (timerReevaluateChildren == null)
			{
				timerReevaluateChildren = new Timer();
				timerReevaluateChildren.Interval = 100;
				timerReevaluateChildren.Elapsed += delegate
				{
					listChildNodeDataViews.ForEach(delegate (Browser_Base_Fragment fragment) {
						if (fragment.node.Type.StartsWith("Node.FormControls"))
						{
							fragment.UpdateContent(fragment.node);
						}
					});
					// AutoReset defaults to true, so without this Stop the pass would repeat every
					// 100 ms; stopping here makes each Start produce exactly one pass.
					timerReevaluateChildren.Stop();
				};
			}
		}
		#endregion

		#region Data Lists + Fragment lifecycle
		/// <summary>
		/// Resets only the parent views, child nodes and child views; the pin lists, row list,
		/// collapse lists and paging breaks are rebuilt or kept elsewhere.
		/// </summary>
		public void InitialiseDataLists()
		{
			// Parent node data views
			listParentNodeDataViews = new List<Browser_Base_Fragment>();

			// Child node data
			listChildNodeData = new List<INode>();

			// Child data views
			listChildNodeDataViews = new List<Browser_Base_Fragment>();
		}

		/// <summary>
		/// The order of the steps matters. ChildNodeFirstPass must record collapse defaults before
		/// ProcessCollapseSets reads activity.collapseGroupState. The pin lists must exist before
		/// the add loop reads their Count. Row grouping must run before the loop so that row
		/// members can be skipped. Everything, including show/hide, goes into a single transaction.
		/// </summary>
		public void PopulateListsAndAddFragments()
		{
			InitialiseDataLists();

			FragmentTransaction fragmentTransaction = base.ChildFragmentManager.BeginTransaction();

			// Get views for parent node
			listParentNodeDataViews = ReturnParentNodeDataViews(activity.nodeRoot);
			listParentNodeDataViews.ForEach(delegate (Browser_Base_Fragment childFragment) 
			{
				// Parent-node views are added first, so they sit above every child fragment in the
				// flow layout.
				fragmentTransaction.Add(this.flowLayoutView.Id, (Android.Support.V4.App.Fragment)childFragment, childFragment.tagName);
			});

			// Populate list of child nodes while handling iterators
			ChildNodeFirstPass();
			PopulateListChildNodeData();

			// Set nodes to pin to top or bottom if they exist
			ProcessNodesToPinToTop();
			ProcessNodesToPinToBottom();

			// Get views for child nodes
			listChildNodeDataViews = ReturnChildNodeDataViews(listChildNodeData);
			// Row fragments are appended to the end of the list, and listRowAdjacentViews is
			// rebuilt. The loop below skips fragments that belong to a row, because the row
			// fragment hosts them instead of the flow layout.
			listChildNodeDataViews = ProcessAdjacentViewsIntoRows(listChildNodeDataViews);
			// Add fragments for child nodes unless hidden
			bool isPinnedToTop = false;
			// These two flags are captured by the lambdas below and shared across all fragments.
			// With one pin node, IDs must match exactly. With several, a fragment qualifies when
			// its ID contains a pin node's ID, and only the first qualifying fragment in list
			// order gets the flag.
			bool isPinnedToBottom = false;
			listChildNodeDataViews.ForEach(delegate (Browser_Base_Fragment childFragment) 
			{
				bool isRowChildItem = FragmentIsRowChildItem(listRowAdjacentViews, childFragment);
				if (!isRowChildItem)
				{
					if (listChildNodeDataToPinToTop.Count > 0)
					{
						listChildNodeDataToPinToTop.ForEach(delegate (INode nodeToPin) {
							var fragmentNodeID = childFragment.node.ID;
							if (listChildNodeDataToPinToTop.Count == 1)
							{
								if (fragmentNodeID == nodeToPin.ID)
								{
									childFragment.isPinnedToTop = true;
								}
							}
							else
							{
								if (fragmentNodeID.Contains(nodeToPin.ID))
								{
									// Prevents setting flag on other nodes
									if (!isPinnedToTop)
									{
										childFragment.isPinnedToTop = true;
									}
									isPinnedToTop = true;
								}
							}
						});
					}
					if (listChildNodeDataToPinToBottom.Count > 0)
					{
						listChildNodeDataToPinToBottom.ForEach(delegate (INode nodeToPin) {
							var fragmentNodeID = childFragment.node.ID;
							if (listChildNodeDataToPinToBottom.Count == 1)
							{
								if (fragmentNodeID == nodeToPin.ID)
								{
									childFragment.isPinnedToBottom = true;
								}
							}
							else
							{
								if (fragmentNodeID.Contains(nodeToPin.ID))
								{
									// Prevents setting flag on other nodes
									if (!isPinnedToBottom)
									{
										childFragment.isPinnedToBottom = true;
									}
									isPinnedToBottom = true;
								}
							}
						});
					}
					// Pinned fragments are still added to the flow layout here;
					// OnMeasuredPinToTopHeight and OnMeasuredPinToBottomHeight later move their
					// views into the pin row or the footer.
					fragmentTransaction.Add(this.flowLayoutView.Id, (Android.Support.V4.App.Fragment)childFragment, childFragment.tagName);
				}
			});

			// Do visibility, and show/hide for collapsed child groups (won't animate because no transaction is committed above)
			ProcessCollapseSets(listChildNodeData);
			// For a set whose state is true, default-visible members are shown; for a state of
			// false they are hidden. Default-hidden members are handled the other way round in the
			// next loop. Members whose SetID has no entry in collapseGroupState are left as added.
			// Because the commit comes after the adds, the first display already reflects the
			// collapse state.
			foreach (CollapseItem defaultVisibleItem in this.listDefaultVisibleItems)
			{
				var fragment = listChildNodeDataViews.FirstOrDefault(frag => frag.node.ID == defaultVisibleItem.NodeID);
				if (activity.collapseGroupState.ContainsKey(defaultVisibleItem.SetID))
				{
					if (activity.collapseGroupState[defaultVisibleItem.SetID])
					{
						fragmentTransaction.Show(fragment);
					}
					else
					{
						fragmentTransaction.Hide(fragment);
					}
				}
			}
			foreach (CollapseItem defaultHiddenItem in this.listDefaultHiddenItems)
			{
				var fragment = listChildNodeDataViews.FirstOrDefault(frag => frag.node.ID == defaultHiddenItem.NodeID);
				if (activity.collapseGroupState.ContainsKey(defaultHiddenItem.SetID))
				{
					if (!activity.collapseGroupState[defaultHiddenItem.SetID])
					{
						fragmentTransaction.Show(fragment);
					}
					else
					{
						fragmentTransaction.Hide(fragment);
					}
				}
			}

			if (fragmentTransaction != null)
			{
				// CommitAllowingStateLoss lets the commit go through even after the activity has
				// saved its state, accepting that this change may be missing from that saved
				// state.
				fragmentTransaction.CommitAllowingStateLoss();
			}
		}

		/// <summary>
		/// Rebuilds both collapse lists from scratch. Only nodes that carry both a SetID and a Type
		/// tag are classified; Type values other than "hybrid" or "child" are ignored. For
		/// "hybrid", an InvertState tag sends the node to the hidden list, otherwise to the visible
		/// list.
		/// </summary>
		public void ProcessCollapseSets(List<INode> _listChildNodeData)
		{
			listDefaultVisibleItems.Clear();
			listDefaultHiddenItems.Clear();
			foreach (INode childNode in _listChildNodeData)
			{
				if (childNode.Type == "Node.Link")
				{
					Console.WriteLine(childNode.ID);
				}
				if (childNode.HasTags() && childNode.HasTag("Style.Cell.Collapse.SetID") && childNode.HasTag("Style.Cell.Collapse.Type") && childNode.HasTag("Style.Cell.Collapse.Type"))
				{
					if (childNode.Tags["Style.Cell.Collapse.Type"] == "hybrid")
					{
						if (childNode.HasTag("Style.Cell.Collapse.InvertState"))
						{
							CollapseItem hiddenItem = new CollapseItem {NodeID = childNode.ID, SetID = childNode.Tags["Style.Cell.Collapse.SetID"], Type = childNode.Tags["Style.Cell.Collapse.Type"]};
							this.listDefaultHiddenItems.Add(hiddenItem);
						}
						else
						{
							CollapseItem visibleItem = new CollapseItem {NodeID = childNode.ID, SetID = childNode.Tags["Style.Cell.Collapse.SetID"], Type = childNode.Tags["Style.Cell.Collapse.Type"]};
							this.listDefaultVisibleItems.Add(visibleItem);
						}
					}
					else if (childNode.Tags["Style.Cell.Collapse.Type"] == "child")
					{
						// For "child" nodes, the presence of a DefaultState tag decides the list,
						// not its value. A tag of "0" still lands in the visible list, while
						// ChildNodeFirstPass stores false for that set, so the node starts hidden.
						if (childNode.HasTag("Style.Cell.Collapse.DefaultState"))
						{
							CollapseItem visibleItem = new CollapseItem {NodeID = childNode.ID, SetID = childNode.Tags["Style.Cell.Collapse.SetID"], Type = childNode.Tags["Style.Cell.Collapse.Type"]};
							this.listDefaultVisibleItems.Add(visibleItem);
						}
						else
						{
							CollapseItem hiddenItem = new CollapseItem {NodeID = childNode.ID, SetID = childNode.Tags["Style.Cell.Collapse.SetID"], Type = childNode.Tags["Style.Cell.Collapse.Type"]};
							this.listDefaultHiddenItems.Add(hiddenItem);
						}
					}
				}
			}
		}

		/// <summary>
		/// Applies the state-true layout for one set with fade animations: default-visible members
		/// are shown and default-hidden members hidden. It does not write
		/// activity.collapseGroupState, so later rebuilds use whatever that dictionary holds.
		/// </summary>
		public void ShowDefaultVisibleItems(string setID)
		{
			FragmentTransaction fragmentTransaction = base.ChildFragmentManager.BeginTransaction();
			fragmentTransaction.SetCustomAnimations(Resource.Animation.fadein, Resource.Animation.fadeout);
			foreach (CollapseItem item in listDefaultVisibleItems)
			{
				if (item.SetID == setID)
				{
					var fragment = listChildNodeDataViews.FirstOrDefault(frag => frag.node.ID == item.NodeID);
					if (fragment != null)
					{
						fragmentTransaction.Show(fragment);
					}
				}
			}
			foreach (CollapseItem item in listDefaultHiddenItems)
			{
				if (item.SetID == setID)
				{
					var fragment = listChildNodeDataViews.FirstOrDefault(frag => frag.node.ID == item.NodeID);
					if (fragment != null)
					{
						fragmentTransaction.Hide(fragment);
					}
				}
			}
			fragmentTransaction.CommitAllowingStateLoss();
		}

		/// <summary>
		/// Mirror of ShowDefaultVisibleItems for the state-false layout: default-visible members of
		/// the set fade out and default-hidden members fade in, in one committed transaction.
		/// </summary>
		public void HideDefaultVisibleItems(string setID)
		{
			FragmentTransaction fragmentTransaction = base.ChildFragmentManager.BeginTransaction();
			fragmentTransaction.SetCustomAnimations(Resource.Animation.fadein, Resource.Animation.fadeout);
			foreach (CollapseItem item in listDefaultVisibleItems)
			{
				if (item.SetID == setID)
				{
					var fragment = listChildNodeDataViews.FirstOrDefault(frag => frag.node.ID == item.NodeID);
					if (fragment != null)
					{
						fragmentTransaction.Hide(fragment);
					}
				}
			}
			foreach (CollapseItem item in this.listDefaultHiddenItems)
			{
				if (item.SetID == setID)
				{
					var fragment = listChildNodeDataViews.FirstOrDefault(frag => frag.node.ID == item.NodeID);
					if (fragment != null)
					{
						fragmentTransaction.Show(fragment);
					}
				}
			}
			fragmentTransaction.CommitAllowingStateLoss();
		}

		/// <summary>
		/// Collects children tagged "Style.Cell.PinToTop" and, if there are any, makes the
		/// activity's layoutPinToTopRow visible. The row is looked up on the activity's view tree,
		/// not on this fragment's view.
		/// </summary>
		public void ProcessNodesToPinToTop()
		{
			// Create list of child nodes that have "PinToTop" tags
			listChildNodeDataToPinToTop = new List<INode>();
			listChildNodeData.ForEach(delegate (INode childNode)
			{
				if (childNode.Tags != null && childNode.Tags.ContainsKey("Style.Cell.PinToTop"))
				{
					listChildNodeDataToPinToTop.Add(childNode);
				}
			});
			if (listChildNodeDataToPinToTop.Count > 0)
			{
				// Set page layout wrapper view to have visibility
				layoutPinToTopRow = activity.FindViewById<LinearLayout>(Resource.Id.layoutPinToTopRow);
				layoutPinToTopRow.Visibility = ViewStates.Visible;
			}
		}

		/// <summary>
		/// Moves a pinned fragment's view out of its current parent, normally the flow layout, into
		/// layoutPinToTopRow. It then sets that row to full width and to the measured height on the
		/// UI thread. The remove and add run on the calling thread; only the layout-parameter
		/// change is posted.
		/// </summary>
		public void OnMeasuredPinToTopHeight(int height, Browser_Base_Fragment fragToPin)
		{
			try
			{
				ViewGroup tempParent = (ViewGroup)fragToPin.fragmentView.Parent;

				// Add to layout
				if (tempParent != null && fragToPin != null)
				{
					// Remove from flowlayout
					tempParent.RemoveView(fragToPin.fragmentView);

					layoutPinToTopRow.AddView(fragToPin.fragmentView);
					activity.RunOnUiThread(delegate {
						// Set measured layout height
						RelativeLayout.LayoutParams layoutPinToTopRowParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, height);
						layoutPinToTopRow.LayoutParameters = layoutPinToTopRowParams;
						layoutPinToTopRow.RequestLayout();
					});
				}
			}
			catch // Toast debug measurements if required
			{
				// Any exception during the move ends up here, and a short toast shows the height
				// that was passed in.
				activity.RunOnUiThread(() => Toast.MakeText(activity, "Pinned to top height: " + height.ToString(), ToastLength.Short).Show());
			}
		}

		public void ProcessNodesToPinToBottom()
		{
			// Create list of child nodes that have "PinToBottom" tags
			listChildNodeDataToPinToBottom = new List<INode>();
			listChildNodeData.ForEach(delegate (INode childNode)
			{
				if (childNode.Tags != null && childNode.Tags.ContainsKey("Style.Cell.PinToBottom"))
				{
					listChildNodeDataToPinToBottom.Add(childNode);
				}
			});
			if (listChildNodeDataToPinToBottom.Count > 0)
			{
				// Set page layout wrapper view to have visibility
				layoutFooter = activity.FindViewById<LinearLayout>(Resource.Id.layoutFooter);
				layoutFooter.Visibility = ViewStates.Visible;
			}
		}

		/// <summary>
		/// Same move as the top version, but into layoutFooter, aligned to the parent's bottom at
		/// the measured height. SetUpBucketBar adds the bucket bar to this same footer, so both
		/// share one container and its height. Exceptions are ignored.
		/// </summary>
		public void OnMeasuredPinToBottomHeight(int height, Browser_Base_Fragment fragToPin)
		{
			try
			{
				ViewGroup tempParent = (ViewGroup)fragToPin.fragmentView.Parent;

				// Add to layout
				if (tempParent != null)
				{
					// Remove from flowlayout
					tempParent.RemoveView(fragToPin.fragmentView);

					layoutFooter.AddView(fragToPin.fragmentView);

					activity.RunOnUiThread(delegate {
						// Set measured layout height
						RelativeLayout.LayoutParams layoutFooterParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, height);
						layoutFooterParams.AddRule(LayoutRules.AlignParentBottom);
						layoutFooter.LayoutParameters = layoutFooterParams;
						layoutFooter.RequestLayout();
					});
				}
			}
			catch { }
		}

		/// <summary>
		/// Reports whether a fragment's node ID appears among the current row members. It is a
		/// linear scan, and a null row list counts as no membership.
		/// </summary>
		static bool FragmentIsRowChildItem(List<RowAdjacentView> listRowAdjacentView, Browser_Base_Fragment fragment)
		{
			if (listRowAdjacentView != null)
			{
				for (int i = 0; i < listRowAdjacentView.Count; i++)
				{
					if (listRowAdjacentView[i].NodeID == fragment.node.ID)
						return true;
				}

				return false;
			}
			else
			{
				return false;
			}
		}
		#endregion

		#region Cache validity
		public void CheckNodeCacheExpires()
		{
			// If the node hasn't been populated don't render anything, this should only happen in the case where consumer is trying to save always for offline and the nodes have expired
			if (activity == null || activity.nodeRoot == null)
				return;

			if (activity.nodeRoot.CacheExpires != DateTime.MinValue)
			{
				if (DateTime.UtcNow.CompareTo(activity.nodeRoot.CacheExpires) == 1)
				{
					return;
				}
			}
		}
		#endregion

		#region Android events
		/// <summary>
		/// Every resume ensures that app.Buckets holds a bucket for the root's "Bucket.ID" tag,
		/// creating one named from "Bucket.Name" when none exists. After that, the bar's labels are
		/// refreshed and the HideBucketWhenEmpty rule is applied. This also fills in labels that
		/// SetUpBucketBar left empty when no bucket existed yet.
		/// </summary>
		public override void OnResume()
		{
			base.OnResume();

			if (!app.HideBuiltInBucketBar)
			{
				if (activity.activityHasBucket)
				{
					var bucket = app.Buckets.FirstOrDefault(b => b.ID == activity.nodeRoot.Tags["Bucket.ID"]);
					if (bucket == null)
					{
						var addedBucketID = activity.nodeRoot.Tags["Bucket.ID"];
						var addedBucketName = activity.nodeRoot.Tags["Bucket.Name"];
						var bucketToAdd = new Bucket(addedBucketName, addedBucketID);
						app.Buckets.Add(bucketToAdd);
						bucket = bucketToAdd;
					}

					RefreshBucketBar();

					if (!app.HideBucketWhenEmpty)
					{
						ShowBucketBar();
					}
					else
					{
						if (bucket.Count() > 0)
						{
							ShowBucketBar();
						}
						else
						{
							HideBucketBar();
						}
					}
				}
			}
		}

		public override void OnPause()
		{
			base.OnPause();
		}

		public override void OnDestroy()
		{
			// The Click handlers are unhooked so the buttons no longer hold references to this
			// fragment. The timer is stopped and disposed so no pending Elapsed pass touches
			// destroyed fragments.
			base.OnDestroy();

			if (btnBucketDisabledInfo != null)
			{
				btnBucketDisabledInfo.Click -= btnBucketDisabledInfo_Click;
			}
			if (btnBucket != null)
			{
				btnBucket.Click -= btnBucket_Click;
			}
			if (timerReevaluateChildren != null)
			{
				timerReevaluateChildren.Stop();
				timerReevaluateChildren.Dispose();
			}
		}
		#endregion

		#region Child Node Processing
		/// <summary>
		/// Seeds activity.collapseGroupState with each set's default from
		/// "Style.Cell.Collapse.DefaultState": "1" gives true, and any other value gives false.
		/// Existing entries are never overwritten, so the first node in listChildren order decides
		/// a new set's default, and states already recorded survive rebuilds.
		/// </summary>
		public void ChildNodeFirstPass()
		{
			foreach (INode childNode in activity.listChildren)
			{
				if (childNode.Tags != null)
				{
					if (childNode.Tags.ContainsKey("Style.Cell.Collapse.Type") && childNode.Tags.ContainsKey("Style.Cell.Collapse.SetID") && childNode.Tags.ContainsKey("Style.Cell.Collapse.DefaultState"))
					{
						if (!activity.collapseGroupState.ContainsKey(childNode.Tags["Style.Cell.Collapse.SetID"]))
						{
							bool defaultCollapsedState = false;
							if (childNode.Tags["Style.Cell.Collapse.DefaultState"] == "1")
							{
								defaultCollapsedState = true;
							}
							activity.collapseGroupState[childNode.Tags["Style.Cell.Collapse.SetID"]] = defaultCollapsedState;
						}
					}
				}
			}
		}

		public void PopulateListChildNodeData()
		{
			// Counts children that pass the visibility rules, including drawer nodes and voucher
			// nodes that end up not being added. It is not a position in listChildNodeData, since
			// a group can add several entries.
			int childIndex = 0; // Used to track the position of child nodes while we are in this iteration

			// A Tabs child ends the whole method at once. Later children are not processed, and
			// activityHasFlashPass is not recomputed on that call.
			foreach (INode childNode in activity.listChildren)
			{
				// Debugger support from handling of tab container
				if (childNode is Node.Container.Tabs)
					return;

				if (childNode is Node.QueryResult)
				{
					continue;
				}

				// Skip adding child to list (ie. dont show it) if we are a voucher, voucher state is appropriate and HideWhenVoucher~~~ tag is set to true OR if JS evaluation says to hide
				bool finalShowState = false;

				// A true finalShowState means the child is hidden. Each check below can only set
				// it, so any single matching rule hides the child.
				if (activity.activityIsVoucher)
				{
					if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.available && childNode.Tags != null && childNode.Tags.ContainsKey("Style.Cell.HideWhenVoucherAvailable"))
					{
						finalShowState = true;
					}
					if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active && childNode.Tags != null && childNode.Tags.ContainsKey("Style.Cell.HideWhenVoucherActive"))
					{
						finalShowState = true;
					}
					if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired && childNode.Tags != null && childNode.Tags.ContainsKey("Style.Cell.HideWhenVoucherExpired"))
					{
						finalShowState = true;
					}
				}

				if (childNode.Tags != null && childNode.Tags.ContainsKey("Style.Cell.HideIfTrue"))
				{
					string jsSnippit = childNode.Tags["Style.Cell.HideIfTrue"];
					// The snippet runs in the app's script engine. Only a completion value whose
					// string form equals "True" exactly hides the node; the HideIfFalse check
					// below likewise needs exactly "False".
					string returnValue = app.jsEngine.Execute(jsSnippit).GetCompletionValue().ToString();
					if (returnValue == "True")
					{
						finalShowState = true;
					}
				}

				if (childNode.Tags != null && childNode.Tags.ContainsKey("Style.Cell.HideIfFalse"))
				{
					string jsSnippit = childNode.Tags["Style.Cell.HideIfFalse"];
					string returnValue = app.jsEngine.Execute(jsSnippit).GetCompletionValue().ToString();
					if (returnValue == "False")
					{
						finalShowState = true;
					}
				}

				// Login state is judged by whether app.RuntimeAuthHeader is non-empty. Because of
				// the else-if, a node with both tags true is judged only by HideIfLoggedIn.
				if (childNode.TagValueIsTrue("Style.Cell.HideIfLoggedIn"))
				{
					if (!string.IsNullOrEmpty(app.RuntimeAuthHeader)) //  user is authenticated so hide this guy
					{
						finalShowState = true;
					}
				}
				else if (childNode.TagValueIsTrue("Style.Cell.HideIfLoggedOut"))
				{
					if (string.IsNullOrEmpty(app.RuntimeAuthHeader)) //  user is not authenticated so hide this guy
					{
						finalShowState = true;
					}
				}

				// Visible children carrying "Style.Page.Drawer" are kept out of the list.
				// UpdateViewData later hands such a node to the navigation drawer fragment
				// instead.
				if (!finalShowState)
				{
					// Skip adding to navigation drawer by checking Style.Page.Drawer node key
					if (!childNode.Tags.ContainsKey("Style.Page.Drawer"))
					{
						// Child node special handling and grouping
						if (childNode.Type == "Node.Group")
						{
							// Block of common children to render
							if (childNode.CommonChildType != null)
							{
								// Group children come from the node store, sorted by SortOrder and
								// then by Name. A group whose CommonChildType is null adds nothing
								// at all, not even its own node.
								var childGroupNodes = app.NodeStore.Children(childNode.ID).OrderBy(node => node.SortOrder).ThenBy(node => node.Name).ToList();
								// Render child group content based on common child type
								bool childGroupNodeIsCollapsed = false;

								// Image groups add only their children, so no section header is
								// rendered for them. Orderable groups add the group node and then
								// only their Option or Orderable children. Dictionary and
								// key-value groups add just the group node. Any other group adds
								// itself followed by all of its children.
								if (childNode.CommonChildType.StartsWith("Node.Media.Image"))
								{
									childGroupNodes.ForEach(delegate (INode childGroupNode)
									{
										if (!childGroupNodeIsCollapsed)
										{
											listChildNodeData.Add(childGroupNode);
										}
									});
								}
								else if (childNode.CommonChildType.StartsWith("Node.Orderable"))
								{
									listChildNodeData.Add(childNode);
									foreach (Node childGroupNode in childGroupNodes)
									{
										// Check for collapse state on child group
										if (childGroupNode is Node.Orderable.Option)
										{
											if (!childGroupNodeIsCollapsed)
											{
												listChildNodeData.Add((INode)childGroupNode);
											}
										}
										else if (childGroupNode is Node.Orderable)
										{
											if (!childGroupNodeIsCollapsed)
											{
												listChildNodeData.Add((INode)childGroupNode);
											}
										}
									}
								}
								else if (childNode is Node.Data.Dictionary)
								{
									listChildNodeData.Add(childNode);
								}
								else if (childNode is Node.Data.Dictionary.KeyValuePair)
								{
									listChildNodeData.Add(childNode);
								}
								else
								{
									listChildNodeData.Add(childNode);
									childGroupNodes.ForEach(delegate (INode childGroupNode)
									{
										if (!childGroupNodeIsCollapsed)
										{
											listChildNodeData.Add(childGroupNode);
										}
									});
								}
							}
						}
						else if (childNode is Node.Voucher.Activator)
						{
							// Voucher Activator
							if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.available)
							{
								listChildNodeData.Add(childNode);
							}
						}
						else if (childNode is Node.Voucher.BarCode)
						{
							// Voucher Barcode
							if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.none)
							{
								listChildNodeData.Add(childNode);
							}
						}
						else if (childNode is Node.Voucher.Countdown)
						{
							// Voucher Countdown
							if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active)
							{
								listChildNodeData.Add(childNode);
							}
						}
						else if (childNode is Node.Voucher.FlashPass)
						{
							// FlashPass Voucher
							if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.none)
							{
								listChildNodeData.Add(childNode);
							}
						}
						else if (childNode is Node.Iterator)
						{
							// The iterator node itself is never added. Its children, sorted by
							// SortOrder, act as templates that the switch below expands or passes
							// through.
							Node.Iterator iterator = (Node.Iterator)childNode;
							var listChildTemplateContent = app.NodeStore.Children(childNode.ID).OrderBy(node => node.SortOrder).ToList();
							switch (iterator.IteratorType)
							{
								// Dynamic content generation via iterators case examples ( Vouchers )
								case IteratorType.ActiveVouchers:
								case IteratorType.AvailableVouchers:
								case IteratorType.ExpiredVouchers:
									// Generated voucher nodes are appended and also added to
									// app.NodeStore. A null result, which ProcessVoucherIterators
									// returns after an exception, adds nothing.
									var listIteratedVouchers = ProcessVoucherIterators(iterator, listChildTemplateContent, app, activity, iteratorIndex);
									if (listIteratedVouchers != null)
									{
										listChildNodeData.AddRange(listIteratedVouchers);
										listIteratedVouchers.ForEach(delegate (INode n) {
											app.NodeStore.Add(n, true, false);
										});
									}
									break;
								case IteratorType.NoVouchers:
									// Each "No..." case emits its placeholder content only when
									// the matching voucher lists are all empty and the iterator
									// has at least one template child.
									if (app.ListActiveVouchers.Count == 0 && app.ListAvailableVouchers.Count == 0 && app.ListExpiredVouchers.Count == 0 && listChildTemplateContent.Count > 0)
									{
										listChildNodeData.AddRange(ProcessNoIteratorsVouchers(iterator, listChildTemplateContent));
									}
									break;
								case IteratorType.NoActiveVouchers:
									if (app.ListActiveVouchers.Count == 0 && listChildTemplateContent.Count > 0)
									{
										listChildNodeData.AddRange(ProcessNoIteratorsVouchers(iterator, listChildTemplateContent));
									}
									break;
								case IteratorType.NoAvailableVouchers:
									if (app.ListAvailableVouchers.Count == 0 && listChildTemplateContent.Count > 0)
									{
										listChildNodeData.AddRange(ProcessNoIteratorsVouchers(iterator, listChildTemplateContent));
									}
									break;
								case IteratorType.NoActiveOrAvailableVouchers:
									if (app.ListActiveVouchers.Count == 0 && app.ListAvailableVouchers.Count == 0 && listChildTemplateContent.Count > 0)
									{
										listChildNodeData.AddRange(ProcessNoIteratorsVouchers(iterator, listChildTemplateContent));
									}
									break;
								case IteratorType.NoExpiredVouchers:
									if (app.ListExpiredVouchers.Count == 0 && listChildTemplateContent.Count > 0)
									{
										listChildNodeData.AddRange(ProcessNoIteratorsVouchers(iterator, listChildTemplateContent));
									}
									break;
								case IteratorType.SecureWalletItems:
									listChildTemplateContent.ForEach(delegate (INode childIterator) {
										PopulateIteratorsWalletItems(childIterator);
									});
									break;
								case IteratorType.NoSecureWalletItems:
									// Wallet items are de-duplicated by their JSON string, keeping
									// the first of each group; the template children are added
									// unchanged only when no "CreditDebitCard" item remains.
									var tempList = app.SecureWalletItemRepository.GetAllWalletItems("CreditDebitCard").GroupBy(x => x.JSON).Select(x => x.First()).ToList();
									if (!tempList.Any())
									{
										listChildTemplateContent.ForEach(delegate (INode childIterator) {
											PopulateNoIteratorsWalletItems(childIterator);
										});
									}
									break;
								case IteratorType.TicketTransferAvailable:
									listChildTemplateContent.ForEach(delegate (INode childIterator) {
										PopulateTicketTransferAvailable(childIterator);
									});
									break;
								case IteratorType.NoTicketTransferAvailable:
									listChildTemplateContent.ForEach(delegate (INode childIterator) {
										PopulateNoTicketTransferAvailable(childIterator);
									});
									break;
								default:
									break;
							}
						}
						else if (childNode is Node.FormControls.ContextItem)
						{
							// Context item options
							listChildNodeData.Add(childNode);
						}
						else
						{
							// Default case for child nodes
							listChildNodeData.Add(childNode);
						}
					}
				}
				else
				{
					// Hidden children skip the paging-break check and do not advance childIndex.
					continue;
				}

				// Populate listPagingBreaks and then we use the page node numbers to key outputDataList and only paginate the output types we want.
				if (childNode.Tags != null && childNode.Tags.ContainsKey("Navigation.Paging.Break"))
				{
					Console.WriteLine(childNode.Tags["Navigation.Paging.Break"]);
					// A paging break records the node ID with its childIndex.
					// PageNextNodesOnScrollEnd later looks the ID up in listChildNodeData to find
					// where each page starts.
					listPagingBreaks.Add(new KeyValuePair<string, int>(childNode.ID, childIndex));
				}

				childIndex++;
			}

			// The flag is derived from the final list, so it reflects only FlashPass nodes that
			// survived filtering and status gating.
			activity.activityHasFlashPass = listChildNodeData.Exists(n => n.Type == "Node.Voucher.FlashPass");
		}

		/// <summary>
		/// Replaces all iterator-generated content. Every fragment whose node carries both iterator
		/// tags is removed in one committed transaction, and its node leaves listChildNodeData.
		/// Only voucher iterator types are then regenerated: wallet and ticket-transfer cases are
		/// not handled here. The regenerated nodes and fragments are appended at the end of the
		/// lists, and collapse state is reapplied.
		/// </summary>
		public void RefreshIterators()
		{
			// Remove views that have an iterator tags
			List<Browser_Base_Fragment> listIteratorsToRemove = new List<Browser_Base_Fragment>();

			listChildNodeDataViews.ForEach(delegate (Browser_Base_Fragment dv)
			{
				// Only the iterator tags identify generated content. Fabricated rows carry them
				// when a member came from an iterator, so such rows are removed too.
				if (dv.node.HasTags() && dv.node.Tags.ContainsKey("IteratorParentSortOrder") && dv.node.Tags.ContainsKey("IteratorChildIndex"))
				{
					listIteratorsToRemove.Add(dv);
				}
					
			});

			FragmentTransaction fragmentTransactionRemove = base.ChildFragmentManager.BeginTransaction();

			listIteratorsToRemove.ForEach(delegate (Browser_Base_Fragment frag) {
				// Remove from FlowLayout
				fragmentTransactionRemove.Remove(frag);
				fragmentTransactionRemove.SetTransition(Android.Support.V4.App.FragmentTransaction.TransitFragmentFade);
			});

			fragmentTransactionRemove.CommitAllowingStateLoss();

			// Remove from lists
			listIteratorsToRemove.ForEach(delegate(Browser_Base_Fragment dv)
			{
				if (dv != null)
				{
					// Entries are removed by node ID rather than by reference, so every fragment
					// and node sharing a removed ID is dropped.
					listChildNodeDataViews.RemoveAll(frag => frag.node.ID == dv.node.ID);
					listChildNodeData.RemoveAll(node => node.ID == dv.node.ID);
				}
			});

			// Refresh processing (This is the same as could be updated to the normal iterators in the *first pass* other than we dont ChildFragmentsManager.Hide after. GroupContains functions only work correctly on second pass so just run again)
			List<INode> listChildNodeDataIterators = new List<INode>();
			foreach (INode childNode in this.activity.listChildren)
			{
				if (childNode is Node.Iterator)
				{
					Node.Iterator iterator = (Node.Iterator)childNode;
					var listChildTemplateContent = app.NodeStore.Children(childNode.ID).OrderBy(node => node.SortOrder).ToList();
					switch (iterator.IteratorType)
					{
						// Dynamic content generation via iterators case examples ( Vouchers )
						case IteratorType.ActiveVouchers:
						case IteratorType.AvailableVouchers:
						case IteratorType.ExpiredVouchers:
							var listIteratedVouchers = ProcessVoucherIterators(iterator, listChildTemplateContent, app, activity, iteratorIndex);
							if (listIteratedVouchers != null)
							{
								listChildNodeDataIterators.AddRange(listIteratedVouchers);
								listIteratedVouchers.ForEach(delegate (INode n) {
									app.NodeStore.Add(n, true, false);
								});
							}
							break;
						case IteratorType.NoVouchers:
							if (app.ListActiveVouchers.Count == 0 && app.ListAvailableVouchers.Count == 0 && app.ListExpiredVouchers.Count == 0 && listChildTemplateContent.Count > 0)
							{
								listChildNodeDataIterators.AddRange(ProcessNoIteratorsVouchers(iterator, listChildTemplateContent));
							}
							break;
						case IteratorType.NoActiveVouchers:
							if (app.ListActiveVouchers.Count == 0 && listChildTemplateContent.Count > 0)
							{
								listChildNodeDataIterators.AddRange(ProcessNoIteratorsVouchers(iterator, listChildTemplateContent));
							}
							break;
						case IteratorType.NoAvailableVouchers:
							if (app.ListAvailableVouchers.Count == 0 && listChildTemplateContent.Count > 0)
							{
								listChildNodeDataIterators.AddRange(ProcessNoIteratorsVouchers(iterator, listChildTemplateContent));
							}
							break;
						case IteratorType.NoActiveOrAvailableVouchers:
							if (app.ListActiveVouchers.Count == 0 && app.ListAvailableVouchers.Count == 0 && listChildTemplateContent.Count > 0)
							{
								listChildNodeDataIterators.AddRange(ProcessNoIteratorsVouchers(iterator, listChildTemplateContent));
							}
							break;
						case IteratorType.NoExpiredVouchers:
							if (app.ListExpiredVouchers.Count == 0 && listChildTemplateContent.Count > 0)
							{
								listChildNodeDataIterators.AddRange(ProcessNoIteratorsVouchers(iterator, listChildTemplateContent));
							}
							break;
						default:
							break;
					}
				}
			}

			// New nodes and fragments go to the end of both lists, not back to the iterator's
			// original position.
			listChildNodeData.AddRange(listChildNodeDataIterators);
			List<Browser_Base_Fragment> listChildNodeDataViewsNew = ReturnChildNodeDataViews(listChildNodeDataIterators);
			listChildNodeDataViewsNew = ProcessAdjacentViewsIntoRows(listChildNodeDataViewsNew);
			listChildNodeDataViews.AddRange(listChildNodeDataViewsNew);

			FragmentTransaction fragmentTransactionAdd = base.ChildFragmentManager.BeginTransaction();

			listChildNodeDataViewsNew.ForEach(delegate (Browser_Base_Fragment frag)
			{
				bool isRowChildItem = FragmentIsRowChildItem(listRowAdjacentViews, frag);
				if (!isRowChildItem)
				{
					fragmentTransactionAdd.Add(flowLayoutView.Id, (Android.Support.V4.App.Fragment)frag, frag.tagName);
					fragmentTransactionAdd.SetTransition(Android.Support.V4.App.FragmentTransaction.TransitFragmentFade);
				}
			});

			// Do visibility, and show/hide for collapsed child groups (won't animate because no transaction is committed above)
			ProcessCollapseSets(listChildNodeData);
			foreach (CollapseItem defaultVisibleItem in this.listDefaultVisibleItems)
			{
				var frag = listChildNodeDataViews.FirstOrDefault(fragment => fragment.node.ID == defaultVisibleItem.NodeID);
				// Sets with no recorded state are skipped, leaving those fragments as they were
				// added.
				if (!activity.collapseGroupState.ContainsKey(defaultVisibleItem.SetID))
					continue;
				if (activity.collapseGroupState[defaultVisibleItem.SetID])
				{
					fragmentTransactionAdd.Show(frag);
				}
				else
				{
					fragmentTransactionAdd.Hide(frag);
				}
			}
			foreach (CollapseItem defaultHiddenItem in this.listDefaultHiddenItems)
			{
				var frag = listChildNodeDataViews.FirstOrDefault(fragment => fragment.node.ID == defaultHiddenItem.NodeID);
				if (!activity.collapseGroupState.ContainsKey(defaultHiddenItem.SetID))
					continue;
				if (!activity.collapseGroupState[defaultHiddenItem.SetID])
				{
					fragmentTransactionAdd.Show(frag);
				}
				else
				{
					fragmentTransactionAdd.Hide(frag);
				}
			}

			fragmentTransactionAdd.CommitAllowingStateLoss();
		}

		/// <summary>
		/// Expands one voucher iterator. It first rebuilds the app's voucher lists from the node
		/// store's tickets. For each voucher, it defines a global script variable `voucher` and
		/// then copies every template with Utilities.CopyWithExecutableProperties, so each copy is
		/// made while `voucher` holds that voucher's data. vIndex rises by one per generated node
		/// across all vouchers. Any exception discards the partial list and returns null.
		/// </summary>
		internal static List<INode> ProcessVoucherIterators(Node.Iterator iterator, List<INode> listChildTemplateContent, CoreApplication app, Base_ActionBarActivity activity, int vIndex)
		{
			try
			{
				List<INode> listIteratedVouchers = new List<INode>();

				// Set vars so we rebuild node list when we out of this node tree loading opertation
				activity.activityHasIteratedNodesToRefresh = true;

				int parentSortOrder = iterator.SortOrder;

				string voucherState = string.Empty;
				string jsCode = string.Empty;

				NodeStore nodeStore = ((CoreApplication)(activity.Application)).NodeStore;

				IEnumerable<INode> nodes = nodeStore.Tickets();
				Voucher.PopulateVoucherDataLists(nodes, nodeStore, app);

				switch (iterator.IteratorType)
				{
					case IteratorType.ActiveVouchers:
						voucherState = "active";
						int maxCount = 0;
						bool maxCountTagExists = false;

						string filterToTypeID = string.Empty;

						if (iterator.HasTags())
						{
							// A parsable "Iteration.MaxCount" caps how many vouchers generate
							// content; i counts only vouchers that pass the type filter. For
							// example, a MaxCount of 2 stops after two vouchers, and 0 generates
							// nothing. An unparsable value means no cap.
							if (iterator.Tags.ContainsKey("Iteration.MaxCount") && int.TryParse(iterator.Tags["Iteration.MaxCount"], out maxCount))
							{
								maxCountTagExists = true;
							}

							if (iterator.Tags.ContainsKey("Iterator.FilterToTypeID"))
							{
								filterToTypeID = iterator.Tags["Iterator.FilterToTypeID"];
							}
						}

						int i = 0;
						// Active vouchers are processed in order of ascending Expiry.
						foreach (Node.Voucher voucher in app.ListActiveVouchers.OrderBy( v => v.Expiry))
						{
							if (maxCountTagExists && i == maxCount)
							{
								break;
							}

							bool constraintsPassed = true;

							// Check for type id tag in iterator
							if (!string.IsNullOrEmpty(filterToTypeID))
							{
								if (voucher.Tags.ContainsKey("Voucher.TypeID"))
								{
									if (voucher.Tags["Voucher.TypeID"] != filterToTypeID)
									{
										constraintsPassed = false;
									}
								}
							}

							if (constraintsPassed)
							{
								DateTime voucherExpiryLocal = voucher.Expiry.ToLocalTime();
								DateTime voucherActivatedLocal = voucher.Activated.ToLocalTime();
								DateTime voucherTimeStampLocal = voucher.TimeStamp.ToLocalTime();

								jsCode = "var voucher = { ";
								jsCode += "node : " + voucher.ToSafeJSONObject().ToString(Newtonsoft.Json.Formatting.None) + ", ";
								jsCode += "name : " + JsonConvert.ToString(voucher.Name) + ", ";
								jsCode += "id : " + JsonConvert.ToString(voucher.ID) + ", ";
								jsCode += "state : \"" + voucherState + "\", ";
								// Dates are passed to the script as milliseconds between the local
								// time and 1 January 1970. For example, local 1970-01-01 00:00:01
								// gives 1000. DateTime.Subtract ignores Kind, so the UTC-kind
								// epoch used for the timeout below gives the same arithmetic.
								jsCode += "expiry : new Date(" + voucherExpiryLocal.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds + "), ";
								jsCode += "activated : new Date(" + voucherActivatedLocal.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds + "), ";
								jsCode += "purchased : new Date(" + voucherTimeStampLocal.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds + "), ";
								jsCode += "lifetime : " + voucher.Lifetime;
								jsCode += " }";
								app.jsEngine.Execute(jsCode);

								listChildTemplateContent.ForEach(delegate (INode templateNode) {
									INode nodeFromJSON = Utilities.CopyWithExecutableProperties(app, templateNode);
									// Each copy gets a "|n" suffix, for example two vouchers with
									// three templates and vIndex 1 give suffixes |1 to |6. The
									// voucher's own JSON is stored in the "nodeJSON" tag.
									nodeFromJSON = CoreListFragment.FormatIteratorGeneratedNode(iterator, nodeFromJSON, vIndex);
									nodeFromJSON.Tags["nodeJSON"] = voucher.ToJsonObject().ToString();
									listIteratedVouchers.Add(nodeFromJSON);
									vIndex++;
								});

								i++;
							}
						}
						break;
					case IteratorType.AvailableVouchers:
						voucherState = "available";

						int maxCountAvailable = 0;
						bool maxCountAvailableTagExists = false;

						if (iterator.HasTags() && iterator.Tags.ContainsKey("Iteration.MaxCount") && int.TryParse(iterator.Tags["Iteration.MaxCount"], out maxCountAvailable))
						{
							maxCountAvailableTagExists = true;
						}

						int iAvailable = 0;
						// The second OrderBy re-sorts the whole sequence by Name. Because LINQ
						// ordering is stable, TimeStamp only breaks ties between equal names.
						foreach (Node.Voucher voucher in app.ListAvailableVouchers.OrderBy(v => v.TimeStamp).OrderBy(v => v.Name))
						{
							if (maxCountAvailableTagExists && iAvailable == maxCountAvailable)
							{
								break;
							}

							DateTime voucherTimeoutLocal = new DateTime();
							DateTime voucherTimeStampLocal = voucher.TimeStamp.ToLocalTime();

							if (voucher.Tags != null)
							{
								// When both timeout tags are non-empty, "Ticket_Timeout" wins
								// because it is applied second.
								if (!string.IsNullOrEmpty(voucher.Tags["Ticket.Timeout"]))
								{
									voucherTimeoutLocal = DateTime.Parse(voucher.Tags["Ticket.Timeout"]).ToLocalTime();
								}
								if (!string.IsNullOrEmpty(voucher.Tags["Ticket_Timeout"]))
								{
									voucherTimeoutLocal = DateTime.Parse(voucher.Tags["Ticket_Timeout"]).ToLocalTime();
								}
							}

							jsCode = "var voucher = { ";
							jsCode += "node : " + voucher.ToSafeJSONObject().ToString(Newtonsoft.Json.Formatting.None) + ", ";
							jsCode += "name : " + JsonConvert.ToString(voucher.Name) + ", ";
							jsCode += "id : " + JsonConvert.ToString(voucher.ID) + ", ";
							jsCode += "state : \"" + voucherState + "\", ";
							// A default DateTime equals DateTime.MinValue, so the timeout field is
							// emitted only when one of the timeout tags was parsed.
							if (voucherTimeoutLocal != DateTime.MinValue)
							{
								jsCode += "timeout : new Date(" + voucherTimeoutLocal.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds + "), ";
							}
							jsCode += "purchased : new Date(" + voucherTimeStampLocal.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds + "), ";
							jsCode += "lifetime : " + voucher.Lifetime;
							jsCode += " }";
							app.jsEngine.Execute(jsCode);

							listChildTemplateContent.ForEach(delegate (INode templateNode) {
								INode nodeFromJSON = Utilities.CopyWithExecutableProperties(app, templateNode);
								nodeFromJSON = CoreListFragment.FormatIteratorGeneratedNode(iterator, nodeFromJSON, vIndex);
								nodeFromJSON.Tags["nodeJSON"] = voucher.ToJsonObject().ToString();
								listIteratedVouchers.Add(nodeFromJSON);
								vIndex++;
							});

							iAvailable++;
						}
						break;
					case IteratorType.ExpiredVouchers:
						voucherState = "expired";

						int maxCountExpired = 0;
						bool maxCountExpiredTagExists = false;

						if (iterator.HasTags() && iterator.Tags.ContainsKey("Iteration.MaxCount") && int.TryParse(iterator.Tags["Iteration.MaxCount"], out maxCountExpired))
						{
							maxCountExpiredTagExists = true;
						}

						int iExpired = 0;
						// Expired vouchers are used in their stored order, with no sorting.
						foreach (Node.Voucher voucher in app.ListExpiredVouchers)
						{
							if (maxCountExpiredTagExists && iExpired == maxCountExpired)
							{
								break;
							}

							DateTime voucherExpiryLocal = voucher.Expiry.ToLocalTime();
							DateTime voucherActivatedLocal = voucher.Activated.ToLocalTime();

							jsCode = "var voucher = { ";
							jsCode += "node : " + voucher.ToSafeJSONObject().ToString(Newtonsoft.Json.Formatting.None) + ", ";
							jsCode += "name : " + JsonConvert.ToString(voucher.Name) + ", ";
							jsCode += "id : " + JsonConvert.ToString(voucher.ID) + ", ";
							jsCode += "state : \"" + voucherState + "\", ";
							jsCode += "expiry : new Date(" + voucherExpiryLocal.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds + "), ";
							jsCode += "activated : new Date(" + voucherActivatedLocal.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds + "), ";
							jsCode += "lifetime : " + voucher.Lifetime;
							jsCode += " }";
							app.jsEngine.Execute(jsCode);
							listChildTemplateContent.ForEach(delegate (INode templateNode) {
								INode nodeFromJSON = Utilities.CopyWithExecutableProperties(app, templateNode);
								nodeFromJSON = CoreListFragment.FormatIteratorGeneratedNode(iterator, nodeFromJSON, vIndex);
								nodeFromJSON.Tags["nodeJSON"] = voucher.ToJsonObject().ToString();
								listIteratedVouchers.Add(nodeFromJSON);
								vIndex++;
							});

							iExpired++;
						}
						break;
				}
				return listIteratedVouchers;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Produces placeholder content for "No..." iterators. Numbering starts at 1, and templates
		/// are passed straight to FormatIteratorGeneratedNode, without the
		/// CopyWithExecutableProperties step used for voucher iterations.
		/// </summary>
		List<INode> ProcessNoIteratorsVouchers(Node.Iterator iterator, List<INode> listChildTemplateContent)
		{
			List<INode> listIteratedVouchers = new List<INode>();

			// Set vars so we rebuild node list when we out of this node tree loading opertation
			activity.activityHasIteratedNodesToRefresh = true;

			int index = 1;

			if (iterator.IteratorType == IteratorType.NoActiveVouchers)
			{
				int childTemplateContentIndexToProcess = 0;
				// When vouchers do exist, the second template is used only if a MaxCount tag
				// parses, the voucher count exceeds it, and a second template exists. For example,
				// 5 active vouchers with MaxCount 3 and two templates emit template 1 with suffix
				// "|1"; every other case returns an empty list.
				if (app.ListActiveVouchers.Count > 0)
				{
					int maxCount = 0;
					bool maxCountTagExists = false;
					if (iterator.HasTags() && iterator.Tags.ContainsKey("Iteration.MaxCount") && int.TryParse(iterator.Tags["Iteration.MaxCount"], out maxCount))
					{
						maxCountTagExists = true;
					}

					if (maxCountTagExists)
					{
						if (app.ListActiveVouchers.Count > maxCount)
						{
							if (listChildTemplateContent.Count > 1)
							{
								childTemplateContentIndexToProcess = 1;
							}
							else
							{
								return listIteratedVouchers;
							}
						}
						else
						{
							return listIteratedVouchers;
						}
					}
					else
					{
						return listIteratedVouchers;
					}
				}
				INode nodeFromJSON = listChildTemplateContent[childTemplateContentIndexToProcess];
				nodeFromJSON = CoreListFragment.FormatIteratorGeneratedNode(iterator, nodeFromJSON, index);
				listIteratedVouchers.Add(nodeFromJSON);
				index++;
				return listIteratedVouchers;
			}
			else if (iterator.IteratorType == IteratorType.NoAvailableVouchers)
			{
				int childTemplateContentIndexToProcess = 0;
				if (app.ListAvailableVouchers.Count > 0)
				{
					int maxCount = 0;
					bool maxCountTagExists = false;
					if (iterator.HasTags() && iterator.Tags.ContainsKey("Iteration.MaxCount") && int.TryParse(iterator.Tags["Iteration.MaxCount"], out maxCount))
					{
						maxCountTagExists = true;
					}

					if (maxCountTagExists)
					{
						if (app.ListAvailableVouchers.Count > maxCount)
						{
							if (listChildTemplateContent.Count > 1)
							{
								childTemplateContentIndexToProcess = 1;
							}
							else
							{
								return listIteratedVouchers;
							}
						}
						else
						{
							return listIteratedVouchers;
						}
					}
					else
					{
						return listIteratedVouchers;
					}
				}
				INode nodeFromJSON = listChildTemplateContent[childTemplateContentIndexToProcess];
				nodeFromJSON = CoreListFragment.FormatIteratorGeneratedNode(iterator, nodeFromJSON, index);
				listIteratedVouchers.Add(nodeFromJSON);
				index++;
				return listIteratedVouchers;
			}
			// Catch all
			else
			{
				// All other iterator types emit every template in order, numbered from 1.
				listChildTemplateContent.ForEach(delegate (INode templateNode) {
					templateNode = CoreListFragment.FormatIteratorGeneratedNode(iterator, templateNode, index);
					listIteratedVouchers.Add(templateNode);
					index++;
				});

				return listIteratedVouchers;
			}
		}

		/// <summary>
		/// Generates one node per distinct "CreditDebitCard" wallet item from a single template. It
		/// defines the global script variable `item` with the row ID, name, expiry in epoch
		/// milliseconds and the raw JSON, then copies the template. Copies get an "_n" suffix
		/// counted from 0, for example "T_0" and "T_1", and no iterator tags, so RefreshIterators
		/// leaves them alone.
		/// </summary>
		void PopulateIteratorsWalletItems(INode childIterator)
		{
			var nodeStore = ((CoreApplication)(activity.Application)).NodeStore;

			var walletItems = app.SecureWalletItemRepository.GetAllWalletItems("CreditDebitCard").GroupBy(x => x.JSON).Select(x => x.First()).ToList(); // Distinct by JSON

			int index = 0;

			walletItems.ForEach(delegate(Core.Json.SecureWalletItem i) {

				// Generate node from JSON

				var rowID = i.rowID.ToString();
				var itemName = i.Name;

				JObject obj = JObject.Parse(i.JSON);
				var expiresJToken = obj["expires"];
				DateTime expiryDT = DateTime.Parse(expiresJToken.ToString());

				var expiryEpoch = expiryDT.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
				var json = i.JSON;

				string jsCode = "var item = { ";
				jsCode += "id : \"" + rowID + "\", ";
				jsCode += "name : " + JsonConvert.ToString(itemName) + ", ";
				jsCode += "expiry : \"" + expiryEpoch.ToString() + "\", ";
				// The stored JSON is inserted as-is into the script, so it becomes a script object
				// literal under item.data.
				jsCode += "data : " + json;
				jsCode += " };";
				app.jsEngine.Execute(jsCode);

				INode nodeFromJSON = Utilities.CopyWithExecutableProperties(app, childIterator);
				nodeFromJSON.ID = nodeFromJSON.ID + "_" + index.ToString();
				nodeFromJSON.ParentID = string.Empty;
				// The node-store add runs on a started task that is not awaited. The node is
				// already in listChildNodeData before the store add completes.
				var importIteratorTask = new Task(async () => {
					await nodeStore.Add(nodeFromJSON, true, false);
				});
				importIteratorTask.Start();
				listChildNodeData.Add(nodeFromJSON);
				index++;
			});
		}

		void PopulateNoIteratorsWalletItems(INode childIterator)
		{
			listChildNodeData.Add(childIterator);
		}

		/// <summary>
		/// Ticket-transfer templates are shown only when app.ShowSemiAutomatedTicketUnlock is set,
		/// but the refresh flag is raised either way.
		/// </summary>
		void PopulateTicketTransferAvailable(INode childIterator)
		{
			if (app.ShowSemiAutomatedTicketUnlock)
			{
				listChildNodeData.Add(childIterator);
			}
			activity.activityHasIteratedNodesToRefresh = true;
		}

		void PopulateNoTicketTransferAvailable(INode childIterator)
		{
			listChildNodeData.Add(childIterator);
		}
		#endregion

		/// <summary>
		/// Mutates and returns the given node. Its ID gains "|index", its parent and ancestor links
		/// are cleared, and it records the iterator's SortOrder and the index as tags, which
		/// RefreshIterators and row building read. For example, ID "abc" with index 3 under an
		/// iterator of SortOrder 40 becomes "abc|3" with tags "40" and "3". The iterator's collapse
		/// tags are copied so generated nodes join its collapse set.
		/// </summary>
		static INode FormatIteratorGeneratedNode(Node.Iterator iterator, INode outputNode, int index)
		{
			outputNode.ID = outputNode.ID + "|" + index.ToString();
			outputNode.ParentID = string.Empty;
			outputNode.AncestorIDs.Clear();
			outputNode.Tags["IteratorParentSortOrder"] = iterator.SortOrder.ToString();
			outputNode.Tags["IteratorChildIndex"] = index.ToString();
			// inherit iterator collapse tags
			if (iterator.HasTag("Style.Cell.Collapse.SetID"))
			{
				outputNode.Tags["Style.Cell.Collapse.SetID"] = iterator.Tags["Style.Cell.Collapse.SetID"];
			}
			if (iterator.HasTag("Style.Cell.Collapse.Type"))
			{
				outputNode.Tags["Style.Cell.Collapse.Type"] = iterator.Tags["Style.Cell.Collapse.Type"];
			}
			if (iterator.HasTag("Style.Cell.Collapse.DefaultState"))
			{
				outputNode.Tags["Style.Cell.Collapse.DefaultState"] = iterator.Tags["Style.Cell.Collapse.DefaultState"];
			}
			return outputNode;
		}

		#region Node Fragment Population
		/// <summary>
		/// Builds header views for the root node in display order. An Orderable root without
		/// "Style.Page.RenderFullContent" gets a price label and then an add-to-bucket button. A
		/// non-empty Desc adds a description label after them. Both labels are built from the same
		/// node and differ only in their tags.
		/// </summary>
		public List<Browser_Base_Fragment> ReturnParentNodeDataViews(INode _parent)
		{
			// Appends an optional views relevant for the parent node to the top of the list with a ui widget ie. for adding to bucket etc
			List<Browser_Base_Fragment> returnList = new List<Browser_Base_Fragment>();

			if (_parent != null)
			{
				if (_parent is Node.Orderable)
				{
					// Price widget allows consumers to edit a displayed nodes price
					bool disablePrice = false;
					if (_parent.Tags != null)
					{
						if (_parent.Tags.ContainsKey("Style.Page.RenderFullContent"))
							disablePrice = true;
					}

					if (!disablePrice)
					{
						string tag = "Browser_Label_Fragment_Parent_Price-" + _parent.ID;
						Browser_Label_Fragment fragment = Browser_Label_Fragment.newInstance(_parent, tag);
						returnList.Add(fragment);

						String tagBucket = "Browser_AddToBucketButton_Fragment-" + _parent.ID;
						Browser_AddToBucketButton_Fragment fragmentSpot = Browser_AddToBucketButton_Fragment.newInstance(_parent, tagBucket);
						returnList.Add(fragmentSpot);
					}
				}

				if (!string.IsNullOrEmpty(_parent.Desc))
				{
					string tag = "Browser_Label_Fragment_Parent_Desc-" + _parent.ID;
					Browser_Label_Fragment fragment = Browser_Label_Fragment.newInstance(_parent, tag);
					returnList.Add(fragment);
				}
			}

			return returnList;
		}

		/// <summary>
		/// Pull-to-refresh is enabled only when the scroll position is at the top; exceptions from
		/// that part are ignored. The rest handles endless paging.
		/// </summary>
		public void OnScrollChanged(EndlessScrollView scrollView, int l, int t, int oldl, int oldt)
		{
			try
			{
                if (!activity.activityUpdatingDisabled)
				{
					SwipeRefreshLayout pullToRefreshLayout = activity.FindViewById<SwipeRefreshLayout>(Resource.Id.swipe_container);

                    scrollView = listFragmentView.FindViewById<EndlessScrollView>(Resource.Id.scrollView);
					if (scrollView.ScrollY == 0)
					{
						pullToRefreshLayout.Enabled = true;
					}
					else
					{
						pullToRefreshLayout.Enabled = false;
					}
				}
			}
			catch
			{ }

			View view = (View)scrollView.GetChildAt(scrollView.ChildCount - 1);
			// diff is how far the content's last child extends below the visible bottom. For
			// example, a bottom of 2000 with height 800 and ScrollY 1200 gives 0, which counts as
			// reaching the end.
			int diff = view.Bottom - (scrollView.Height + scrollView.ScrollY);

			// The count guard pages only after the flow layout has gained children since the last
			// page. The commit is asynchronous, so the recorded count is taken before the new
			// page's views attach.
			if (diff <= 0 && ScrolledCurrentFlowLayoutCount < flowLayoutView.ChildCount)
			{
				PageNextNodesOnScrollEnd();
				ScrolledCurrentFlowLayoutCount = flowLayoutView.ChildCount;
			}
		}

		public int ScrolledCurrentFlowLayoutCount = 0;
		public int CurrentPageNumber = 0;

		/// <summary>
		/// CurrentPageNumber indexes the paging breaks in order. A page starts at its break node's
		/// index in listChildNodeData and runs up to the next break. For example, breaks at 10 and
		/// 25 give PageNextNodes(10, 15), which yields nodes 11 to 24. The last break passes a
		/// count of 0, which takes everything after it.
		/// </summary>
		public void PageNextNodesOnScrollEnd()
		{
			if (listPagingBreaks.Count > 0)
			{
				if (CurrentPageNumber < listPagingBreaks.Count)
				{
					int indexOfStartPageNode = listChildNodeData.FindIndex(node => node.ID == listPagingBreaks[CurrentPageNumber].Key);

					int indexOfEndPageNode = 0;
					int pageCount = 0;
					if (CurrentPageNumber+1 < listPagingBreaks.Count)
					{
						indexOfEndPageNode = listChildNodeData.FindIndex(node => node.ID == listPagingBreaks[CurrentPageNumber+1].Key);
						pageCount = indexOfEndPageNode - indexOfStartPageNode;
					}

					PageNextNodes(indexOfStartPageNode, pageCount);
					CurrentPageNumber++;
				}
			}
		}

		/// <summary>
		/// Builds fragments for one page, groups width-tagged ones into rows, and adds all
		/// fragments that are not row members. An empty page commits nothing.
		/// </summary>
		public void PageNextNodes(int startIndex, int pageCount)
		{
			// Get views for child nodes
			List<Browser_Base_Fragment> listChildNodeDataViewsToPage = ReturnChildNodeDataViews(listChildNodeData, startIndex, pageCount); // Skip to page ie. index 40 of list to get next xx nodes views

			FragmentTransaction fragmentTransaction = base.ChildFragmentManager.BeginTransaction();

			if (listChildNodeDataViewsToPage.Count > 0)
			{
				listChildNodeDataViewsToPage = ProcessAdjacentViewsIntoRows(listChildNodeDataViewsToPage);

				listChildNodeDataViewsToPage.ForEach(delegate (Browser_Base_Fragment childFragment) {
					bool isRowChildItem = FragmentIsRowChildItem(listRowAdjacentViews, childFragment);
					if (!isRowChildItem)
					{
						fragmentTransaction.Add(this.flowLayoutView.Id, (Android.Support.V4.App.Fragment)childFragment, childFragment.tagName);
					}
				});

				fragmentTransaction.CommitAllowingStateLoss();
			}
		}

		/// <summary>
		/// A non-zero skip drops skip+1 nodes so that the break node at index skip is excluded. A
		/// non-zero pageCount then limits the result. With skip 0 the list is read from the start,
		/// and the loop stops at the first paging-break node, so the first render shows only nodes
		/// before the first break.
		/// </summary>
		public List<Browser_Base_Fragment> ReturnChildNodeDataViews(List<INode> _listNodes, int skip=0, int pageCount=0)
		{
			if (skip != 0)
			{
				_listNodes = _listNodes.Skip(skip + 1).ToList(); // Page shifting based on break we are on
				if (pageCount != 0)
				{
					_listNodes = _listNodes.Take(pageCount).ToList();
				}
			}

			List<Browser_Base_Fragment> listFragments = new List<Browser_Base_Fragment>();

			int iteratorIndex = 0;

			if (_listNodes.Count > 0)
			{
				foreach (INode childNode in _listNodes)
				{
					if (childNode.Tags != null && childNode.Tags.ContainsKey("Navigation.Paging.Break"))
					{
						break;
					}

					// The type tests run top to bottom and the first match wins, so a node
					// matching several tests gets the earliest fragment type. Each fragment's tag
					// combines its type name with the node ID.
					if (childNode is Node.Media.Image)
					{
						string tag = "Browser_Image_Fragment-" + childNode.ID;
						Browser_Image_Fragment fragment = Browser_Image_Fragment.newInstance(childNode, tag);
						listFragments.Add(fragment);
					}
					else if (childNode is Node.FormControls.Label)
					{
						string tag = "Browser_Label_Fragment-" + childNode.ID;
						Browser_Label_Fragment fragment = Browser_Label_Fragment.newInstance(childNode, tag);
						listFragments.Add(fragment);
					}
					else if (childNode is Node.FormControls.TextBox)
					{
						string tag = "Browser_FormTextBox_Fragment-" + childNode.ID;
						Browser_FormTextBox_Fragment fragment = Browser_FormTextBox_Fragment.newInstance(childNode, tag);
						listFragments.Add(fragment);
					}
					else if (childNode is Node.FormControls.Button)
					{
						// A button tagged "Style.Cell.HideNativeWidgets" is rendered through the
						// generic node fragment instead of the form button fragment.
						if (childNode.Tags != null && childNode.Tags.ContainsKey("Style.Cell.HideNativeWidgets"))
						{
							string tag = "Browser_Node_Fragment-" + childNode.ID;
							Browser_Node_Fragment fragment = Browser_Node_Fragment.newInstance(childNode, tag, 0f, true);
							listFragments.Add(fragment);
						}
						else
						{
							string tag = "Browser_FormButton_Fragment-" + childNode.ID;
							Browser_FormButton_Fragment fragment = Browser_FormButton_Fragment.newInstance(childNode, tag);
							listFragments.Add(fragment);
						}
					}
					else if (childNode is Node.FormControls.ListBox)
					{
						string tag = "Browser_FormListBox_Fragment-" + childNode.ID;
						Browser_FormListBox_Fragment fragment = Browser_FormListBox_Fragment.newInstance(childNode, tag);
						listFragments.Add(fragment);
					}
					else if (childNode is Node.FormControls.Toggle)
					{
						string tag = "Browser_FormToggle_Fragment-" + childNode.ID;
						Browser_FormToggle_Fragment fragment = Browser_FormToggle_Fragment.newInstance(childNode, tag);
						listFragments.Add(fragment);
					}
					else if (childNode is Node.FormControls.ImageToggle)
					{
						string tag = "Browser_FormImageToggle_Fragment-" + childNode.ID;
						Slim_ImageToggle_Fragment fragment = Slim_ImageToggle_Fragment.newInstance(childNode, tag, activity.activityWidthPx);
						listFragments.Add(fragment);
					}
					else if (childNode is Node.FormControls.DateTimePicker)
					{
						Node.FormControls.DateTimePicker pickerNode = childNode as Node.FormControls.DateTimePicker;

						// Only "Date" and "Time" picker types produce a fragment; any other
						// PickerType produces none.
						switch (pickerNode.PickerType)
						{
							case "Date":
								string dateTag = "Browser_DatePicker_Fragment-" + childNode.ID;
								Browser_DatePicker_Fragment dateFragment = Browser_DatePicker_Fragment.newInstance(childNode, dateTag);
								listFragments.Add(dateFragment);
								break;
							case "Time":
								string timeTag = "Browser_TimePicker_Fragment-" + childNode.ID;
								Browser_TimePicker_Fragment timeFragment = Browser_TimePicker_Fragment.newInstance(childNode, timeTag);
								listFragments.Add(timeFragment);
								break;
							default:
								break;
						}
					}
					else if (childNode is Node.FormControls.SecureWalletPicker)
					{
						string tag = "Browser_FormSecureWalletPicker_Fragment-" + childNode.ID;
						Browser_FormSecureWalletPicker_Fragment fragment = Browser_FormSecureWalletPicker_Fragment.newInstance(childNode, tag);
						listFragments.Add(fragment);
					}
					else if (childNode is Node.FormControls.ImagePicker)
					{
						string tag = "Browser_FormImagePicker_Fragment-" + childNode.ID;
						Browser_FormImagePicker_Fragment fragment = Browser_FormImagePicker_Fragment.newInstance(childNode, tag);
						listFragments.Add(fragment);
					}
					else if (childNode is Node.FormControls.OptionPicker)
					{
						string tag = "Browser_FormOptionPicker_Fragment-" + childNode.ID;
						Browser_FormOptionPicker_Fragment fragment = Browser_FormOptionPicker_Fragment.newInstance(childNode, tag);
						listFragments.Add(fragment);
					}
					else if (childNode is Node.FormControls.OrderGroup)
					{
						string tag = "Browser_OrderGroupPicker_Fragment-" + childNode.ID;
						Browser_FormOrderGroup_Fragment fragment = Browser_FormOrderGroup_Fragment.newInstance(childNode, tag);
						listFragments.Add(fragment);
					}
					else if (childNode is Node.FormControls.ContactPicker)
					{
						string tag = "Browser_FormContactPicker_Fragment-" + childNode.ID;
						Browser_FormContactPicker_Fragment fragment = Browser_FormContactPicker_Fragment.newInstance(childNode, tag);
						listFragments.Add(fragment);
					}
					else if (childNode is Node.Orderable.Option)
					{
						string tag = "Browser_OrderableOption_Fragment";
						Browser_OrderableOption_Fragment fragment = Browser_OrderableOption_Fragment.newInstance(childNode, tag);
						listFragments.Add(fragment);
					}
					else if (childNode is Node.Orderable)
					{
						string tag = "Browser_Node_Fragment-" + childNode.ID;
						Browser_Node_Fragment fragment = Browser_Node_Fragment.newInstance(childNode, tag);
						listFragments.Add(fragment);
					}
					else if (childNode is Node.Data.Dictionary)
					{
						string tag = "Browser_DataDictionary_Fragment-" + childNode.ID;
						Browser_DataDictionary_Fragment fragment = Browser_DataDictionary_Fragment.newInstance(childNode, tag);
						listFragments.Add(fragment);
					}
					else if (childNode is Node.Data.Dictionary.KeyValuePair)
					{
						string tag = "Browser_DataDictionaryKeyValue_Fragment-" + childNode.ID;
						Browser_DataDictionaryKeyValue_Fragment fragment = Browser_DataDictionaryKeyValue_Fragment.newInstance(childNode, tag);
						listFragments.Add(fragment);
					}
					else if (childNode is Node.GeoTag)
					{
						// Geo tags with "Style.Cell.RenderBasic" use the generic node fragment;
						// all others get the clustering map fragment.
						if (childNode.Tags.ContainsKey("Style.Cell.RenderBasic"))
						{
							string tag = "Browser_Node_Fragment-" + childNode.ID;
							Browser_Node_Fragment fragment = Browser_Node_Fragment.newInstance(childNode, tag);
							listFragments.Add(fragment);
						}
						else
						{
							string tag = "Browser_GeoTagMap_Fragment-" + childNode.ID;
							Browser_GeoTagMap_Fragment_Clustering fragment = Browser_GeoTagMap_Fragment_Clustering.newInstance(childNode, tag);
							listFragments.Add(fragment);
						}
					}
					else if (childNode is Node.Voucher.Activator)
					{
						if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.available)
						{
							if (childNode.Tags != null && childNode.Tags.ContainsKey("Style.Cell.HideNativeWidgets"))
							{
								string tag = "Browser_Node_Fragment-" + childNode.ID;
								Browser_Node_Fragment fragment = Browser_Node_Fragment.newInstance(childNode, tag, 0f, true);
								listFragments.Add(fragment);
							}
							else
							{
								string tag = "NodeVoucherActivatorFragment-" + childNode.ID;
								NodeVoucherActivatorFragment fragment = NodeVoucherActivatorFragment.newInstance(childNode, tag);
								listFragments.Add(fragment);
							}
						}
					}
					else if (childNode is Node.Voucher.BarCode)
					{
						if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.none)
						{
							string tag = "NodeVoucherBarCodeFragment-" + childNode.ID;
							NodeVoucherBarCodeFragment fragment = NodeVoucherBarCodeFragment.newInstance(childNode, tag);
							listFragments.Add(fragment);

							// Reference fragment for updates
							if (activity.listBarCodeFragments == null)
							{
								activity.listBarCodeFragments = new List<NodeVoucherBarCodeFragment>();
							}
							activity.listBarCodeFragments.Add(fragment);
						}
					}
					else if (childNode is Node.Voucher.Countdown)
					{
						if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active)
						{
							string tag = "NodeVoucherCountdownFragment-" + childNode.ID;
							NodeVoucherCountdownFragment fragment = NodeVoucherCountdownFragment.newInstance(childNode, tag);
							listFragments.Add(fragment);
						}
					}
					else if (childNode is Node.Voucher.FlashPass)
					{
						if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.none)
						{
							string tag = "NodeVoucherFlashPassFragment-" + childNode.ID;
							NodeVoucherFlashPassFragment fragment = NodeVoucherFlashPassFragment.newInstance(childNode, tag);
							listFragments.Add(fragment);
						}
					}
					else if (childNode.Type == "Node.Group")
					{
						string tag = "Browser_SectionHeader_Fragment-" + childNode.ID;
						Browser_SectionHeader_Fragment fragment = Browser_SectionHeader_Fragment.newInstance(childNode, tag);
						listFragments.Add(fragment);
					}
					else if (!(childNode is Node.FormControls.ContextItem))
					{
						// Catch all - Render Basic
						string tag = "Browser_Node_Fragment-" + childNode.ID;
						Browser_Node_Fragment fragment = Browser_Node_Fragment.newInstance(childNode, tag);
						listFragments.Add(fragment);
					}
					iteratorIndex++;
				}
			}
			return listFragments;
		}
		#endregion

		#region Reevaluation
		/// <summary>
		/// Debounces re-evaluation. Stop followed by Start restarts the 100 ms countdown, so calls
		/// at 0, 50 and 120 ms produce one pass at 220 ms. This requires
		/// SetUpTimerReevaluateChildren to have run.
		/// </summary>
		public void ReevaluateChildContent()
		{
			// Helps minimise unnneccessary checking for dependencies of views
			timerReevaluateChildren.Stop();
			timerReevaluateChildren.Start();
		}
		#endregion

		#region Updating
		/// <summary>
		/// Brings the views in line with a rebuilt node list. Parent views are updated with the
		/// root node, listChildNodeData is rebuilt, and fragments whose node IDs vanished are
		/// removed. Surviving fragments get fresh nodes from the node store, and new nodes get
		/// fragments and rows. Removals and adds share one transaction. Any exception abandons the
		/// whole update.
		/// </summary>
		public void UpdateViewData()
		{
			try
			{
				List<INode> listChildNodeDataToAdd = new List<INode>();

				List<Browser_Base_Fragment> listRefreshedChildDataViewsToRemove = new List<Browser_Base_Fragment>();

				List<Browser_Base_Fragment> listRefreshedChildDataViewsToUpdate = new List<Browser_Base_Fragment>();

				listParentNodeDataViews.ForEach(delegate (Browser_Base_Fragment fragment)
				{
					fragment.UpdateContent(activity.nodeRoot);
				});

				listChildNodeData.Clear();
				PopulateListChildNodeData();

				// Remove old nodes, FragmentTransaction.Remove does not remove animations.
				FragmentTransaction fragmentTransaction = base.ChildFragmentManager.BeginTransaction();
				listChildNodeDataViews.ForEach(delegate (Browser_Base_Fragment dv)
				{
					var any = listChildNodeData.Any(node => dv.node.ID == node.ID);
					if (!any)
					{
						// Fabricated row fragments have "Row_" IDs that never appear in
						// listChildNodeData. Without this exclusion every row would be removed on
						// each update; instead, rows are removed only through the member check
						// below.
						if (!dv.node.ID.StartsWith("Row_")) // Exclude row fragments, they will be removed after individual child nodes are removed
						{
							listRefreshedChildDataViewsToRemove.Add(dv);
						}
					}
				});

				// Check for remaining row fragments that are empty, remove them after individual dvs from rows have been removed
				List<Browser_Base_Fragment> dvRowsToRemove = new List<Browser_Base_Fragment>();
				listChildNodeDataViews.ForEach(delegate (Browser_Base_Fragment dvRow)
				{
					if (dvRow.node.Type == "Node.Layout.Row") // Fragment is a row containing other fragments, confirm no child rows are present in view flux
					{
						// A row is removed when its ID contains a removed fragment's node ID as a
						// substring. Row IDs are "Row_" followed by member IDs joined with "|".
						var anyRowChildDVsToRemove = listRefreshedChildDataViewsToRemove.Any((dv) => dvRow.node.ID.Contains(dv.node.ID));
						if (anyRowChildDVsToRemove)
						{
							dvRowsToRemove.Add(dvRow);
						}
					}
				});

				listRefreshedChildDataViewsToRemove.AddRange(dvRowsToRemove);

				listRefreshedChildDataViewsToRemove.ForEach(delegate (Browser_Base_Fragment childFragment) {
					fragmentTransaction.Remove(childFragment);
					fragmentTransaction.SetTransition(Android.Support.V4.App.FragmentTransaction.TransitFragmentFade);
				});
				HashSet<string> nodeIDToRemove = new HashSet<string>(listRefreshedChildDataViewsToRemove.Select(f => f.node.ID));
				listChildNodeDataViews.RemoveAll(f => nodeIDToRemove.Contains(f.node.ID));

				// Update remaining nodes (if any match ID they were not just deleted they were updated, so cull and send update)
				listRefreshedChildDataViewsToUpdate = new List<Browser_Base_Fragment>();
				// Only fragments whose node ID is still in the list are updated. Row fragments are
				// never refreshed here, since their IDs are not node IDs. A failure on one
				// fragment is ignored so the others still update.
				listRefreshedChildDataViewsToUpdate = listChildNodeDataViews.Where(n => listChildNodeData.Any(n2 => n2.ID == n.node.ID)).ToList();

				if (listRefreshedChildDataViewsToUpdate.Count > 0)
				{
					listRefreshedChildDataViewsToUpdate.ForEach(delegate (Browser_Base_Fragment childFragment)
					{
						try
						{
							INode matchingNode = activity.NodeStore.NodeWithID(childFragment.node.ID);
							childFragment.UpdateContent(matchingNode);
						}
						catch { }
					});
				}

				// Add new nodes
				listChildNodeDataToAdd = listChildNodeData.Where(n => !listChildNodeDataViews.Any(n2 => n2.node.ID == n.ID)).ToList();

				List<Browser_Base_Fragment> listChildNodeDataViewsNew = ReturnChildNodeDataViews(listChildNodeDataToAdd);
				listChildNodeDataViewsNew = ProcessAdjacentViewsIntoRows(listChildNodeDataViewsNew);
				// Union compares fragment references, so the new fragments are appended without
				// duplicating existing ones.
				listChildNodeDataViews = listChildNodeDataViews.Union(listChildNodeDataViewsNew).ToList();

				listChildNodeDataViewsNew.ForEach(delegate (Browser_Base_Fragment childFragment)
				{
					bool isRowChildItem = FragmentIsRowChildItem(listRowAdjacentViews, childFragment);
					if (!isRowChildItem)
					{
						fragmentTransaction.Add(this.flowLayoutView.Id, (Android.Support.V4.App.Fragment)childFragment, childFragment.tagName);
						fragmentTransaction.SetTransition(Android.Support.V4.App.FragmentTransaction.TransitFragmentFade);
					}
				});

				fragmentTransaction.CommitAllowingStateLoss();

				// When the update only changed existing content, with nothing added or removed, a
				// layout pass is requested on the UI thread so changed sizes take effect.
				if (listRefreshedChildDataViewsToUpdate.Count > 0)
				{
					if (listChildNodeDataToAdd.Count == 0)
					{
						if (listRefreshedChildDataViewsToRemove.Count == 0)
						{
							activity.RunOnUiThread(delegate {
								flowLayoutView.RequestLayout();
							});
						}
					}
				}

				// Refresh nav drawer listview if included in screen
				if (activity.navigationDrawerFragment != null)
				{
					// If several drawer children exist, the last one in listChildren order becomes
					// the drawer node before the drawer refreshes.
					activity.listChildren.ForEach(delegate (INode node) {
						if (node.ParentID == activity.nodeRoot.ID && node.Tags.ContainsKey("Style.Page.Drawer"))
						{
							activity.navigationDrawerFragment.drawerNode = node;
						}
					});
					activity.navigationDrawerFragment.UpdateViewData();
				}
			}
			catch
			{
				return;
			}
		}

		/// <summary>
		/// Groups fragments whose "Style.Cell.Width" is below 100 into rows and appends one
		/// fabricated row fragment per row to the list passed in, which is returned. A trailing "%"
		/// is stripped, and unparsable values count as 100, which means no row. Nodes without the
		/// tag do not interrupt a row.
		/// </summary>
		public List<Browser_Base_Fragment> ProcessAdjacentViewsIntoRows(List<Browser_Base_Fragment> listChildNodeDataViews)
		{
			// Form list of fragment node ids and their corresponding row value (dependent on widths set throughout []
			listRowAdjacentViews = new List<RowAdjacentView>();

			int rowValue = 1;
			int size = 0;
			bool sizesAreUniform = false;

			// Sequentially evaluate child nodes with width constraints and add to the row integer
			foreach (Browser_Base_Fragment dv in listChildNodeDataViews)
			{
				if (dv.node.Tags != null)
				{
					if (dv.node.Tags.ContainsKey("Style.Cell.Width"))
					{
						int valueOfTag = 0;
						string strValueOfTag = dv.node.Tags["Style.Cell.Width"];
						if (!int.TryParse(strValueOfTag.TrimEnd('%'), out valueOfTag))
							valueOfTag = 100;
						if (valueOfTag != 100)
						{
							size = size + valueOfTag;
							// A row closes only when the running sum hits exactly 100. Widths of
							// 50, 25, 25, 30 and 70 give row 1 with three members and row 2 with
							// two. Sums that pass 100, such as 60 then 60, keep the same row open
							// for every later width-tagged node.
							if (size == 100)
							{
								listRowAdjacentViews.Add(new RowAdjacentView(dv.node.ID, dv.View, rowValue, dv.node.SortOrder, dv.node.ParentID));
								rowValue++;
								size = 0; // Reset size for next row
							}
							else
							{
								listRowAdjacentViews.Add(new RowAdjacentView(dv.node.ID, dv.View, rowValue, dv.node.SortOrder, dv.node.ParentID));
							}
						}
					}
				}
			}

			// Sort all adjacent child node fragments into rows on screen and ensure rows demarcated by creating parent node that represents them
			if (listRowAdjacentViews.Count > 0)
			{
				var maxRowNumber = listRowAdjacentViews.Select(item => item.RowNumber).Max();

				// Row numbers run from 1 to the highest used; the last row is included even if its
				// widths never summed to 100.
				for (int i = 1; i < maxRowNumber+1; i++)
				{
					IEnumerable<RowAdjacentView> listCurrentRow = listRowAdjacentViews.Where((v) => v.RowNumber == i);

					// Fabricate an ID
					string idJoinedParentNodeWithRow = string.Join("|", (listCurrentRow.Select(v => v.NodeID)).ToArray());
					string nodeJSONForFabricatedRow = String.Empty;
					JObject nodeJSONDictionary = new JObject();
					// The fabricated row node gets ID "Row_" plus member IDs joined by "|", for
					// example "Row_a|b". It has type "Node.Layout.Row" and takes its SortOrder
					// from the last member.
					nodeJSONDictionary["ID"] = "Row_" + idJoinedParentNodeWithRow;
					nodeJSONDictionary["Type"] = "Node.Layout.Row";
					nodeJSONDictionary["SortOrder"] = listCurrentRow.LastOrDefault().SortOrder;
					JObject itemTagsNodeDictionary = new JObject();
					nodeJSONDictionary["Tags"] = itemTagsNodeDictionary;
					nodeJSONForFabricatedRow = nodeJSONDictionary.ToString();

					INode fabricatedRowParentNode = NodeFactory.GetNode(nodeJSONDictionary);

					List<Browser_Base_Fragment> listChildRowNodeDataViews = new List<Browser_Base_Fragment>();
					int maxIteratorParentSortOrder = 0;
					int maxIteratorChildIndex = 0;
					listCurrentRow.ForEach(delegate (RowAdjacentView item)
					{
						Browser_Base_Fragment fragment = listChildNodeDataViews.Where(dv => dv.node.ID == item.NodeID).FirstOrDefault();
						listChildRowNodeDataViews.Add(fragment);
						if (fragment.node.Tags != null)
						{
							if (fragment.node.Tags.ContainsKey("IteratorParentSortOrder"))
							{
								// Iterator-generated members always carry both tags, because
								// FormatIteratorGeneratedNode sets them together. The row keeps
								// the highest value of each, and a maximum of 0 leaves the tag
								// off.
								int iteratorParentSortOrder = int.Parse(fragment.node.Tags["IteratorParentSortOrder"]);
								int iteratorChildSortOrder = int.Parse(fragment.node.Tags["IteratorChildIndex"]);
								if (iteratorParentSortOrder > maxIteratorParentSortOrder)
								{
									maxIteratorParentSortOrder = iteratorParentSortOrder;
								}
								if (iteratorChildSortOrder > maxIteratorChildIndex)
								{
									maxIteratorChildIndex = iteratorChildSortOrder;
								}
							}
						}
					});
					if (maxIteratorParentSortOrder != 0)
					{
						fabricatedRowParentNode.Tags["IteratorParentSortOrder"] = maxIteratorParentSortOrder.ToString();
					}
					if (maxIteratorChildIndex != 0)
					{
						fabricatedRowParentNode.Tags["IteratorChildIndex"] = maxIteratorChildIndex.ToString();
					}

					// Get the parent of the child nodes in the row
					INode parentNodeOfChildrenInRow = null;
					try
					{
						parentNodeOfChildrenInRow = app.NodeStore.NodeWithID(listCurrentRow.FirstOrDefault().ParentNodeID);
					}
					catch { }
					int parentGroupSortOrder = 0;
					// The row records its members' parent group SortOrder, looked up through the
					// first member, only when that parent is a Node.Group with a non-zero
					// SortOrder; lookup failures are ignored.
					if (parentNodeOfChildrenInRow != null && parentNodeOfChildrenInRow.Type == "Node.Group")
					{
						parentGroupSortOrder = parentNodeOfChildrenInRow.SortOrder;
					}
					if (parentGroupSortOrder != 0)
					{
						fabricatedRowParentNode.Tags["ParentGroupSortOrder"] = parentGroupSortOrder.ToString();
					}
					string tag = "Browser_Row_Fragment-" + fabricatedRowParentNode.ID;
					Browser_Row_Fragment fragment = Browser_Row_Fragment.newInstance(fabricatedRowParentNode, tag, listChildRowNodeDataViews, nodeJSONForFabricatedRow);
					listChildNodeDataViews.Add(fragment);
				}
			}

			return listChildNodeDataViews;
		}
		#endregion

		#region Bucket Bar
		/// <summary>
		/// Makes the footer visible and adds one of two bars to it. Without a disable message, it
		/// adds the bucket bar, whose labels and button are filled only when a matching bucket
		/// already exists. With a message, it adds the disabled bar and its info button. The views
		/// are found on the activity once the bar is attached.
		/// </summary>
		public void SetUpBucketBar()
		{
			layoutFooter = activity.FindViewById<LinearLayout>(Resource.Id.layoutFooter);
			layoutFooter.Visibility = ViewStates.Visible;

			if (string.IsNullOrEmpty(app.DisableBucketSubmission))
			{
				// Style the bar below the buckets
				LayoutInflater inflater = (LayoutInflater)activity.GetSystemService(Context.LayoutInflaterService);
				layoutBucketBar = inflater.Inflate(Resource.Layout.Snippet_BucketBar_Footer, null) as RelativeLayout;
				layoutFooter.AddView(layoutBucketBar);
				var bucket = app.Buckets.FirstOrDefault(b => b.ID == activity.nodeRoot.Tags["Bucket.ID"]);
				if (bucket != null)
				{
					TextView txtBucketName = activity.FindViewById<TextView>(Resource.Id.txtBasketNodeName);
					txtBucketName.Text = bucket.Name;

					TextView txtBucketTotalPrice = activity.FindViewById<TextView>(Resource.Id.txtBasketTotal);
					try
					{
						// The total is formatted with two decimals in the invariant culture after
						// the localised currency prefix, so 12.5 shows as "12.50". If the
						// localised lookup throws, a fixed currency suffix is used instead.
						txtBucketTotalPrice.Text = app.Localisation.GetStringWithKey("CurrencyPrefixSymbol") + bucket.TotalValue().ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
					}
					catch (Exception)
					{
						txtBucketTotalPrice.Text = bucket.TotalValue().ToString() + " GBP";
					}
					
					TextView itemCountTextView = activity.FindViewById<TextView>(Resource.Id.txtBasketItemCount);
					itemCountTextView.Text = bucket.Items.Count + " " + app.Localisation.GetStringWithKey("ItemsBracket");
					btnBucket = activity.FindViewById<Button>(Resource.Id.btnComplete);
					btnBucket.Text = app.Localisation.GetStringWithKey("Complete");

					// The complete button is enabled, with the normal background, only when the
					// bucket has items.
					if (bucket.Items.Count > 0)
					{
						btnBucket.Enabled = true;
						btnBucket.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.WhiteButton));
					}
					else
					{
						btnBucket.Enabled = false;
						btnBucket.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.WhiteButtonDisabled));
					}

					// The bucket is wrapped in a Java object so it can travel on the button's Tag
					// to btnBucket_Click. Unsubscribing before subscribing keeps a repeated call
					// from attaching the handler twice.
					btnBucket.Tag = new Utilities.JavaLangObjectWrapper<IBucket>(bucket);
					btnBucket.Click -= btnBucket_Click;
					btnBucket.Click += btnBucket_Click;
				}
			}
			else // Consumer has disabled functionality to submit basket
			{
				// Style the bar below the buckets
				LayoutInflater inflater = (LayoutInflater)activity.GetSystemService(Context.LayoutInflaterService);
				layoutDisabledBucketBar = inflater.Inflate(Resource.Layout.Snippet_BucketDisabled_Footer, null) as RelativeLayout;
				layoutFooter.AddView(layoutDisabledBucketBar);
				TextView txtMessage = activity.FindViewById<TextView>(Resource.Id.bucketDisabledTextView);
				txtMessage.Text = app.Localisation.GetStringWithKey("YourBasketIsNotEnabled");
				btnBucketDisabledInfo = activity.FindViewById<Button>(Resource.Id.bucketDisabledBtn);
				btnBucketDisabledInfo.Text = app.Localisation.GetStringWithKey("TapForInfo");
				btnBucketDisabledInfo.Click += btnBucketDisabledInfo_Click;
			}
		}

		public void ShowBucketBar()
		{
			// Both methods toggle the whole footer, so content pinned to the bottom, which shares
			// the footer, is shown or hidden with the bucket bar.
			if (layoutFooter != null)
			{
				layoutFooter.Visibility = ViewStates.Visible;
			}
		}

		public void HideBucketBar()
		{
			if (layoutFooter != null)
			{
				layoutFooter.Visibility = ViewStates.Gone;
			}
		}

		/// <summary>
		/// A non-empty DisableBucketSubmission shows that message in a dialog instead of
		/// submitting. When connected and the bucket in the button's Tag has items, a navigation
		/// node ID is resolved for a "SubmitBucket" action on the root's bucket. A new browser
		/// activity is then started for it on the UI thread. While connecting or offline, a toast
		/// is shown. All exceptions are ignored.
		/// </summary>
		void btnBucket_Click(object sender, EventArgs e)
		{
			try
			{
				if (!string.IsNullOrEmpty(app.DisableBucketSubmission))
				{ // Basket has been supplied with a message to tell the consumer why they cant submit, so show it
					Android.App.AlertDialog.Builder dialogError = new Android.App.AlertDialog.Builder(activity);
					dialogError.SetTitle(app.Localisation.GetStringWithKey("Information"));
					dialogError.SetMessage(app.DisableBucketSubmission);
					dialogError.SetPositiveButton(app.Localisation.GetStringWithKey("OK"), delegate (object s, DialogClickEventArgs args) {
						((Android.App.AlertDialog)s).Dismiss();
					});
					dialogError.Show();
					return;
				}

				if (Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connected)
				{
					Button btn = (Button)sender;

					var bucket = ((Utilities.JavaLangObjectWrapper<IBucket>)btn.Tag).Value;
					if (bucket.Items.Count > 0)
					{

						Dictionary<string, string> dicTemp = new Dictionary<string, string>()
							{
								{ "InitType", "SubmitBucket" },
								{ "BucketID", activity.nodeRoot.Tags["Bucket.ID"] }
							};

						NavigationProcessor.GetNodeIDForNavAction(dicTemp, activity, delegate (string strNodeID) {
							activity.RunOnUiThread(() => {
                                Intent intent = new Intent();
                                intent.SetClass(activity, typeof(ABS_Browser_Activity));
                                intent.PutExtra("NodeID", strNodeID);
                                intent.AddFlags(ActivityFlags.NewTask);
                                StartActivity(intent);
							});
						});
					}
				}
				else if (Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connecting)
				{
					Toast.MakeText(activity, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
				}
				else
				{
					Toast.MakeText(activity, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// Shows the DisableBucketSubmission message in a dismissable dialog, using the
		/// support-library AlertDialog aliased at the top of the file.
		/// </summary>
		void btnBucketDisabledInfo_Click(object sender, EventArgs e)
		{
			AlertDialog.Builder dialogError = new Android.Support.V7.App.AlertDialog.Builder(activity);
			dialogError.SetTitle(app.Localisation.GetStringWithKey("Information"));
			dialogError.SetMessage(app.DisableBucketSubmission);
			dialogError.SetPositiveButton(app.Localisation.GetStringWithKey("OK"), delegate (object s, DialogClickEventArgs eventArgs) {
				((AlertDialog)s).Dismiss();
			});
			dialogError.Show();
		}

		/// <summary>
		/// Refreshes the bucket bar labels and button from the bucket matching the root's
		/// "Bucket.ID". A missing bucket shows zero items and a zero price and disables the button.
		/// It relies on SetUpBucketBar having attached the bar whose views it looks up, and any
		/// exception leaves the bar as it was.
		/// </summary>
		public void RefreshBucketBar()
		{
			try
			{
				if (activity.activityHasBucket)
				{
					if (string.IsNullOrEmpty(app.DisableBucketSubmission))
					{
						// Basket view elements
						RelativeLayout layoutBasketHolder = activity.FindViewById<RelativeLayout>(Resource.Id.layoutBasketHolder);
						var bucket = app.Buckets.FirstOrDefault(b => b.ID == activity.nodeRoot.Tags["Bucket.ID"]);
						TextView txtItemName = activity.FindViewById<TextView>(Resource.Id.txtBasketNodeName);
						TextView txtItemCount = activity.FindViewById<TextView>(Resource.Id.txtBasketItemCount);
						Button btnComplete = activity.FindViewById<Button>(Resource.Id.btnComplete);
						TextView txtItemPrice = activity.FindViewById<TextView>(Resource.Id.txtBasketTotal);

						if (bucket != null)
						{
							txtItemName.Text = bucket.Name;
							try
							{
								txtItemPrice.Text = app.Localisation.GetStringWithKey("CurrencyPrefixSymbol") + bucket.TotalValue().ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
							}
							catch (Exception)
							{
								txtItemPrice.Text = bucket.TotalValue().ToString() + " GBP";
							}
							txtItemCount.Text = bucket.Items.Count + " " + app.Localisation.GetStringWithKey("ItemsBracket");

							if (bucket.Items.Count > 0)
							{
								btnComplete.Enabled = true;
								btnComplete.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.WhiteButton));
							}
							else
							{
								btnComplete.Enabled = false;
								btnComplete.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.WhiteButtonDisabled));
							}
						}
						else
						{
							txtItemCount.Text = "0 " + app.Localisation.GetStringWithKey("ItemsBracket");
							btnComplete.Enabled = false;
							btnComplete.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.WhiteButtonDisabled));
							try
							{
								txtItemPrice.Text = app.Localisation.GetStringWithKey("CurrencyPrefixSymbol") + "0.00";
							}
							catch (Exception)
							{
								txtItemPrice.Text = "0.00 GBP";
							}
						}
					}
				}
			}
			catch (Exception)
			{

			}
		}
		#endregion

		public override void OnActivityResult(int requestCode, int resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);

			// The tag is built the same way ReturnChildNodeDataViews tags image pickers, so
			// activeFormImagePickerFragmentID must hold the picker's node ID before the external
			// activity is launched; otherwise no fragment is found and the result is dropped.
			Browser_FormImagePicker_Fragment cameraFragment = (Browser_FormImagePicker_Fragment)this.ChildFragmentManager.FindFragmentByTag("Browser_FormImagePicker_Fragment-" + activeFormImagePickerFragmentID);
			if (cameraFragment != null)
			{
				cameraFragment.OnActivityResult (requestCode, resultCode, data);
			}
		}

		#region Collapse Support
		/// <summary>
		/// One collapse-set member. ProcessCollapseSets fills NodeID, SetID and Type, and whether
		/// the item sits in listDefaultVisibleItems or listDefaultHiddenItems decides how the set's
		/// state applies to it.
		/// </summary>
		public class CollapseItem
		{
			public string NodeID { get; set; }
			public string SetID { get; set; }
			public string Type { get; set; }
			public bool DefaultVisibility { get; set; }
			public bool InvertState { get; set; }
		}
		#endregion
	}
}
