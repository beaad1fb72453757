/*
 * An ImageButton that dims to 60% opacity when pressed and returns to full opacity on release or
 * cancel, leaving click handling to the base class.
 */
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Core.Controls
{
	public class TouchHighlightImageButton : ImageButton
	{
		public TouchHighlightImageButton (Context context) : base (context)
		{
		}

		public TouchHighlightImageButton (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public override bool OnTouchEvent (MotionEvent e)
		{
			if (e.Action == MotionEventActions.Down)
				Alpha = 0.6f;
			else if (e.Action == MotionEventActions.Up || e.Action == MotionEventActions.Cancel)
				Alpha = 1f;
			return base.OnTouchEvent (e);
		}
	}
}
