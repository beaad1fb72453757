/*
 * Slides a panel below its parent's visible area up into view by the height of its content body,
 * and back down again. Init records the activity and views and hooks the parent's global layout
 * event, so every layout pass puts the panel back at its open or closed bounds according to
 * contextViewIsOpen. The open and close methods play a 100 ms translation, then set the final
 * bounds with Layout and notify the activity. Touches passing through the layout feed a gesture
 * detector, and a downward fling closes the panel. Init must run first, and a layout pass must set
 * the measurements before either animation runs.
 */
using System;

using Android.Content;
using Android.Support.V4.Widget;
using Android.Util;
using Android.Widget;
using Android.Views;
using Android.Support.V4.View;
using Android.Views.Animations;
using Android.App;
using Android.Gms.Maps.Model;
using Android.Content.Res;

namespace Core
{
    public class ContextViewLayout : LinearLayout, GestureDetector.IOnGestureListener
    {
        public Base_ActionBarActivity activity;
        public CycleHireActivity cycleHireActivity;

        public ViewGroup parentViewGroup;
        public ViewGroup contextViewParent;
        public ViewGroup contextViewContent;

        public bool contextViewIsOpen = false;

        private GestureDetector gestureDetector;

        /// <summary>
        /// Closed bounds start at the parent's bottom edge, so the panel sits just off screen. Open
        /// bounds are filled in by the first call to AnimateOpenContextView.
        /// </summary>
        private int closedTop, closedBottom, contentViewOffset = 0, openTop = 0, openBottom = 0;

        /// <summary>
        /// Once set, later opens reuse the first open bounds even if contentViewOffset changes.
        /// </summary>
        private bool runOnce = false;

        public ContextViewLayout(Context context, IAttributeSet attributeSet) : base(context, attributeSet)
        {
            gestureDetector = new GestureDetector(this);
        }

        public void Init(ViewGroup _contextViewParent, Base_ActionBarActivity _activity)
        {
            activity = _activity;
            // Throws InvalidCastException unless the activity is a CycleHireActivity.
            cycleHireActivity = (CycleHireActivity) activity;

            contextViewParent = _contextViewParent;
            contextViewContent = (LinearLayout)FindViewById(Resource.Id.contextBody);

            // Without this handler, a normal relayout would put the panel back at its inflated
            // position and drop the open or closed placement.
            contextViewParent.ViewTreeObserver.GlobalLayout += new EventHandler(OnLayoutChanged);
        }

        public void OnLayoutChanged(object sender, EventArgs e)
        {
            parentViewGroup = (ViewGroup)contextViewParent.Parent;
            // This is the slide distance. If contextBody measures 300 px, opening moves the panel
            // up 300 px.
            contentViewOffset = contextViewContent.MeasuredHeight;

            // Example: a parent 1200 px tall and a panel 400 px tall give closed bounds of 1200 to
            // 1600.
            closedTop = parentViewGroup.MeasuredHeight;
            closedBottom = closedTop + contextViewParent.MeasuredHeight;

            if (!contextViewIsOpen)
            {
                contextViewParent.Layout(contextViewParent.Left, closedTop, contextViewParent.Right, closedBottom);
                parentViewGroup.Invalidate();
            }
            else
            {
                System.Console.WriteLine(contextViewParent.Top);

                contextViewParent.Layout(contextViewParent.Left, openTop, contextViewParent.Right, openBottom);
                parentViewGroup.Invalidate();
            }
        }


        public void AnimateOpenContextView()
        {

            if (!runOnce)
            {
                // When closed, Top equals closedTop, so the example gives openTop = 1200 - 300 =
                // 900 and openBottom = 900 + 400 = 1300.
                openTop = contextViewParent.Top - contentViewOffset;
                openBottom = openTop + contextViewParent.MeasuredHeight;
                runOnce = true;
            }

            // TranslateAnimation only shifts the drawing, not the view's bounds, so the
            // AnimationEnd handler commits the real position with Layout.
            Animation animation = new TranslateAnimation(0, 0, 0, -contentViewOffset);
            animation.Duration = 100;
            contextViewParent.StartAnimation(animation);
            animation.FillEnabled = true;

            // Set at once, so any layout pass from here on places the panel at the open bounds.
            contextViewIsOpen = true;

            // The animation ends on a later UI frame, so this handler attached after
            // StartAnimation still runs.
            animation.AnimationEnd += (sender, args) =>
            {
                contextViewParent.Layout(contextViewParent.Left, openTop, contextViewParent.Right, openBottom);
                parentViewGroup.Invalidate();

                cycleHireActivity.ShowNavigateButton();
                cycleHireActivity.CloseSlider();

            };
        }

        public void AnimateCloseContextView()
        {

            // Moves the panel down by the same offset it rose when opened.
            Animation animation = new TranslateAnimation(0, 0, 0, contentViewOffset);
            animation.Duration = 100;
            contextViewParent.StartAnimation(animation);
            animation.FillEnabled = true;

            contextViewIsOpen = false;

            animation.AnimationEnd += (sender, args) =>
            {
                contextViewParent.Layout(contextViewParent.Left, closedTop, contextViewParent.Right, closedBottom);
                parentViewGroup.Invalidate();

                cycleHireActivity.ResetContextView();

            };
        }

        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            int action = (int)ev.ActionMasked;
            // The detector sees every touch passing to the children. The base result is returned,
            // so children keep receiving the events and the detector's own return value is not
            // used.
            gestureDetector.OnTouchEvent(ev);
            
            return base.OnInterceptTouchEvent(ev);
        }




        //Used when button styles self 
        public bool OnTouch(View v, MotionEvent e)
        {
            return true;
        }



        /// <summary>
        /// The distance threshold is in pixels; the velocity threshold is in pixels per second.
        /// </summary>
        private static int SWIPE_THRESHOLD = 100;
        private static int SWIPE_VELOCITY_THRESHOLD = 100;

        //When the screen is pressed, if else, false
        public bool OnDown(MotionEvent e)
        {
            return false;
        }

        //When the screen is dragged
        public bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
        {
            bool result = false;
            try
            {
                float diffY = e2.GetY() - e1.GetY();
                float diffX = e2.GetX() - e1.GetX();
                // The larger axis decides. With dx = -150, dy = 40 and velocityX = -500,
                // OnSwipeLeft runs. With dy = 200 and velocityY = 800, OnSwipeBottom closes the
                // panel.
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
                    if (diffY > 0)
                    {
                        OnSwipeBottom();
                    }
                    else
                    {
                        OnSwipeTop();
                    }
                }

                // Set for every fling that does not throw, whether or not a threshold was passed.
                result = true;
            }
            catch (Exception exception)
            {

            }
            return result;
        }

        public void OnLongPress(MotionEvent e)
        {

        }

        //Similar to OnFling, when the screen is dragged
        public bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
        {
            return false;
        }

        //When the screen is pressed, and has not up to the bounced
        public void OnShowPress(MotionEvent e)
        {

        }

        //Screen tapped once and released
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

            try
            {
                // Any exception, such as cycleHireActivity being null before Init, is swallowed
                // and the panel stays where it is.
                cycleHireActivity.contextViewLayout.AnimateCloseContextView();

            }
            catch (Exception e)
            {

            }

        }
    }
}
