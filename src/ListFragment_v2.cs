using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Uri = System.Uri;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;

using Core;

using Android.Views.Animations;


namespace Core
{
	// Invoked from BrowserFragment to represent the list of links available on the current screen.
	public class ListFragment_v2 : Android.Support.V4.App.Fragment
	{

		public int iteratorIndex = 1;

		CoreApplication app;
		Base_ActionBarActivity baseActivity;

		string nodeID;
		List<INode> listNodes;
		public LinearLayout layoutListRoot;

		// All used for generating similar layout to layout used over the years, where list contains both row views,
		// and singlular views. This simulates at the current time the current design. We could change this to a better
		// design in future.
		List<Tuple<INode, int, int>> listRowAdjacentNodes;
		INode node;
		List<RowFragment_v2> listRowFragment;
		List<string> listRowFragmentTagNames; // A list of the unique row tag names found in the ChildFragmentManager for removal on RemoveRowFragments.

		public bool isInContextView;
		public bool enableUpdate;
		public string updateUri;


		public bool addSpacer;
		public SpaceFragment_v2 spacerFragBottom;

		public bool isInDrawer;

		public ListFragment_v2()
		{
		}

		public ListFragment_v2(string _nodeID, List<INode> _listNodes,
			bool _isInContextView = false,
			bool _enableUpdate = false, string _updateUri = "",
			bool addSpacer = true,
			bool _isInDrawer = false)
		{
			this.nodeID = _nodeID;
			this.listNodes = _listNodes;

			this.isInContextView = _isInContextView;
			this.enableUpdate = _enableUpdate;
			this.updateUri = _updateUri;

			this.addSpacer = addSpacer;

			this.isInDrawer = _isInDrawer;
		}

		public override void OnSaveInstanceState(Bundle savedInstanceState)
		{
			savedInstanceState.PutString("NodeID", nodeID);
			savedInstanceState.PutStringArrayList("ListRowFragmentTagNames", listRowFragmentTagNames);

			base.OnSaveInstanceState(savedInstanceState);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			app = (CoreApplication)Context.ApplicationContext;

			// Just to show we always measure the content of this, as it's a strange special case.
			// We don't really anticipate having many of these drawers.
			if (isInDrawer)
			{
				System.Console.WriteLine();
			}


			layoutListRoot = inflater.Inflate(Resource.Layout.LinearLayout_Rows_v3, container, false) as LinearLayout;

			#region Shuffled_Heavily
			if (savedInstanceState != null)
			{
				// Restore name of node for this list
				nodeID = savedInstanceState.GetString("NodeID");

				// Restore collection/list of childNodes
				listNodes = app.NodeStore.Descendants(savedInstanceState.GetString("NodeID")).ToList();

				// Restore the strings that will let us access and find these lists already in the fragment manager
				var tagNames = savedInstanceState.GetStringArrayList("ListRowFragmentTagNames");
				listRowFragmentTagNames = tagNames.ToList();

				// Now destroy the rows
				RemoveRowFragments(listRowFragmentTagNames);
			}
			#endregion

			node = app.NodeStore.NodeWithID(nodeID);


			/** Detect if there's an Iterator Node - if so only display a limited amount of wrapped child nodes **/
			if (listNodes != null)
			{
				// New VoucherIterator is (a.Count)
				if (listNodes.OfType<Node.Iterator>().Any())
				{
					listNodes.AddRange(AddIteratedNodes(listNodes));

					if (baseActivity != null)
					{
						if (baseActivity.GetType() == typeof(ABS_Browser_Activity))
						{
							var activityMain = (ABS_Browser_Activity)baseActivity;
							activityMain.activityHasIteratedNodesToRefresh = true;
						}
					}
				}
			}

			#region Shuffled_Heavily
			/** Add the rows **/
			AddRowFragments();
			#endregion

			return layoutListRoot;
		}

		public List<INode> AddIteratedNodes(List<INode> _listNodes)
		{
			List<INode> listVoucherIterators = new List<INode>();

			_listNodes.ForEach(childNode =>
			{
				if (childNode is Node.Iterator)
				{

					var nodeIterator = (Node.Iterator)childNode;
					var rowNodes = app.NodeStore.Children(childNode.ID).OrderBy(node => { return node.SortOrder; }).ToList(); /** Get the child cell nodes of this Iterator **/

					switch (nodeIterator.IteratorType)
					{
						case IteratorType.ActiveVouchers:
							var restoredVariableList = CoreListFragment.ProcessVoucherIterators(nodeIterator, rowNodes, app, baseActivity, iteratorIndex);
							if (restoredVariableList != null)
							{
								listVoucherIterators.AddRange(restoredVariableList);
							}
							break;
						case IteratorType.Unknown:
							break;
					};

				}
			});

			return listVoucherIterators;
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
		}

		public override void OnAttach(Context context)
		{
			base.OnAttach(context);
			// We record the context to cast to our main UI activity if we want reply further below

			baseActivity = (Base_ActionBarActivity)context;
		}

		public void RefreshRowFragments(IEnumerable<INode> listRefreshedNodes)
		{
			// If something has changed, the old row fragments are cleared down preemptively
			// It's found much easier to do it this way and I can't remember why I didn't do it first
			// We may be overlooking the fact that fragments have a different existence to NodeModel nodes
			// causing us potential problems.

			listNodes = listRefreshedNodes.ToList();

			// New VoucherIterator is (a.Count)
			listNodes.AddRange(AddIteratedNodes(listNodes));

			RemoveRowFragments(listRowFragmentTagNames);
			AddRowFragments();
		}

