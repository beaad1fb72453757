using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using Android.Accounts;

using Uri = System.Uri;


using System.Diagnostics;

/** This, central to our idea to maintain type safety of our nodes now, is the central way to represent rows. 

The aim here is to keep the ListFragment as a wrapper around row fragments, so that we can have clear separate rows
across the screen in parallel with one another

If we don't do this, our experience with the hierarchial approach - each time we've sought increased complexity we've had to redo things
to break things up more logically, analytically, and split the behaviours into self-contained chunks which don't inter-dependent
upon storyboards during scrolling, for example, crashing the app by querying the events against incorrect assumptions - we've found for a while
it's harder to maintain our patterns of version updating from the ground up.

 **/

using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Support.V4.View;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Core
{
	public class RowFragment_v2 : Android.Support.V4.App.Fragment
	{

		public List<Tuple<INode, int, int>> rowAdjacentNodeList;

		/** For rows generated from a Table **/
		public float rowWidth;

		CoreApplication app;
		Base_ActionBarActivity baseActivity;

		public bool measureNodeHeights;
		public string tagName;
		public ViewGroup fragmentView;


		public RowFragment_v2()
		{
		}

		public static RowFragment_v2 newInstance(IEnumerable<Tuple<INode, int, int>> rowAdjacentNodes, float rowWidth, bool measureNodeHeights = false)
		{
			var frag = new RowFragment_v2();
			frag.rowAdjacentNodeList = rowAdjacentNodes.ToList();
			frag.rowWidth = rowWidth;
			frag.measureNodeHeights = measureNodeHeights;

			// All it takes to create a unique row tag id - leave this as static and maybe this will work within the framework
			// also means all views are automatically within their own storyboard instance and the ChildFragmentManager can manage them effectively as a list.
			var tagName = rowAdjacentNodes.ToList().Select(tup => tup.Item1.ID).Aggregate((i, j) => i + '|' + j);
			frag.tagName = tagName;

			return frag;
		}

		public override void OnSaveInstanceState(Bundle savedInstanceState)
		{
			// This is with storing rowWidth as a float across state changes so we 
			// definitely have the rowWidth value as this will crash if we don't,
			// as core integrity check. Maybe better to check against null reference and regenerate the dam row.

			savedInstanceState.PutFloat("RowWidth", rowWidth);
			savedInstanceState.PutBoolean("MeasureNodeHeights", measureNodeHeights);

			savedInstanceState.PutString("RowAdjacentNodeListToRestore", SaveRowAdjacentNodeList());

			base.OnSaveInstanceState(savedInstanceState);
		}

		// Restoration state variables must be parcelable or serializable
		// We use a combined tactic and to create attach our fragments for the controls
		// We create one Storyboard per row here _if we need it_
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{

			app = (CoreApplication)Activity.Application;

			/** Restore Saved State **/
			if (bundle != null)
			{
				// Subclass restoration variables
				rowWidth = bundle.GetFloat("RowWidth");
				measureNodeHeights = bundle.GetBoolean("MeasureNodeHeights", measureNodeHeights);

				rowAdjacentNodeList = RestoreRowAdjacentNodeList(bundle.GetString("RowAdjacentNodeListToRestore"));
			}

			// Inflate layout after our string converted is sure its fine.

			fragmentView = (LinearLayout)inflater.Inflate(Resource.Layout.LinearLayout_Row_v3, container, false);

			try
			{
				Android.Support.V4.App.FragmentTransaction fragmentTransaction = ChildFragmentManager.BeginTransaction();


				// Add each child view of the fragment
				if (rowAdjacentNodeList != null)
				{
					rowAdjacentNodeList.ForEach(adjacentNode =>
					{
						if (ChildFragmentManager.FindFragmentByTag(adjacentNode.Item1.ID) != null)
						{
							return;
						}

						/** Forget shared interfaces as the code will likely eventually become sooo custom (ie. Node specific) through 2016 and beyond
                        * that we won't be able to scale attach them all up easily.
                        **/
						if (adjacentNode.Item1 is Node.Media.Image)
						{
							ImageFragment_v2 imageFragment = (ImageFragment_v2.newInstance(adjacentNode.Item1, rowWidth, adjacentNode.Item3));
							fragmentTransaction.Add(fragmentView.Id, imageFragment, adjacentNode.Item1.ID);
						}
						else if (adjacentNode.Item1 is Node.FormControls.TextBox)
						{

							// Contextual fix for cycling - aiming to get this UI element into the toolbar so it always stays at the top
							if (adjacentNode.Item1.HasTags() && adjacentNode.Item1.Tags.ContainsKey("Style.Cell.PinToTop") && adjacentNode.Item1.Tags.ContainsKey("Style.Cell.PostbackUri"))
							{
								if (baseActivity != null)
								{
									if (baseActivity.GetType() == typeof(Core.CycleHireActivity))
									{
										var cycleHireActivity = (CycleHireActivity)baseActivity;
										cycleHireActivity.AddAutoCompleteTextBoxToToolbar(adjacentNode.Item1);
									}
								}
							}
							else
							{

								TextBoxFragment_v2 textBoxfragment = (TextBoxFragment_v2.newInstance(adjacentNode.Item1, rowWidth, adjacentNode.Item3, false));
								fragmentTransaction.Add(fragmentView.Id, textBoxfragment, adjacentNode.Item1.ID);
							}
						}
						else
						{

							NodeFragment_v2 nodeFragment = (NodeFragment_v2.newInstance(adjacentNode.Item1, rowWidth, adjacentNode.Item3));
							fragmentTransaction.Add(fragmentView.Id, nodeFragment, adjacentNode.Item1.ID);
						}
					});
				}

				fragmentTransaction.Commit();

				if (measureNodeHeights)
				{
					GlobalLayoutListener gll = null;

					gll = new GlobalLayoutListener(() =>
					{

						int childHeight = 0;

						for (int index = 0; index < fragmentView.ChildCount; index++)
						{
							View view = fragmentView.GetChildAt(index);

							view.Measure(View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified),
										View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified));

							// Rather than 0 returning for the width of anything within the row, it now gives us
							// the height we need to adjust the fragment overall as a whole after the Ondraw() has been run.

							// Slightly unusually this is based on how big these elements are in the storyboard.
							int height = view.MeasuredHeight;

							if (height > childHeight)
							{
								childHeight = height;
							}

						};

						LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams((int)rowWidth, childHeight);
						fragmentView.LayoutParameters = lp;

						fragmentView.ViewTreeObserver.RemoveOnGlobalLayoutListener(gll);
					});

					fragmentView.ViewTreeObserver.AddOnGlobalLayoutListener(gll);
				}

			}
			catch (Exception exc)
			{
				System.Console.WriteLine("CycleHireRowFragment error caught: " + exc.ToString());
			}


			/** Set the parent as our return fragmentView **/
			return fragmentView;

		}

		public override void OnAttach(Context context)
		{
			base.OnAttach(context);
			// We record the context to cast to our main UI activity if we want reply further below
			baseActivity = (Base_ActionBarActivity)context;
		}

		public string SaveRowAdjacentNodeList()
		{
			var rowAdjacentNodeListToRestore = new List<Tuple<string, int, int>>();
			if (rowAdjacentNodeList != null)
			{
				rowAdjacentNodeList.ForEach(adjacentNode =>
				{
					rowAdjacentNodeListToRestore.Add(Tuple.Create(adjacentNode.Item1.ID, adjacentNode.Item2, adjacentNode.Item3));
				});
			}

			return JsonConvert.SerializeObject(rowAdjacentNodeListToRestore);
		}

		public List<Tuple<INode, int, int>> RestoreRowAdjacentNodeList(string json)
		{
			var rowAdjacentNodeListToRestore = JsonConvert.DeserializeObject<List<Tuple<string, int, int>>>(json);

			var rowAdjacentNodeListRestored = new List<Tuple<INode, int, int>>();
			if (rowAdjacentNodeListToRestore != null)
			{
				rowAdjacentNodeListToRestore.ForEach(adjacentNodeRestored =>
				{
					rowAdjacentNodeListRestored.Add(Tuple.Create(app.NodeStore.NodeWithID(adjacentNodeRestored.Item1),
																adjacentNodeRestored.Item2, adjacentNodeRestored.Item3));
				});
			}

			return rowAdjacentNodeListRestored;
		}
	}
}
