/*
 * A ScrollView that reports each scroll change to one optional listener and can be frozen. With
 * scrollable false it neither handles nor intercepts touches, so drags no longer scroll it, while
 * its children still receive their touches.
 */
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Core
{
	public class EndlessScrollView : ScrollView
	{
		ScrollViewListener scrollViewListener = null;
		public bool scrollable = true;

		public EndlessScrollView (Context context) : base (context)
		{
		}

		public EndlessScrollView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public interface ScrollViewListener
		{
			void OnScrollChanged (EndlessScrollView scrollView, int l, int t, int oldl, int oldt);
		}

		/// <summary>
		/// Only one listener is kept: a later call replaces it, and null removes it.
		/// </summary>
		public void setOnScrollViewListener (ScrollViewListener scrollViewListener)
		{
			this.scrollViewListener = scrollViewListener;
		}

		protected override void OnScrollChanged (int l, int t, int oldl, int oldt)
		{
			base.OnScrollChanged (l, t, oldl, oldt);
			if (scrollViewListener != null)
				scrollViewListener.OnScrollChanged (this, l, t, oldl, oldt);
		}

		public override bool OnTouchEvent (MotionEvent e)
		{
			// && short-circuits, so when frozen the base handler never runs and the event is left
			// unconsumed.
			return scrollable && base.OnTouchEvent (e);
		}

		public override bool OnInterceptTouchEvent (MotionEvent e)
		{
			return scrollable && base.OnInterceptTouchEvent (e);
		}
	}
}
