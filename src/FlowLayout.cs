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
