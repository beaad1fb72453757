// Stands in for Mono.Android: Android.Views.View (a node of the view tree with its state and events; nothing is drawn).
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
	public enum ViewStates
	{
		Visible = 0,
		Invisible = 4,
		Gone = 8,
	}

	public partial class View
	{
		public const int NoId = -1;
		static int nextGeneratedId = 1;
		internal const int ScreenWidth = 1080;
		internal const int ScreenHeight = 1920;

		Java.Lang.Object tag;
		Dictionary<int, Java.Lang.Object> keyedTags;
		ViewGroup.LayoutParams layoutParameters;
		ViewStates visibility;
		bool enabled = true;
		internal ViewGroup parentGroup;
		ViewTreeObserver floatingObserver;
		bool laidOut;
		int left, top, right, bottom;
		int measuredWidth = -1, measuredHeight = -1;
		int minimumHeight, minimumWidth;
		IOnClickListener clickListener;
		IOnLongClickListener longClickListener;
		IOnTouchListener touchListener;
		IOnKeyListener keyListener;
		IOnFocusChangeListener focusChangeListener;

		public View (Context context)
		{
			Context = context;
		}

		public View (Context context, IAttributeSet attrs) : this (context)
		{
		}

		public View (Context context, IAttributeSet attrs, int defStyleAttr) : this (context)
		{
		}

		public View (Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : this (context)
		{
		}

		protected View (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public Context Context { get; private set; }

		public Android.Content.Res.Resources Resources {
			get { return Context != null ? Context.Resources : Android.Content.Res.Resources.System; }
		}

		public virtual int Id { get; set; } = -1;

		/// <summary>
		/// The first id returned is 2, since Increment gives the raised value, while Android's
		/// first generated id is 1.
		/// </summary>
		public static int GenerateViewId ()
		{
			return Interlocked.Increment (ref nextGeneratedId);
		}

		public Java.Lang.Object Tag {
			get { return tag; }
			set { tag = value; }
		}

		public void SetTag (int key, Java.Lang.Object tag)
		{
			if (keyedTags == null)
				keyedTags = new Dictionary<int, Java.Lang.Object> ();
			keyedTags [key] = tag;
		}

		public Java.Lang.Object GetTag (int key)
		{
			Java.Lang.Object v = null;
			if (keyedTags != null)
				keyedTags.TryGetValue (key, out v);
			return v;
		}

		public virtual ViewStates Visibility {
			get { return visibility; }
			set {
				if (visibility == value)
					return;
				bool gone = visibility == ViewStates.Gone || value == ViewStates.Gone;
				visibility = value;
				OnVisibilityChanged (this, value);
				if (gone)
					RequestLayout ();
			}
		}

		public bool IsShown {
			get {
				for (View v = this; v != null; v = v.ParentView) {
					if (v.visibility != ViewStates.Visible)
						return false;
					if (v.ParentView == null)
						return v.IsAttachedToWindow;
				}
				return false;
			}
		}

		public virtual bool Enabled {
			get { return enabled; }
			set { enabled = value; }
		}

		public bool Clickable { get; set; }
		public bool LongClickable { get; set; }
		public bool Focusable { get; set; }
		public bool FocusableInTouchMode { get; set; }
		public virtual bool Selected { get; set; }
		public virtual bool Activated { get; set; }
		public virtual bool Pressed { get; set; }
		public bool SoundEffectsEnabled { get; set; } = true;
		public bool HapticFeedbackEnabled { get; set; } = true;
		public bool DrawingCacheEnabled { get; set; }
		public bool HorizontalScrollBarEnabled { get; set; }
		public bool VerticalScrollBarEnabled { get; set; }
		public bool KeepScreenOn { get; set; }
		public string ContentDescription { get; set; }
		public float Alpha { get; set; } = 1f;
		public float TranslationX { get; set; }
		public float TranslationY { get; set; }
		public float TranslationZ { get; set; }
		public float Elevation { get; set; }
		public float ScaleX { get; set; } = 1f;
		public float ScaleY { get; set; } = 1f;
		public float Rotation { get; set; }
		public float PivotX { get; set; }
		public float PivotY { get; set; }
		public int ScrollX { get; set; }
		public int ScrollY { get; set; }
		public StatusBarVisibility SystemUiVisibility { get; set; }

		public void SetClickable (bool clickable)
		{
			Clickable = clickable;
		}

		public void SetFocusable (bool focusable)
		{
			Focusable = focusable;
		}

		public void SetMinimumHeight (int minHeight)
		{
			minimumHeight = minHeight;
			RequestLayout ();
		}

		public void SetMinimumWidth (int minWidth)
		{
			minimumWidth = minWidth;
			RequestLayout ();
		}

		public int MinimumHeight { get { return minimumHeight; } }
		public int MinimumWidth { get { return minimumWidth; } }

		// Tree

		internal ViewGroup ParentView {
			get { return parentGroup; }
		}

		public IViewParent Parent {
			get { return parentGroup; }
		}

		public View RootView {
			get {
				View v = this;
				while (v.ParentView != null)
					v = v.ParentView;
				return v;
			}
		}

		internal Window AttachedWindow { get; set; }

		public bool IsAttachedToWindow {
			get { return AttachedWindow != null; }
		}

		public View FindViewById (int id)
		{
			if (id == -1)
				return null;
			return FindViewTraversal (id);
		}

		public T FindViewById<T> (int id) where T : View
		{
			View v = FindViewById (id);
			if (v == null)
				return null;
			return (T) v;
		}

		internal virtual View FindViewTraversal (int id)
		{
			return Id == id ? this : null;
		}

		public View FindViewWithTag (Java.Lang.Object tag)
		{
			return FindViewWithTagTraversal (tag);
		}

		internal virtual View FindViewWithTagTraversal (Java.Lang.Object tag)
		{
			// A tag also matches when its ToString text is equal, where Android matches by equals
			// alone.
			return tag != null && this.tag != null && (ReferenceEquals (this.tag, tag) || this.tag.Equals (tag) || this.tag.ToString () == tag.ToString ()) ? this : null;
		}

		public static View Inflate (Context context, int resource, ViewGroup root)
		{
			return LayoutInflater.From (context).Inflate (resource, root);
		}

		// Attachment to a window

		internal virtual void DispatchAttachedToWindow (Window window)
		{
			AttachedWindow = window;
			if (floatingObserver != null) {
				window.Observer.Merge (floatingObserver);
				floatingObserver = null;
			}
			OnAttachedToWindow ();
		}

		internal virtual void DispatchDetachedFromWindow ()
		{
			OnDetachedFromWindow ();
			AttachedWindow = null;
		}

		protected virtual void OnAttachedToWindow ()
		{
		}

		protected virtual void OnDetachedFromWindow ()
		{
		}

		protected virtual void OnVisibilityChanged (View changedView, ViewStates visibility)
		{
		}

		protected virtual void OnFinishInflate ()
		{
		}

		internal void DispatchFinishInflate ()
		{
			OnFinishInflate ();
		}

		public ViewTreeObserver ViewTreeObserver {
			get {
				if (AttachedWindow != null)
					return AttachedWindow.Observer;
				return floatingObserver ?? (floatingObserver = new ViewTreeObserver (null));
			}
		}

		// Layout parameters and sizes

		public virtual ViewGroup.LayoutParams LayoutParameters {
			get { return layoutParameters; }
			set {
				layoutParameters = value;
				RequestLayout ();
			}
		}

		internal void SetLayoutParametersQuietly (ViewGroup.LayoutParams lp)
		{
			layoutParameters = lp;
		}

		public int PaddingLeft { get; private set; }
		public int PaddingTop { get; private set; }
		public int PaddingRight { get; private set; }
		public int PaddingBottom { get; private set; }
		public int PaddingStart { get { return PaddingLeft; } }
		public int PaddingEnd { get { return PaddingRight; } }

		public virtual void SetPadding (int left, int top, int right, int bottom)
		{
			PaddingLeft = left;
			PaddingTop = top;
			PaddingRight = right;
			PaddingBottom = bottom;
			RequestLayout ();
		}

		public void SetPaddingRelative (int start, int top, int end, int bottom)
		{
			// Start and end always map to left and right here; Android swaps them in a
			// right-to-left layout.
			SetPadding (start, top, end, bottom);
		}

		public int Left {
			get { return laidOut ? left : 0; }
			set { left = value; laidOut = true; }
		}

		public int Top {
			get { return laidOut ? top : 0; }
			set { top = value; laidOut = true; }
		}

		public int Right {
			get { return laidOut ? right : Width; }
			set { right = value; laidOut = true; }
		}

		public int Bottom {
			get { return laidOut ? bottom : Height; }
			set { bottom = value; laidOut = true; }
		}

		public float X {
			get { return Left + TranslationX; }
			set { TranslationX = value - Left; }
		}

		public float Y {
			get { return Top + TranslationY; }
			set { TranslationY = value - Top; }
		}

		/// <summary>
		/// Before Layout has run, Width and Height give a size worked out from layout parameters
		/// and parent, where Android gives 0.
		/// </summary>
		public int Width {
			get { return laidOut ? right - left : NaturalWidth (); }
		}

		public int Height {
			get { return laidOut ? bottom - top : NaturalHeight (false); }
		}

		/// <summary>
		/// Before any measure this falls back to that worked-out size too, where Android gives 0.
		/// </summary>
		public int MeasuredWidth {
			get { return measuredWidth >= 0 ? measuredWidth : NaturalWidth (); }
		}

		public int MeasuredHeight {
			get { return measuredHeight >= 0 ? measuredHeight : NaturalHeight (false); }
		}

		/// <summary>
		/// Always 0 here; Android reports a too-small bit when a measure spec cut the view.
		/// </summary>
		public int MeasuredState { get { return 0; } }

		public void Measure (int widthMeasureSpec, int heightMeasureSpec)
		{
			OnMeasure (widthMeasureSpec, heightMeasureSpec);
		}

		protected virtual void OnMeasure (int widthMeasureSpec, int heightMeasureSpec)
		{
			SetMeasuredDimension (Resolve (NaturalWidth (), widthMeasureSpec), Resolve (NaturalHeight (MeasureSpec.GetMode (heightMeasureSpec) != MeasureSpecMode.Exactly), heightMeasureSpec));
		}

		protected void SetMeasuredDimension (int measuredWidth, int measuredHeight)
		{
			this.measuredWidth = measuredWidth;
			this.measuredHeight = measuredHeight;
		}

		static int Resolve (int natural, int spec)
		{
			switch (MeasureSpec.GetMode (spec)) {
			case MeasureSpecMode.Exactly:
				return MeasureSpec.GetSize (spec);
			case MeasureSpecMode.AtMost:
				return Math.Min (natural, MeasureSpec.GetSize (spec));
			default:
				return natural;
			}
		}

		public static int ResolveSize (int size, int measureSpec)
		{
			return Resolve (size, measureSpec);
		}

		public static int GetDefaultSize (int size, int measureSpec)
		{
			var mode = MeasureSpec.GetMode (measureSpec);
			return mode == MeasureSpecMode.Unspecified ? size : MeasureSpec.GetSize (measureSpec);
		}

		/// <summary>
		/// Only the set minimum is returned; Android also takes the background's minimum size into
		/// account.
		/// </summary>
		protected int SuggestedMinimumHeight { get { return minimumHeight; } }
		protected int SuggestedMinimumWidth { get { return minimumWidth; } }

		public void Layout (int l, int t, int r, int b)
		{
			int oldW = laidOut ? right - left : 0, oldH = laidOut ? bottom - top : 0;
			bool changed = !laidOut || l != left || t != top || r != right || b != bottom;
			left = l;
			top = t;
			right = r;
			bottom = b;
			laidOut = true;
			if (r - l != oldW || b - t != oldH)
				OnSizeChanged (r - l, b - t, oldW, oldH);
			OnLayout (changed, l, t, r, b);
		}

		protected virtual void OnLayout (bool changed, int left, int top, int right, int bottom)
		{
		}

		protected virtual void OnSizeChanged (int w, int h, int oldw, int oldh)
		{
		}

		internal int Density (int dp)
		{
			// A fixed factor of 3 is used, where Android scales by the display's density.
			return dp * 3;
		}

		internal int AvailableWidth ()
		{
			View p = ParentView;
			if (p == null)
				return ScreenWidth;
			return Math.Max (0, p.Width - p.PaddingLeft - p.PaddingRight);
		}

		internal int AvailableHeight ()
		{
			View p = ParentView;
			if (p == null)
				return ScreenHeight;
			return Math.Max (0, p.Height - p.PaddingTop - p.PaddingBottom);
		}

		// The size the view would get from its layout parameters, its parent and its content.
		internal int NaturalWidth ()
		{
			var lp = layoutParameters;
			var mlp = lp as ViewGroup.MarginLayoutParams;
			int margins = mlp != null ? mlp.LeftMargin + mlp.RightMargin : 0;
			int w = ParentView != null ? ParentView.ImposedWidth (this) : -1;
			if (w >= 0)
				return w;
			if (lp != null && lp.Width >= 0)
				w = lp.Width;
			else if (lp != null && lp.Width == ViewGroup.LayoutParams.WrapContent && !(this is ViewGroup))
				w = Math.Min (ContentWidth () + PaddingLeft + PaddingRight, Math.Max (0, AvailableWidth () - margins));
			else
				w = Math.Max (0, AvailableWidth () - margins);
			return Math.Max (w, minimumWidth);
		}

		internal int NaturalHeight (bool insideWrap)
		{
			var lp = layoutParameters;
			var mlp = lp as ViewGroup.MarginLayoutParams;
			int margins = mlp != null ? mlp.TopMargin + mlp.BottomMargin : 0;
			int h = ParentView != null && !insideWrap ? ParentView.ImposedHeight (this) : -1;
			if (h >= 0)
				return h;
			if (lp != null && lp.Height >= 0)
				h = lp.Height;
			else if (ParentView == null && lp == null)
				h = ScreenHeight;
			else if ((lp == null || lp.Height == ViewGroup.LayoutParams.MatchParent) && !insideWrap && !(ParentView is Android.Widget.ScrollView))
				h = Math.Max (0, AvailableHeight () - margins);
			else if (HasOwnMeasure && !inOwnMeasure)
				h = MeasureOwn ();
			else
				h = ContentHeight () + PaddingTop + PaddingBottom;
			return Math.Max (h, minimumHeight);
		}

		bool inOwnMeasure;
		bool? hasOwnMeasure;

		// True when a class outside the stand-in overrides OnMeasure: its own measuring then decides a wrapped height.
		bool HasOwnMeasure {
			get {
				if (hasOwnMeasure == null) {
					var m = GetType ().GetMethod ("OnMeasure", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new [] { typeof (int), typeof (int) }, null);
					hasOwnMeasure = m != null && m.DeclaringType.Assembly != typeof (View).Assembly;
				}
				return hasOwnMeasure.Value;
			}
		}

		int MeasureOwn ()
		{
			int saveW = measuredWidth, saveH = measuredHeight;
			inOwnMeasure = true;
			try {
				measuredHeight = -1;
				OnMeasure (MeasureSpec.MakeMeasureSpec (NaturalWidth (), MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec (0, MeasureSpecMode.Unspecified));
				return measuredHeight >= 0 ? measuredHeight : ContentHeight () + PaddingTop + PaddingBottom;
			} finally {
				inOwnMeasure = false;
				measuredWidth = saveW;
				measuredHeight = saveH;
			}
		}

		internal int HeightInsideWrap ()
		{
			return visibility == ViewStates.Gone ? 0 : NaturalHeight (true);
		}

		// Size of the content without padding when the view wraps it.
		internal virtual int ContentWidth ()
		{
			return Background is BitmapDrawable bd && bd.IntrinsicWidth > 0 ? bd.IntrinsicWidth : Density (48);
		}

		internal virtual int ContentHeight ()
		{
			return Background is BitmapDrawable bd && bd.IntrinsicHeight > 0 ? bd.IntrinsicHeight : Density (48);
		}

		public virtual void RequestLayout ()
		{
			var w = AttachedWindow;
			if (w != null)
				w.ScheduleLayout ();
		}

		/// <summary>
		/// ForceLayout, IsLayoutRequested, IsInLayout and the Invalidate calls do nothing or give
		/// false here, where Android marks and reports pending layout and redraw.
		/// </summary>
		public void ForceLayout ()
		{
		}

		public bool IsLayoutRequested { get { return false; } }

		public bool IsInLayout { get { return false; } }

		public void Invalidate ()
		{
		}

		public void Invalidate (Rect dirty)
		{
		}

		public void PostInvalidate ()
		{
		}

		public void PostInvalidateOnAnimation ()
		{
		}

		protected virtual void OnDraw (Canvas canvas)
		{
		}

		/// <summary>
		/// Only OnDraw is called; Android also draws the background, children and scroll bars.
		/// </summary>
		public virtual void Draw (Canvas canvas)
		{
			OnDraw (canvas);
		}

		public virtual void ComputeScroll ()
		{
		}

		public void GetLocationOnScreen (int[] location)
		{
			int x = 0, y = 0;
			for (View v = this; v != null; v = v.ParentView) {
				// The view's own scroll is subtracted too, translation is cut to int, and no
				// window position is added, where Android subtracts only ancestors' scroll and
				// adds the window position on screen.
				x += v.Left - v.ScrollX + (int) v.TranslationX;
				y += v.Top - v.ScrollY + (int) v.TranslationY;
			}
			location [0] = x;
			location [1] = y;
		}

		public void GetLocationInWindow (int[] location)
		{
			GetLocationOnScreen (location);
		}

		public void GetHitRect (Rect outRect)
		{
			outRect.Set (Left, Top, Right, Bottom);
		}

		public bool GetGlobalVisibleRect (Rect r)
		{
			var loc = new int [2];
			GetLocationOnScreen (loc);
			// The rectangle is not clipped by parents or screen, and the result is just IsShown,
			// where Android clips and gives false when nothing is visible.
			r.Set (loc [0], loc [1], loc [0] + Width, loc [1] + Height);
			return IsShown;
		}

		public void GetDrawingRect (Rect outRect)
		{
			outRect.Set (ScrollX, ScrollY, ScrollX + Width, ScrollY + Height);
		}

		public virtual void ScrollTo (int x, int y)
		{
			int oldX = ScrollX, oldY = ScrollY;
			ScrollX = x;
			ScrollY = y;
			if (oldX != x || oldY != y)
				OnScrollChanged (x, y, oldX, oldY);
		}

		public void ScrollBy (int x, int y)
		{
			ScrollTo (ScrollX + x, ScrollY + y);
		}

		protected virtual void OnScrollChanged (int l, int t, int oldl, int oldt)
		{
		}

		// Background

		public Drawable Background { get; set; }

		// The resource id the background was set from, 0 when it came from code.
		public int BackgroundResourceId { get; private set; }

		public virtual void SetBackgroundColor (Color color)
		{
			Background = new ColorDrawable (color);
			BackgroundResourceId = 0;
		}

		public void SetBackgroundDrawable (Drawable background)
		{
			Background = background;
			BackgroundResourceId = background != null ? background.ResourceId : 0;
		}

		public void SetBackgroundResource (int resid)
		{
			Background = resid == 0 ? null : Resources.GetDrawable (resid);
			BackgroundResourceId = resid;
		}

		// Messages to the UI thread

		public bool Post (Action action)
		{
			// Always true here; Android can give false when the message could not be queued.
			UiThread.Post (action);
			return true;
		}

		public bool PostDelayed (Action action, long delayMillis)
		{
			UiThread.PostDelayed (action, delayMillis);
			return true;
		}

		public void PostOnAnimation (Action action)
		{
			// Runs as an ordinary post, not timed to the next frame as in Android.
			UiThread.Post (action);
		}

		// Focus

		public bool IsFocused { get; private set; }

		public virtual bool HasFocus {
			get { return IsFocused; }
		}

		public bool RequestFocus ()
		{
			// Visibility and Enabled are not checked, and EditText takes focus even when not
			// focusable; Android refuses views that are hidden, disabled or not focusable.
			if (!Focusable && !FocusableInTouchMode && !(this is Android.Widget.EditText))
				return false;
			var window = AttachedWindow;
			if (window != null && window.CurrentFocus != null && window.CurrentFocus != this)
				window.CurrentFocus.SetFocused (false);
			if (window != null)
				window.CurrentFocus = this;
			SetFocused (true);
			return true;
		}

		public void ClearFocus ()
		{
			if (AttachedWindow != null && AttachedWindow.CurrentFocus == this)
				AttachedWindow.CurrentFocus = null;
			SetFocused (false);
		}

		internal void SetFocused (bool focused)
		{
			if (IsFocused == focused)
				return;
			IsFocused = focused;
			// The direction is always Down with no previous rectangle, whatever moved the focus.
			OnFocusChanged (focused, FocusSearchDirection.Down, null);
			if (focusChangeListener != null)
				focusChangeListener.OnFocusChange (this, focused);
			FocusChange?.Invoke (this, new FocusChangeEventArgs (focused));
		}

		protected virtual void OnFocusChanged (bool gainFocus, FocusSearchDirection direction, Rect previouslyFocusedRect)
		{
		}

		// Animation

		public Android.Views.Animations.Animation Animation { get; private set; }

		public void StartAnimation (Android.Views.Animations.Animation animation)
		{
			Animation = animation;
			if (animation != null)
				animation.RunOn (this);
		}

		public void ClearAnimation ()
		{
			Animation = null;
		}

		// Listeners and events

		public event EventHandler Click;
		public event EventHandler<LongClickEventArgs> LongClick;
		public event EventHandler<TouchEventArgs> Touch;
		public event EventHandler<FocusChangeEventArgs> FocusChange;
		public event EventHandler<KeyEventArgs> KeyPress;

		public void SetOnClickListener (IOnClickListener l)
		{
			clickListener = l;
			if (l != null)
				Clickable = true;
		}

		public void SetOnLongClickListener (IOnLongClickListener l)
		{
			longClickListener = l;
			if (l != null)
				LongClickable = true;
		}

		public void SetOnTouchListener (IOnTouchListener l)
		{
			touchListener = l;
		}

		public void SetOnKeyListener (IOnKeyListener l)
		{
			keyListener = l;
		}

		public IOnFocusChangeListener OnFocusChangeListener {
			get { return focusChangeListener; }
			set { focusChangeListener = value; }
		}

		public void SetOnFocusChangeListener (IOnFocusChangeListener l)
		{
			focusChangeListener = l;
		}

		// True when something listens to clicks on this view.
		public bool HasOnClickListeners {
			get { return clickListener != null || Click != null; }
		}

		public bool HasOnLongClickListeners {
			get { return longClickListener != null || LongClick != null; }
		}

		// Raises the click listener and Click event as a tap would (what the launcher taps through).
		public virtual bool PerformClick ()
		{
			bool handled = false;
			if (clickListener != null) {
				clickListener.OnClick (this);
				handled = true;
			}
			var click = Click;
			if (click != null) {
				click (this, EventArgs.Empty);
				handled = true;
			}
			return handled;
		}

		public virtual bool PerformLongClick ()
		{
			bool handled = false;
			if (longClickListener != null)
				handled = longClickListener.OnLongClick (this);
			var lc = LongClick;
			if (lc != null) {
				var e = new LongClickEventArgs (true);
				lc (this, e);
				handled |= e.Handled;
			}
			return handled;
		}

		public bool CallOnClick ()
		{
			return PerformClick ();
		}

		public bool PerformHapticFeedback (FeedbackConstants feedbackConstant)
		{
			// Always true; Android gives false when HapticFeedbackEnabled is false or the view is
			// not attached.
			return true;
		}

		public virtual bool DispatchTouchEvent (MotionEvent e)
		{
			if (touchListener != null && Enabled && touchListener.OnTouch (this, e))
				return true;
			var t = Touch;
			if (t != null && Enabled) {
				var args = new TouchEventArgs (true, e);
				t (this, args);
				if (args.Handled)
					return true;
			}
			return OnTouchEvent (e);
		}

		public virtual bool OnTouchEvent (MotionEvent e)
		{
			if (!Enabled)
				return Clickable || LongClickable;
			// Any Up event clicks, with no pressed state, touch slop or long-press timing; Android
			// clicks only after a press that stayed inside the view.
			if (e.Action == MotionEventActions.Up && (Clickable || HasOnClickListeners)) {
				PerformClick ();
				return true;
			}
			return Clickable || LongClickable;
		}

		public virtual bool DispatchKeyEvent (KeyEvent e)
		{
			if (keyListener != null && keyListener.OnKey (this, e.KeyCode, e))
				return true;
			var kp = KeyPress;
			if (kp != null) {
				var args = new KeyEventArgs (true, e.KeyCode, e);
				kp (this, args);
				if (args.Handled)
					return true;
			}
			return e.Action == KeyEventActions.Down ? OnKeyDown (e.KeyCode, e) : OnKeyUp (e.KeyCode, e);
		}

		public virtual bool OnKeyDown (Keycode keyCode, KeyEvent e)
		{
			return false;
		}

		public virtual bool OnKeyUp (Keycode keyCode, KeyEvent e)
		{
			return false;
		}

		public override string ToString ()
		{
			// Gives only the class name and id, where Android's text also holds a hash, state
			// flags and bounds.
			string name = GetType ().Name;
			if (Id != -1) {
				string kind, n;
				if (Android.Content.Res.ResourceTable.TryGetName (Id, out kind, out n))
					return name + "{id/" + n + "}";
				return name + "{#" + Id.ToString ("x") + "}";
			}
			return name;
		}

		public static class MeasureSpec
		{
			const int ModeMask = 3 << 30;

			public static int MakeMeasureSpec (int size, MeasureSpecMode mode)
			{
				return (size & ~ModeMask) | ((int) mode & ModeMask);
			}

			public static MeasureSpecMode GetMode (int measureSpec)
			{
				return (MeasureSpecMode) (measureSpec & ModeMask);
			}

			public static int GetSize (int measureSpec)
			{
				return measureSpec & ~ModeMask;
			}
		}

		public interface IOnClickListener : IJavaObject
		{
			void OnClick (View v);
		}

		public interface IOnLongClickListener : IJavaObject
		{
			bool OnLongClick (View v);
		}

		public interface IOnTouchListener : IJavaObject
		{
			bool OnTouch (View v, MotionEvent e);
		}

		public interface IOnKeyListener : IJavaObject
		{
			bool OnKey (View v, Keycode keyCode, KeyEvent e);
		}

		public interface IOnFocusChangeListener : IJavaObject
		{
			void OnFocusChange (View v, bool hasFocus);
		}

		public class LongClickEventArgs : EventArgs
		{
			public LongClickEventArgs (bool handled)
			{
				Handled = handled;
			}

			public bool Handled { get; set; }
		}

		public class TouchEventArgs : EventArgs
		{
			public TouchEventArgs (bool handled, MotionEvent e)
			{
				Handled = handled;
				Event = e;
			}

			public bool Handled { get; set; }
			public MotionEvent Event { get; private set; }
		}

		public class FocusChangeEventArgs : EventArgs
		{
			public FocusChangeEventArgs (bool hasFocus)
			{
				HasFocus = hasFocus;
			}

			public bool HasFocus { get; private set; }
		}

		public class KeyEventArgs : EventArgs
		{
			public KeyEventArgs (bool handled, Keycode keyCode, KeyEvent e)
			{
				Handled = handled;
				KeyCode = keyCode;
				Event = e;
			}

			public bool Handled { get; set; }
			public Keycode KeyCode { get; private set; }
			public KeyEvent Event { get; private set; }
		}
	}

	public enum MeasureSpecMode
	{
		Unspecified = 0,
		Exactly = 1073741824,
		AtMost = -2147483648,
	}

	public enum FocusSearchDirection
	{
		Backward = 1,
		Forward = 2,
		Left = 17,
		Up = 33,
		Right = 66,
		Down = 130,
	}

	public enum FeedbackConstants
	{
		LongPress = 0,
		VirtualKey = 1,
		KeyboardTap = 3,
	}

	public interface IViewParent : IJavaObject
	{
		IViewParent Parent { get; }
		void RequestLayout ();
		void RequestDisallowInterceptTouchEvent (bool disallowIntercept);
	}
}
