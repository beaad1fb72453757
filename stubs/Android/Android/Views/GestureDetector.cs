// Stands in for Mono.Android: Android.Views.GestureDetector (down, scroll, tap-up and fling from the events it is given).
using System;
using Android.Content;
using Android.Runtime;

namespace Android.Views
{
	public partial class GestureDetector : Java.Lang.Object
	{
		readonly IOnGestureListener listener;
		IOnDoubleTapListener doubleTapListener;
		MotionEvent down;
		float lastX, lastY;
		bool scrolling;

		public GestureDetector (IOnGestureListener listener)
		{
			this.listener = listener;
			doubleTapListener = listener as IOnDoubleTapListener;
		}

		public GestureDetector (Context context, IOnGestureListener listener) : this (listener)
		{
		}

		public bool IsLongpressEnabled { get; set; } = true;

		public void SetOnDoubleTapListener (IOnDoubleTapListener onDoubleTapListener)
		{
			doubleTapListener = onDoubleTapListener;
		}

		/// <summary>
		/// Long press, show press and double tap are never detected, so IsLongpressEnabled has no
		/// effect.
		/// </summary>
		public bool OnTouchEvent (MotionEvent ev)
		{
			switch (ev.ActionMasked) {
			case MotionEventActions.Down:
				down = MotionEvent.Obtain (ev);
				lastX = ev.GetX ();
				lastY = ev.GetY ();
				scrolling = false;
				return listener.OnDown (ev);
			case MotionEventActions.Move:
				if (down == null)
					return false;
				float dx = lastX - ev.GetX (), dy = lastY - ev.GetY ();
				// Fixed 24-pixel slop; Android takes it from ViewConfiguration.
				if (!scrolling && Math.Abs (ev.GetX () - down.GetX ()) < 24 && Math.Abs (ev.GetY () - down.GetY ()) < 24)
					return false;
				scrolling = true;
				lastX = ev.GetX ();
				lastY = ev.GetY ();
				return listener.OnScroll (down, ev, dx, dy);
			case MotionEventActions.Up:
				if (down == null)
					return false;
				var start = down;
				down = null;
				if (!scrolling) {
					bool handled = listener.OnSingleTapUp (ev);
					if (doubleTapListener != null)
						handled |= doubleTapListener.OnSingleTapConfirmed (ev);
					return handled;
				}
				// Averages velocity over the whole gesture against a fixed 150 px/s; Android
				// tracks recent motion.
				float seconds = Math.Max (0.001f, (ev.EventTime - start.EventTime) / 1000f);
				float vx = (ev.GetX () - start.GetX ()) / seconds, vy = (ev.GetY () - start.GetY ()) / seconds;
				if (Math.Abs (vx) > 150 || Math.Abs (vy) > 150)
					return listener.OnFling (start, ev, vx, vy);
				return false;
			case MotionEventActions.Cancel:
				down = null;
				return false;
			}
			return false;
		}

		public interface IOnGestureListener : IJavaObject
		{
			bool OnDown (MotionEvent e);
			bool OnFling (MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
			void OnLongPress (MotionEvent e);
			bool OnScroll (MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
			void OnShowPress (MotionEvent e);
			bool OnSingleTapUp (MotionEvent e);
		}

		public interface IOnDoubleTapListener : IJavaObject
		{
			bool OnDoubleTap (MotionEvent e);
			bool OnDoubleTapEvent (MotionEvent e);
			bool OnSingleTapConfirmed (MotionEvent e);
		}

		public partial class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener, IOnDoubleTapListener
		{
			public virtual bool OnDown (MotionEvent e) { return false; }
			public virtual bool OnFling (MotionEvent e1, MotionEvent e2, float velocityX, float velocityY) { return false; }
			public virtual void OnLongPress (MotionEvent e) { }
			public virtual bool OnScroll (MotionEvent e1, MotionEvent e2, float distanceX, float distanceY) { return false; }
			public virtual void OnShowPress (MotionEvent e) { }
			public virtual bool OnSingleTapUp (MotionEvent e) { return false; }
			public virtual bool OnDoubleTap (MotionEvent e) { return false; }
			public virtual bool OnDoubleTapEvent (MotionEvent e) { return false; }
			public virtual bool OnSingleTapConfirmed (MotionEvent e) { return false; }
		}
	}
}
