using System;

using Android.Content;
using Android.Support.V4.Widget;
using Android.Util;
using Android.Widget;
using Android.Views;
using Android.Support.V4.View;
using System.Linq;
using Android.Support.Design.Widget;
using AltBeaconOrg.BoundBeacon;
using Android.Gms.Maps.Model;
using static Android.Support.V4.Widget.ViewDragHelper;
using System.Runtime.CompilerServices;

namespace Core
{
    public class SliderLayout : RelativeLayout
    {
        internal static double sliderMinHeight = 0.2;
        internal static double sliderMaxHeight = 0.8;
        internal static int mVerticalRange;
        private static int tablayoutHeight = 0;
        private static int pagerHeight = 0;
        private static int draggableHeight = 0;

        private static int mDraggingState = 0;
        internal static int targetOrigY;
        private static ViewDragHelper mDragHelper;
        private static int mDraggingBorder;

        private TabLayout tabLayout;
        private ViewPager viewPager;

        private View targetView;

        internal static bool lastState;
        private const double AUTO_OPEN_SPEED_LIMIT = 1000.0;

        public bool Paused { get; set; }

        public SliderLayout(Context context, IAttributeSet attributeSet) : base(context, attributeSet)
        {
        }

        public CycleHireActivity cycleHireActivity;


        public void Init(View slideView, bool showOpen, float activityHeightPx, double _sliderMinHeight, double _sliderMaxHeight, CycleHireActivity _activity)
        {
            cycleHireActivity = _activity;

            sliderMinHeight = _sliderMinHeight;
            sliderMaxHeight = _sliderMaxHeight;

            targetView = slideView;
            lastState = showOpen;

            targetOrigY = targetView.Top = (int)(activityHeightPx * sliderMinHeight);

            targetView.ViewTreeObserver.GlobalLayout += new EventHandler((sender, e) =>
            {
                var top = lastState ? targetOrigY : mVerticalRange;
                targetView.Layout(targetView.Left, top, targetView.Right, targetView.Height + top);

                tablayoutHeight = tabLayout.MeasuredHeight;
                pagerHeight = viewPager.MeasuredHeight;
                draggableHeight = lastState && !IsMoving ? tablayoutHeight : pagerHeight;
            });
        }