		public void AddRowFragments()
		{
			listRowAdjacentNodes = new List<Tuple<INode, int, int>>();
			listRowFragment = new List<RowFragment_v2>();
			listRowFragmentTagNames = new List<string>();

			// A new list structure for quite some time will be laid out here, one which contains rows
			// rather than just adjacents of 100 percent width.
			// Rows might be just a single 100 wide item, or 40 + 30 + 30 wide objects contained within.
			// A tuple is used so we also have the number of the row,
			// so we can extract the nuggets of rows in reverse sorted form without getting lost.
			int runningRowTally = 0;
			int rowNumber = 1;

			// This is a slight design overhead until the time comes the entire graph is based on tags rather than
			// different models hidden below the graph in the engine.
			listNodes.OrderBy(node => { return node.SortOrder; }).ForEach(node =>
			{
				int width = 100;

				if (node.Tags != null)
				{
					if (node.Tags.ContainsKey("Style.Cell.Width"))
					{
						var tagWidth = node.Tags["Style.Cell.Width"];
						int parsedWidth;
						if (!string.IsNullOrEmpty(tagWidth) && Int32.TryParse(tagWidth.TrimEnd('%'), out parsedWidth))
						{
							width = parsedWidth;
						}
					}
				}

				if (width != 100)
				{
					runningRowTally += width;

					if (runningRowTally == 100)
					{
						listRowAdjacentNodes.Add(new Tuple<INode, int, int>(node, rowNumber, width));
						rowNumber++;
						runningRowTally = 0;
					}
					else
					{
						listRowAdjacentNodes.Add(new Tuple<INode, int, int>(node, rowNumber, width));
					}
				}
				else
				{
					listRowAdjacentNodes.Add(new Tuple<INode, int, int>(node, rowNumber, 100));
					rowNumber++;
					runningRowTally = 0;
				}
			});

			// Now the list of nodes nice and contained in a format I want to see them in,
			// to process equals to the normal design of rows being created.
			if (listRowAdjacentNodes.Count > 0)
			{
				var numberOfRows = listRowAdjacentNodes.Select(item => item.Item2).Max();

				// We do +1 so it doesn't jump one beyond
				for (int j = 1; j < numberOfRows + 1; j++)
				{
					// A representation of a row of nodes is created here as "IEnumerable".
					// This is no biggy as we can just add them directly to the FragmentManager and the AddControl
					// will deal with them from the IEnumerable.
					var listRowCollections = from v in listRowAdjacentNodes where v.Item2 == j select v;

					if (isInDrawer)
					{
						int padding = (int)Activity.Resources.GetDimension(Resource.Dimension.ContainerIconPadding);
						listRowFragment.Add(RowFragment_v2.newInstance(listRowCollections, padding));
					}
					else
					{
						if (isInContextView == false)
						{

							listRowFragment.Add(RowFragment_v2.newInstance(listRowCollections, baseActivity.activityWidthPx));
						}
						else
						{
							listRowFragment.Add(RowFragment_v2.newInstance(listRowCollections, baseActivity.activityWidthPx, true));
						}
					}
				}
			}

			try
			{
				// Take the list of fragments we created above in the earlier loop process and add them to the ChildFragmentManager
				listRowFragment.ForEach(rowFragment =>
				{
					if (rowFragment != null)
					{
						// What's required is full attach to fragment transactions, rather than static attach methods
						ChildFragmentManager.BeginTransaction().
						 SetCustomAnimations(Resource.Animation.abc_fade_in, Resource.Animation.abc_fade_out). /* slide animations */
											  Add(layoutListRoot.Id, rowFragment, rowFragment.tagName).CommitAllowingStateLoss();
						listRowFragmentTagNames.Add(rowFragment.tagName);
					}
				});

				if (addSpacer)
				{
					spacerFragBottom = new SpaceFragment_v2();
					ChildFragmentManager.BeginTransaction().
					 SetCustomAnimations(Resource.Animation.abc_fade_in, Resource.Animation.abc_fade_out). /* slide animations */
										  Add(layoutListRoot.Id, spacerFragBottom, "endScrollViewSpacer").CommitAllowingStateLoss();
				}
			}
			catch
			{
				// NB - Just catches "ChildFagmentManager has been dopped" errors
				// from the assumed cycle timing issue that is impossible to replicate.
			}
		}

		public void RemoveRowFragments(List<string> listRowFragmentTagNames)
		{
			// CRASH: This generates an overall UI crash related to iterators when empty lists of rows are passed in 
			// by RefreshRowFragments, in this case during the initial IteratorType.ActiveVouchers+IteratorLoadingIndicator
			// night cycle.

			try
			{
				if (listRowFragmentTagNames.Count != 0)
				{
					// If we can't find the fragment managed node - why make life hard? Just set up a transaction and begin

					Android.Support.V4.App.FragmentTransaction fragmentTransactionRemove = ChildFragmentManager.BeginTransaction();

					listRowFragmentTagNames.ForEach(tagName =>
					{
						var node = ChildFragmentManager.FindFragmentByTag(tagName);

						if (node != null)
						{
							fragmentTransactionRemove.Remove(node).SetTransition((int)FragmentTransit.ExitMask);
						}
					});

					// Need to remove the end scroller as well - otherwise it could introduce an issue later on
					if (spacerFragBottom != null)
					{
						fragmentTransactionRemove.Remove(spacerFragBottom);
					}

					listRowFragmentTagNames.Clear();
					fragmentTransactionRemove.CommitAllowingStateLoss();
				}
			}
			catch
			{
				// NB - Just catches "ChildFagmentManager has been dropped" errors
				// from the assumed cycle timing issue that is impossible to replicate.
			}
		}

	}

}
