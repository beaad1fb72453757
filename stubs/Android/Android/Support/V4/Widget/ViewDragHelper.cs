// Stands in for the Android support library: Android.Support.V4.Widget.ViewDragHelper (a slide moves the view to its
// destination at once and settles on the next frame; no touch dragging).
using Android.Views;

namespace Android.Support.V4.Widget
{
	using View = Android.Views.View;

	public partial class ViewDragHelper : Java.Lang.Object
	{
		public const int StateIdle = 0;
		public const int StateDragging = 1;
		public const int StateSettling = 2;

		readonly Callback callback;
		View captured;
		int state;

		ViewDragHelper (Callback callback)
		{
			this.callback = callback;
		}

		/// <summary>
		/// Sensitivity and the parent are ignored in this stub.
		/// </summary>
		public static ViewDragHelper Create (ViewGroup forParent, float sensitivity, Callback cb)
		{
			return new ViewDragHelper (cb);
		}

		/// <summary>
		/// Touches are never intercepted or handled in this stub, so no drag starts, unlike the
		/// real helper.
		/// </summary>
		public bool ShouldInterceptTouchEvent (MotionEvent ev)
		{
			return false;
		}

		public void ProcessTouchEvent (MotionEvent ev)
		{
		}

		public bool SmoothSlideViewTo (View child, int finalLeft, int finalTop)
		{
			captured = child;
			return SettleTo (finalLeft, finalTop);
		}

		public bool SettleCapturedViewAt (int finalLeft, int finalTop)
		{
			if (captured == null)
				throw new Java.Lang.IllegalStateException ("Cannot settleCapturedViewAt outside of a call to Callback#onViewReleased");
			return SettleTo (finalLeft, finalTop);
		}

		bool SettleTo (int left, int top)
		{
			var v = captured;
			int dx = left - v.Left;
			int dy = top - v.Top;
			if (dx == 0 && dy == 0) {
				SetState (StateIdle);
				return false;
			}
			// The view jumps to its destination at once; the real helper animates it over frames.
			v.Layout (left, top, left + v.Width, top + v.Height);
			callback.OnViewPositionChanged (v, left, top, dx, dy);
			SetState (StateSettling);
			Android.OS.Looper.MainLooper.Post (() => ContinueSettling (false));
			return true;
		}

		public bool ContinueSettling (bool deferCallbacks)
		{
			if (state == StateSettling)
				SetState (StateIdle);
			return false;
		}

		void SetState (int newState)
		{
			if (state == newState)
				return;
			state = newState;
			callback.OnViewDragStateChanged (newState);
			if (newState == StateIdle)
				captured = null;
		}

		public abstract partial class Callback : Java.Lang.Object
		{
			public abstract bool TryCaptureView (View child, int pointerId);

			public virtual void OnViewDragStateChanged (int state)
			{
			}

			public virtual void OnViewPositionChanged (View changedView, int left, int top, int dx, int dy)
			{
			}

			public virtual void OnViewReleased (View releasedChild, float xvel, float yvel)
			{
			}

			public virtual int GetViewVerticalDragRange (View child)
			{
				return 0;
			}

			public virtual int ClampViewPositionVertical (View child, int top, int dy)
			{
				return 0;
			}
		}
	}
}