        protected override void OnFinishInflate()
        {
            tabLayout = this.FindViewById<TabLayout>(Resource.Id.tabs);
            viewPager = this.FindViewById<ViewPager>(Resource.Id.sliderViewPager);

            mDragHelper = Create(this, 1.0f, new DragHelperCallback(this));

            base.OnFinishInflate();
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {

            mVerticalRange = (int)(h * sliderMaxHeight);
            cycleHireActivity.SetLocateMeButtonPosition(mVerticalRange, false);

            base.OnSizeChanged(w, h, oldw, oldh);
        }

        private bool isTabLayoutTarget(MotionEvent ev)
        {
            var tabLayoutScreenLocation = new int[2];
            tabLayout.GetLocationOnScreen(tabLayoutScreenLocation);

            var tabLayoutBottom = tabLayoutScreenLocation[1] + draggableHeight;
            var tabLayoutTop = tabLayoutScreenLocation[1];

            var motionY = (int)ev.RawY;

            return motionY > tabLayoutTop && motionY < tabLayoutBottom;
        }

        //Override the onInterceptTouchEvent method to notify the ViewDragHelper when there are other events outside the draggable field.
        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {

            if (isTabLayoutTarget(ev) && mDragHelper.ShouldInterceptTouchEvent(ev))
            {
                return true;
            } else
            {
                return false;
            }
        }

        //Processes the components below in the ViewDragHelper
        public override bool OnTouchEvent(MotionEvent ev)
        {
            
            if (isTabLayoutTarget(ev) || IsMoving)
            {
                mDragHelper.ProcessTouchEvent(ev);
                return true;
            }
            return base.OnTouchEvent(ev);
        }
        
        //Processed immediately after Scroller's scroll has been performed.
        public override void ComputeScroll()
        {
            //return true if no animation is in progress.
            if (mDragHelper.ContinueSettling(true))
            {
                ViewCompat.PostInvalidateOnAnimation(this);
            }
        }

        public bool IsMoving
        {
            get { return mDraggingState == ViewDragHelper.StateDragging || mDraggingState == ViewDragHelper.StateSettling; }
        }
        public bool IsIdle
        {
            get { return mDraggingState == ViewDragHelper.StateIdle; }
        }
        public bool IsOpen
        {
            get
            {
                return !IsMoving && targetView.Top == targetOrigY;
            }
        }

        public void SetState(bool open, bool animated)
        {
            if (animated)
            {
                mDragHelper.SmoothSlideViewTo(targetView, targetView.Left, open ? targetOrigY : mVerticalRange);
                ViewCompat.PostInvalidateOnAnimation(this);
            }
            else
            {
                int destTop = open ? targetOrigY : mVerticalRange;
                targetView.Layout(targetView.Left, destTop, targetView.Right, targetView.Height + destTop);
            }

            lastState = open;
        }
        
        private class DragHelperCallback : ViewDragHelper.Callback
        {
            private readonly SliderLayout outerLayout;

            public DragHelperCallback(SliderLayout _outerLayout)
            {
                outerLayout = _outerLayout;
            }

            //Called when the drag state changes.
            //This method is called when the drag state changes when the method is called,.  You can use this to monitor the event.
            public override void OnViewDragStateChanged(int state)
            {
                //Return directly if the drag state has not changed.
                if (state == mDraggingState)
                {
                    return;
                }

                //If the drag state is changed from the drag to the static state, the Layout is indicated to be completed.
                if ((mDraggingState == ViewDragHelper.StateDragging || mDraggingState == ViewDragHelper.StateSettling)
                        && state == ViewDragHelper.StateIdle)
                {
                    //Drag ends ,determine whether the layout is open or closed.
                    if (mDraggingBorder == mVerticalRange)//The layout is closed.

                        onStopDraggingToClosed();


                    else //The layout is on..
                                              
                        onStopDraggingToOpen();
                }

                if (state == ViewDragHelper.StateDragging)
                {
                    onStartDragging();
                }
                //Update Status
                mDraggingState = state;
            }

            //Called when the View position has changed.
            public override void OnViewPositionChanged(View changedView, int left, int top, int dx, int dy)
            {
                mDraggingBorder = top;
            }

            //Returns the maximum distance(range) that can be dragged in a vertical direction.
            public override int GetViewVerticalDragRange(View child)
            {
                return mVerticalRange;
            }

            //The decision when child area view will be dragged by the specified pointer.
            public override bool TryCaptureView(View child, int pointerId)
            {
                return child.Id == Resource.Id.slidingLayout;
            }

            //Constraint position in vertical direction
            public override int ClampViewPositionVertical(View child, int top, int dy)
            {
                //Now let's add some boundaries for the dragging. We don't want it moving outside the parent view, or outside a max offset.
                int topBound = targetOrigY;
                int bottomBound = mVerticalRange;
                int newTop = Math.Min(Math.Max(top, topBound), bottomBound);

                return newTop;
            }

            //Called when the child view is released.  After release, the view settles up or down.
            public override void OnViewReleased(View releasedChild, float xvel, float yvel)
            {
                float dragRange = mVerticalRange;

                //Already reached the insurmountable dragging range.
                if (mDraggingBorder == 0)
                {
                    return;
                }

                //Already reached the insurmountable dragging range.
                if (mDraggingBorder == dragRange)
                {
                    lastState = false;
                    return;
                }

                bool settleToOpen = false;

                if (yvel > AUTO_OPEN_SPEED_LIMIT)
                { // slide to open
                    settleToOpen = true;
                }
                else if (yvel < -AUTO_OPEN_SPEED_LIMIT)
                { // slide to close
                    settleToOpen = false;
                }
                else if (mDraggingBorder > dragRange / 2.0f)
                { // settle to nearest
                    settleToOpen = true;
                }
                else if (mDraggingBorder < dragRange / 2.0f)
                {
                    settleToOpen = false;
                }

                int settleDestY = settleToOpen ? mVerticalRange : targetOrigY;

                if (lastState == settleToOpen)
                {
                    lastState = !lastState;
                }

                //Layout has smoothed to the target area, if return true.
                if (mDragHelper.SettleCapturedViewAt(0, settleDestY))
                {
                    ViewCompat.PostInvalidateOnAnimation(outerLayout);
                }
            }

            private void onStopDraggingToClosed()
            {
                draggableHeight = pagerHeight;
            }
            private void onStopDraggingToOpen()
            {
               draggableHeight = tablayoutHeight;
            }
           
            private void onStartDragging()
            {
                draggableHeight = pagerHeight;
            }
        }
    }
}
