/*
 * A ScrollView that tracks whether it is scrolled to its top, passes scroll changes to an optional
 * listener, and feeds touch events to a GestureDetector that sorts flings into four swipe
 * directions. The at-top flag set in OnScrollChanged is read when a downward swipe is detected.
 * That swipe closes the slider on the hosting activity only while the view is at its top. Every
 * touch event also reaches the base ScrollView, so normal scrolling keeps working alongside swipe
 * detection.
 */
namespace Core
{
    using Android.Content;
    using Android.Views;
    using Android.Widget;
    using Android.Util;
    using Java.Lang;
    using System;

    public class GestureScrollView_v2 : ScrollView, View.IOnTouchListener, GestureDetector.IOnGestureListener
    {
        /// <summary>
        /// Created in every constructor with this view as its listener, so the detector's callbacks
        /// arrive at OnDown, OnFling and the other listener methods below.
        /// </summary>
        GestureDetector gestureDetector = null;
        private ScrollViewListener scrollViewListener = null;
        /// <summary>
        /// When false, OnTouchEvent skips the detector and no swipe callbacks fire, while scrolling
        /// still works.
        /// </summary>
        public bool detectGestures = true;
        /// <summary>
        /// Starts true because a new ScrollView sits at offset zero, and is recomputed on each
        /// scroll change.
        /// </summary>
        public bool scrollViewIsAtTop = true;

        public GestureScrollView_v2(Context context) : base(context)
        {
            this.gestureDetector = new GestureDetector(this);
        }

        public GestureScrollView_v2(Context context, IAttributeSet attrs, int defStyle) :
                base(context, attrs, defStyle)
        {
            this.gestureDetector = new GestureDetector(this);
        }

        public GestureScrollView_v2(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            this.gestureDetector = new GestureDetector(this);
        }

        public interface ScrollViewListener
        {
            /// <summary>
            /// l and t are the new horizontal and vertical scroll offsets, and oldl and oldt are
            /// the previous ones.
            /// </summary>
            void OnScrollChanged(GestureScrollView_v2 v, int l, int t, int oldl, int oldt);

        }

        public void setOnScrollViewListener(ScrollViewListener scrollViewListener)
        {
            this.scrollViewListener = scrollViewListener;
        }

        protected override void OnScrollChanged(int l, int t, int oldl, int oldt)
        {
            base.OnScrollChanged(l, t, oldl, oldt);
            if (scrollViewListener != null)
            {
                scrollViewListener.OnScrollChanged(this, l, t, oldl, oldt);
            }

            // Only a vertical offset of exactly 0 counts as the top; for example, t = 1 sets the
            // flag to false.
            if (t == 0)
            {
                scrollViewIsAtTop = true;
            }
            else
            {
                scrollViewIsAtTop = false;
            }
        }

        public override bool OnTouchEvent(MotionEvent ev)
        {
            int action = (int)ev.ActionMasked;

            if (detectGestures)
            {
                // The detector's return value is ignored, and the base call decides whether the
                // event is consumed, so scrolling and swipe detection see the same events.
                this.gestureDetector.OnTouchEvent(ev);
            }

            return base.OnTouchEvent(ev);
        }

        public override void Fling(int velocityY)
        {
            base.Fling(velocityY);
            if (scrollViewIsAtTop)
            {
                Console.WriteLine();
            }
        }

        public bool OnTouch(View v, MotionEvent e)
        {
            return true;
        }

        public bool OnDown(MotionEvent e)
        {
            return false;
        }

        /// <summary>
        /// A swipe needs more than 100 pixels of travel on its main axis and, from the detector's
        /// velocities, more than 100 pixels per second.
        /// </summary>
        private static int SWIPE_THRESHOLD = 100;
        private static int SWIPE_VELOCITY_THRESHOLD = 100;

        public bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
        {
            bool result = false;
            try
            {
                // Positive diffY means the finger moved down, and positive diffX means it moved
                // right.
                float diffY = e2.GetY() - e1.GetY();
                float diffX = e2.GetX() - e1.GetX();
                // The larger absolute displacement picks the axis. For example, diffX = 150, diffY
                // = -40 and velocityX = 800 give horizontal; 150 > 100 and 800 > 100, and diffX >
                // 0, so OnSwipeRight runs. Equal magnitudes fall to the vertical branch.
                if (System.Math.Abs(diffX) > System.Math.Abs(diffY))
                {
                    if (System.Math.Abs(diffX) > SWIPE_THRESHOLD && System.Math.Abs(velocityX) > SWIPE_VELOCITY_THRESHOLD)
                    {
                        if (diffX > 0)
                        {
                            OnSwipeRight();
                        }
                        else
                        {
                            OnSwipeLeft();
                        }
                    }
                    result = true;
                }
                else if (System.Math.Abs(diffY) > SWIPE_THRESHOLD && System.Math.Abs(velocityY) > SWIPE_VELOCITY_THRESHOLD)
                {
                    // For example, diffY = 200 with velocityY = 500 is a downward swipe and calls
                    // OnSwipeBottom.
                    if (diffY > 0)
                    {
                        OnSwipeBottom();
                    }
                    else
                    {
                        OnSwipeTop();
                    }
                }
                result = true;
            }
            catch
            {
            }

            return result;
        }

        public void OnLongPress(MotionEvent e)
        {
        }

        public bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
        {
            return false;
        }

        public void OnShowPress(MotionEvent e)
        {
        }

        public bool OnSingleTapUp(MotionEvent e)
        {
            return false;
        }

        public void OnSwipeRight()
        {

        }

        public void OnSwipeLeft()
        {
     
        }

        public void OnSwipeTop()
        {

        }

        public void OnSwipeBottom()
        {
            // Only closes while the content is at its top, so a downward drag inside scrolled
            // content just scrolls. The view's Context must be a CycleHireActivity, or the cast
            // throws InvalidCastException.
            if (scrollViewIsAtTop)
            {
                CycleHireActivity cycleHireActivity = (CycleHireActivity)Context;
                cycleHireActivity.CloseSlider();
            }
        }
    }
}
