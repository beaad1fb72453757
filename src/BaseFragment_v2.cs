/*
 * A base for fragments that each show one node as a cell in a row. It takes its activity and
 * application when attached, and it saves the node id, row width and width percentage with the
 * instance state. InitialiseBaseLayout restores them and builds the cell; subclasses fill
 * layoutInner.
 */
using System;

using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Core
{
	public class BaseFragment_v2 : Android.Support.V4.App.Fragment
	{
		public INode node;
		public float rowWidth;
		public int nodePercentageWidth;
		public RelativeLayout layoutInner;
		public Base_ActionBarActivity baseActivity;
		public CoreApplication app;

		public float fragIntWidthPx {
			// The cell's width in pixels. For example, a 1080 px row and 25 percent give 270 px.
			get { return rowWidth * nodePercentageWidth / 100f; }
		}

		public override void OnAttach (Context context)
		{
			base.OnAttach (context);
			// The host must be a Base_ActionBarActivity; any other host makes this cast throw.
			baseActivity = (Base_ActionBarActivity)context;
			app = (CoreApplication)baseActivity.Application;
		}

		public override void OnSaveInstanceState (Bundle savedInstanceState)
		{
			if (node != null)
				savedInstanceState.PutString ("NodeID", node.ID);
			savedInstanceState.PutFloat ("RowWidth", rowWidth);
			savedInstanceState.PutInt ("NodePercentageWidth", nodePercentageWidth);
			base.OnSaveInstanceState (savedInstanceState);
		}

		/// <summary>
		/// Builds the cell: a root as wide as the node's share of the row, holding layoutInner,
		/// which carries the node's cell styles (the width share is already in the root).
		/// </summary>
		public View InitialiseBaseLayout (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			if (savedInstanceState != null) {
				// A node that is already set is kept; only a missing node is looked up by the
				// saved id.
				node = node ?? app.NodeStore.NodeWithID (savedInstanceState.GetString ("NodeID"));
				rowWidth = savedInstanceState.GetFloat ("RowWidth");
				nodePercentageWidth = savedInstanceState.GetInt ("NodePercentageWidth");
			}

			var root = new RelativeLayout (Context);
			root.LayoutParameters = new LinearLayout.LayoutParams ((int)fragIntWidthPx, ViewGroup.LayoutParams.WrapContent);
			layoutInner = new RelativeLayout (Context);
			layoutInner.LayoutParameters = new RelativeLayout.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
			root.AddView (layoutInner);

			if (node != null) {
				// The width tag is blanked because the root already has the width share;
				// SetContainerStyles would otherwise apply the percentage a second time.
				// fragIntWidthPx is passed as the width to measure margins and padding against.
				var cellStyle = new BrowserViewHelper.CellStyle (node) { strStyleCellWidth = string.Empty };
				BrowserViewHelper.SetContainerStyles (baseActivity, cellStyle, layoutInner, node.ID, fragIntWidthPx);
			}
			return root;
		}

		public float SetFontSizeInSp (string fontSize)
		{
			return BrowserViewHelper.SetFontSizeInSp (fontSize);
		}

		public void Navigate_Click (object sender, EventArgs e)
		{
			if (node != null)
				NavigationProcessor.StartNavigationIntent (node, Activity);
		}
	}
}
