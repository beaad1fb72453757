// Stands in for Mono.Android: Android.Views.Window (a decor view holding the content; views in it are attached and laid out).
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Views
{
	public partial class Window : Java.Lang.Object
	{
		readonly Android.Widget.FrameLayout decor;
		readonly Android.Widget.FrameLayout content;
		bool layoutScheduled;
		int chainedPasses;
		bool inPass;

		public Window (Context context)
		{
			Context = context;
			Observer = new ViewTreeObserver (this);
			Attributes = new WindowManagerLayoutParams ();
			decor = new Android.Widget.FrameLayout (context);
			decor.LayoutParameters = new ViewGroup.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
			content = new Android.Widget.FrameLayout (context);
			content.Id = Android.Resource.Id.Content;
			decor.AddView (content, new ViewGroup.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
			decor.DispatchAttachedToWindow (this);
			ScheduleLayout ();
		}

		public Context Context { get; private set; }
		internal ViewTreeObserver Observer { get; private set; }

		public View DecorView {
			get { return decor; }
		}

		// The frame (id android:id/content) that SetContentView fills.
		public ViewGroup ContentParent {
			get { return content; }
		}

		public View CurrentFocus { get; internal set; }
		public WindowManagerLayoutParams Attributes { get; set; }
		public Drawable BackgroundDrawable { get; private set; }
		public Color StatusBarColor { get; set; }
		public Color NavigationBarColor { get; set; }
		public SoftInput SoftInputMode { get; private set; }

		public IWindowManager WindowManager {
			get { return Android.Views.WindowManagerImpl.Instance; }
		}

		public void SetContentView (int layoutResID)
		{
			content.RemoveAllViews ();
			LayoutInflater.From (Context).Inflate (layoutResID, content, true);
		}

		public void SetContentView (View view)
		{
			SetContentView (view, new ViewGroup.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
		}

		public void SetContentView (View view, ViewGroup.LayoutParams @params)
		{
			content.RemoveAllViews ();
			content.AddView (view, @params);
		}

		public void AddContentView (View view, ViewGroup.LayoutParams @params)
		{
			content.AddView (view, @params);
		}

		public View FindViewById (int id)
		{
			return decor.FindViewById (id);
		}

		public T FindViewById<T> (int id) where T : View
		{
			return decor.FindViewById<T> (id);
		}

		public void AddFlags (WindowManagerFlags flags)
		{
			Attributes.Flags |= flags;
		}

		public void ClearFlags (WindowManagerFlags flags)
		{
			Attributes.Flags &= ~flags;
		}

		public void SetFlags (WindowManagerFlags flags, WindowManagerFlags mask)
		{
			Attributes.Flags = (Attributes.Flags & ~mask) | (flags & mask);
		}

		public void SetSoftInputMode (SoftInput mode)
		{
			// Only this window's property changes. Android writes the mode into Attributes, whose
			// SoftInputMode stays untouched here.
			SoftInputMode = mode;
		}

		public void SetBackgroundDrawable (Drawable drawable)
		{
			BackgroundDrawable = drawable;
		}

		public void SetBackgroundDrawableResource (int resId)
		{
			BackgroundDrawable = Context.Resources.GetDrawable (resId);
		}

		public bool RequestFeature (WindowFeatures featureId)
		{
			// Every feature is accepted and nothing changes, while Android records it and throws
			// once content has been added.
			return true;
		}

		public void SetLayout (int width, int height)
		{
			Attributes.Width = width;
			Attributes.Height = height;
		}

		public void SetGravity (GravityFlags gravity)
		{
			Attributes.Gravity = gravity;
		}

		public void SetStatusBarColor (Color color)
		{
			StatusBarColor = color;
		}

		// Asks for a layout pass of the whole window, run later on the UI thread. Requests made during a pass
		// chain at most a few more passes, so that a listener that always asks again cannot spin for ever.
		internal void ScheduleLayout ()
		{
			if (layoutScheduled)
				return;
			if (inPass && ++chainedPasses > 3)
				return;
			layoutScheduled = true;
			UiThread.Post (PerformLayout);
		}

		// Lays the window out now and raises GlobalLayout.
		public void PerformLayout ()
		{
			layoutScheduled = false;
			bool nested = inPass;
			inPass = true;
			try {
				// The decor always fills the whole screen; SetLayout and SetGravity change
				// Attributes but not this pass, unlike an Android window.
				decor.Measure (View.MeasureSpec.MakeMeasureSpec (View.ScreenWidth, MeasureSpecMode.Exactly), View.MeasureSpec.MakeMeasureSpec (View.ScreenHeight, MeasureSpecMode.Exactly));
				decor.Layout (0, 0, View.ScreenWidth, View.ScreenHeight);
				Observer.DispatchOnGlobalLayout ();
			} finally {
				inPass = nested;
				if (!nested && !layoutScheduled)
					chainedPasses = 0;
			}
		}
	}

	[Flags]
	public enum WindowManagerFlags
	{
		AllowLockWhileScreenOn = 1,
		DimBehind = 2,
		NotFocusable = 8,
		NotTouchable = 16,
		KeepScreenOn = 128,
		LayoutInScreen = 256,
		Fullscreen = 1024,
		ForceNotFullscreen = 2048,
		Secure = 8192,
		ShowWhenLocked = 524288,
		DismissKeyguard = 4194304,
		TurnScreenOn = 2097152,
		TranslucentStatus = 67108864,
		TranslucentNavigation = 134217728,
		DrawsSystemBarBackgrounds = -2147483648,
	}

	[Flags]
	public enum SoftInput
	{
		StateUnspecified = 0,
		StateUnchanged = 1,
		StateHidden = 2,
		StateAlwaysHidden = 3,
		StateVisible = 4,
		StateAlwaysVisible = 5,
		AdjustUnspecified = 0,
		AdjustResize = 16,
		AdjustPan = 32,
		AdjustNothing = 48,
	}

	public enum WindowFeatures
	{
		OptionsPanel = 0,
		NoTitle = 1,
		Progress = 2,
		LeftIcon = 3,
		RightIcon = 4,
		IndeterminateProgress = 5,
		ContextMenu = 6,
		CustomTitle = 7,
		ActionBar = 8,
		ActionBarOverlay = 9,
		ActionModeOverlay = 10,
	}

	public partial class WindowManagerLayoutParams : ViewGroup.LayoutParams
	{
		public WindowManagerLayoutParams () : base (MatchParent, MatchParent)
		{
			ScreenBrightness = -1f;
		}

		public WindowManagerFlags Flags { get; set; }
		public float ScreenBrightness { get; set; }
		public float DimAmount { get; set; }
		public GravityFlags Gravity { get; set; }
		public SoftInput SoftInputMode { get; set; }
		public int X { get; set; }
		public int Y { get; set; }
		public int WindowAnimations { get; set; }
	}
}
