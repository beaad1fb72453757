using System;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Core
{
	public class FlowLayout : ViewGroup
	{
		public FlowLayout (Context context) : base (context)
		{
		}

		public FlowLayout (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		// Iterator cells and side-by-side rows are added after the rest: each goes before the first cell
		// that sorts after it, by the sort-order tags in the views' FragmentViewTag
		public override void AddView (View child, int index, LayoutParams @params)
		{
			INode node = NodeOf (child);
			if (index < 0 && node != null && (node.HasTag ("IteratorParentSortOrder") || node.Type == "Node.Layout.Row")) {
				var place = Place (node);
				index = 0;
				while (index < ChildCount && Place (NodeOf (GetChildAt (index))).CompareTo (place) <= 0)
					index++;
			}
			base.AddView (child, index, @params);
		}

		static INode NodeOf (View view)
		{
			var tag = view.Tag as Utilities.JavaLangObjectWrapper<FragmentViewTag>;
			return tag == null ? null : tag.Value.node;
		}

		// The cell's place: its iterator's, group's or own sort order, then its place inside that
		(int, int) Place (INode node)
		{
			var activity = Context as Base_ActionBarActivity;
			if (node == null || (activity != null && activity.nodeRoot != null && node.ID == activity.nodeRoot.ID))
				return (int.MinValue, int.MinValue);
			if (node.HasTag ("IteratorParentSortOrder") && node.HasTag ("IteratorChildIndex"))
				return (int.Parse (node.Tags ["IteratorParentSortOrder"]), int.Parse (node.Tags ["IteratorChildIndex"]));
			if (node.HasTag ("ParentGroupSortOrder"))
				return (int.Parse (node.Tags ["ParentGroupSortOrder"]), node.SortOrder);
			INode parent = ((CoreApplication) Android.App.Application.Context).NodeStore.NodeWithID (node.ParentID);
			return parent != null && parent.Type == "Node.Group" ? (parent.SortOrder, node.SortOrder) : (node.SortOrder, int.MinValue);
		}

		protected override void OnMeasure (int widthMeasureSpec, int heightMeasureSpec)
		{
			int width = MeasureSpec.GetSize (widthMeasureSpec);
			for (int i = 0; i < ChildCount; i++)
				MeasureChild (GetChildAt (i), widthMeasureSpec, heightMeasureSpec);
			SetMeasuredDimension (width, ResolveSize (PlaceChildren (width, false), heightMeasureSpec));
		}

		protected override void OnLayout (bool changed, int l, int t, int r, int b)
		{
			PlaceChildren (r - l, true);
		}

		// Lays the children left to right, starting a new row when the next one does not fit,
		// and returns the height used.
		int PlaceChildren (int width, bool layout)
		{
			int x = PaddingLeft, y = PaddingTop, rowHeight = 0;
			for (int i = 0; i < ChildCount; i++) {
				View child = GetChildAt (i);
				if (child.Visibility == ViewStates.Gone)
					continue;
				if (x > PaddingLeft && x + child.MeasuredWidth > width - PaddingRight) {
					x = PaddingLeft;
					y += rowHeight;
					rowHeight = 0;
				}
				if (layout)
					child.Layout (x, y, x + child.MeasuredWidth, y + child.MeasuredHeight);
				x += child.MeasuredWidth;
				rowHeight = Math.Max (rowHeight, child.MeasuredHeight);
			}
			return y + rowHeight + PaddingBottom;
		}
	}
}
