// Stands in for Mono.Android: Android.Views.ViewGroup and its LayoutParams (children kept in order; a simple layout pass).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
	public partial class ViewGroup : IViewParent
	{
		readonly List<View> children = new List<View> ();
		bool disallowIntercept;

		public ViewGroup (Context context) : base (context)
		{
		}

		public ViewGroup (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public ViewGroup (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		public ViewGroup (Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base (context, attrs, defStyleAttr, defStyleRes)
		{
		}

		protected ViewGroup (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		IViewParent IViewParent.Parent {
			get { return Parent; }
		}

		public int ChildCount {
			get { return children.Count; }
		}

		public View GetChildAt (int index)
		{
			return index >= 0 && index < children.Count ? children [index] : null;
		}

		public int IndexOfChild (View child)
		{
			return children.IndexOf (child);
		}

		// The children in order (for the host and the launcher).
		public IList<View> Children {
			get { return children.AsReadOnly (); }
		}

		public bool ClipChildren { get; set; } = true;
		public bool ClipToPadding { get; set; } = true;
		public DescendantFocusability DescendantFocusability { get; set; }
		public LayoutTransition LayoutTransition { get; set; }

		public void SetClipChildren (bool clipChildren)
		{
			ClipChildren = clipChildren;
		}

		public void SetClipToPadding (bool clipToPadding)
		{
			ClipToPadding = clipToPadding;
		}

		public virtual void AddView (View child)
		{
			AddView (child, -1);
		}

		public virtual void AddView (View child, int index)
		{
			var lp = child.LayoutParameters ?? GenerateDefaultLayoutParams ();
			AddView (child, index, lp);
		}

		public virtual void AddView (View child, int width, int height)
		{
			var lp = GenerateDefaultLayoutParams ();
			lp.Width = width;
			lp.Height = height;
			AddView (child, -1, lp);
		}

		public virtual void AddView (View child, LayoutParams @params)
		{
			AddView (child, -1, @params);
		}

		public virtual void AddView (View child, int index, LayoutParams @params)
		{
			if (child == null)
				throw new ArgumentNullException ("child", "Cannot add a null child view to a ViewGroup");
			if (child.parentGroup != null)
				throw new InvalidOperationException ("The specified child already has a parent. You must call removeView() on the child's parent first.");
			if (@params == null || !CheckLayoutParams (@params))
				@params = @params == null ? GenerateDefaultLayoutParams () : GenerateLayoutParams (@params);
			child.SetLayoutParametersQuietly (@params);
			// An index past the end appends here, where Android throws IndexOutOfBoundsException.
			if (index < 0 || index > children.Count)
				index = children.Count;
			children.Insert (index, child);
			child.parentGroup = this;
			OnViewAdded (child);
			if (AttachedWindow != null) {
				child.DispatchAttachedToWindow (AttachedWindow);
				RequestLayout ();
			}
		}

		protected bool AddViewInLayout (View child, int index, LayoutParams @params)
		{
			// This goes through AddView, so it requests a layout when the group is attached;
			// Android's version skips that request.
			AddView (child, index, @params);
			return true;
		}

		public virtual void RemoveView (View view)
		{
			int index = children.IndexOf (view);
			if (index >= 0)
				RemoveViewAt (index);
		}

		public virtual void RemoveViewAt (int index)
		{
			var child = children [index];
			children.RemoveAt (index);
			Detach (child);
			RequestLayout ();
		}

		public void RemoveViewInLayout (View view)
		{
			// Android removes the view without requesting a layout, while RemoveView here requests
			// one.
			RemoveView (view);
		}

		public virtual void RemoveViews (int start, int count)
		{
			for (int i = start + count - 1; i >= start; i--)
				RemoveViewAt (i);
		}

		public virtual void RemoveAllViews ()
		{
			var old = children.ToArray ();
			children.Clear ();
			foreach (var child in old)
				Detach (child);
			RequestLayout ();
		}

		public void RemoveAllViewsInLayout ()
		{
			RemoveAllViews ();
		}

		void Detach (View child)
		{
			child.parentGroup = null;
			OnViewRemoved (child);
			if (child.AttachedWindow != null) {
				if (child.AttachedWindow.CurrentFocus != null && IsDescendant (child, child.AttachedWindow.CurrentFocus))
					child.AttachedWindow.CurrentFocus = null;
				child.DispatchDetachedFromWindow ();
			}
		}

		static bool IsDescendant (View ancestor, View v)
		{
			for (; v != null; v = v.ParentView)
				if (v == ancestor)
					return true;
			return false;
		}

		public virtual void OnViewAdded (View child)
		{
		}

		public virtual void OnViewRemoved (View child)
		{
		}

		public void BringChildToFront (View child)
		{
			// Android also requests a layout and invalidates after the move; this stub does
			// neither.
			if (children.Remove (child))
				children.Add (child);
		}

		internal override void DispatchAttachedToWindow (Window window)
		{
			base.DispatchAttachedToWindow (window);
			foreach (var child in children.ToArray ())
				child.DispatchAttachedToWindow (window);
		}

		internal override void DispatchDetachedFromWindow ()
		{
			foreach (var child in children.ToArray ())
				child.DispatchDetachedFromWindow ();
			base.DispatchDetachedFromWindow ();
		}

		internal override View FindViewTraversal (int id)
		{
			if (Id == id)
				return this;
			foreach (var child in children) {
				var v = child.FindViewTraversal (id);
				if (v != null)
					return v;
			}
			return null;
		}

		internal override View FindViewWithTagTraversal (Java.Lang.Object tag)
		{
			var self = base.FindViewWithTagTraversal (tag);
			if (self != null)
				return self;
			foreach (var child in children) {
				var v = child.FindViewWithTagTraversal (tag);
				if (v != null)
					return v;
			}
			return null;
		}

		public override bool HasFocus {
			get {
				if (IsFocused)
					return true;
				foreach (var child in children)
					if (child.HasFocus)
						return true;
				return false;
			}
		}

		public View FocusedChild {
			get {
				foreach (var child in children)
					if (child.HasFocus)
						return child;
				return null;
			}
		}

		public override bool Enabled {
			get { return base.Enabled; }
			set { base.Enabled = value; }
		}

		// Layout parameters

		protected virtual LayoutParams GenerateDefaultLayoutParams ()
		{
			return new LayoutParams (LayoutParams.WrapContent, LayoutParams.WrapContent);
		}

		protected virtual LayoutParams GenerateLayoutParams (LayoutParams p)
		{
			return p;
		}

		public virtual LayoutParams GenerateLayoutParams (IAttributeSet attrs)
		{
			return new LayoutParams (Context, attrs);
		}

		protected virtual bool CheckLayoutParams (LayoutParams p)
		{
			return p != null;
		}

		// Layout

		internal override int ContentHeight ()
		{
			int h = 0;
			foreach (var child in children) {
				int ch = child.HeightInsideWrap ();
				var m = child.LayoutParameters as MarginLayoutParams;
				if (m != null && child.Visibility != ViewStates.Gone)
					ch += m.TopMargin + m.BottomMargin;
				h = StacksVertically ? h + ch : Math.Max (h, ch);
			}
			return h;
		}

		internal override int ContentWidth ()
		{
			return AvailableWidth ();
		}

		internal virtual bool StacksVertically {
			get { return false; }
		}

		internal virtual bool StacksHorizontally {
			get { return false; }
		}

		// A width or height the parent imposes on a child (weights); -1 when it does not.
		internal virtual int ImposedWidth (View child)
		{
			return -1;
		}

		internal virtual int ImposedHeight (View child)
		{
			return -1;
		}

		/// <summary>
		/// Android leaves onLayout abstract. Here each visible child is placed at the padding
		/// corner plus its margins. Its size comes from ImposedWidth/ImposedHeight or else its
		/// natural size. The position advances only when a subclass stacks vertically or
		/// horizontally.
		/// </summary>
		protected override void OnLayout (bool changed, int l, int t, int r, int b)
		{
			int x = PaddingLeft, y = PaddingTop;
			foreach (var child in children.ToArray ()) {
				if (child.Visibility == ViewStates.Gone)
					continue;
				var m = child.LayoutParameters as MarginLayoutParams;
				int ml = m != null ? m.LeftMargin : 0, mt = m != null ? m.TopMargin : 0;
				int mr = m != null ? m.RightMargin : 0, mb = m != null ? m.BottomMargin : 0;
				int cw = ImposedWidth (child);
				if (cw < 0)
					cw = child.NaturalWidth ();
				int ch = ImposedHeight (child);
				if (ch < 0)
					ch = child.NaturalHeight (false);
				child.Measure (MeasureSpec.MakeMeasureSpec (cw, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec (ch, MeasureSpecMode.Exactly));
				cw = child.MeasuredWidth;
				ch = child.MeasuredHeight;
				int cx = x + ml, cy = y + mt;
				child.Layout (cx, cy, cx + cw, cy + ch);
				if (StacksVertically)
					y = cy + ch + mb;
				else if (StacksHorizontally)
					x = cx + cw + mr;
			}
		}

		public static int GetChildMeasureSpec (int spec, int padding, int childDimension)
		{
			var mode = MeasureSpec.GetMode (spec);
			int size = Math.Max (0, MeasureSpec.GetSize (spec) - padding);
			if (childDimension >= 0)
				return MeasureSpec.MakeMeasureSpec (childDimension, MeasureSpecMode.Exactly);
			if (mode == MeasureSpecMode.Unspecified)
				return MeasureSpec.MakeMeasureSpec (0, MeasureSpecMode.Unspecified);
			if (childDimension == LayoutParams.MatchParent && mode == MeasureSpecMode.Exactly)
				return MeasureSpec.MakeMeasureSpec (size, MeasureSpecMode.Exactly);
			return MeasureSpec.MakeMeasureSpec (size, MeasureSpecMode.AtMost);
		}

		protected virtual void MeasureChild (View child, int parentWidthMeasureSpec, int parentHeightMeasureSpec)
		{
			var lp = child.LayoutParameters ?? GenerateDefaultLayoutParams ();
			child.Measure (GetChildMeasureSpec (parentWidthMeasureSpec, PaddingLeft + PaddingRight, lp.Width),
				GetChildMeasureSpec (parentHeightMeasureSpec, PaddingTop + PaddingBottom, lp.Height));
		}

		protected virtual void MeasureChildWithMargins (View child, int parentWidthMeasureSpec, int widthUsed, int parentHeightMeasureSpec, int heightUsed)
		{
			var lp = child.LayoutParameters ?? GenerateDefaultLayoutParams ();
			var m = lp as MarginLayoutParams;
			int mh = m != null ? m.LeftMargin + m.RightMargin : 0, mv = m != null ? m.TopMargin + m.BottomMargin : 0;
			child.Measure (GetChildMeasureSpec (parentWidthMeasureSpec, PaddingLeft + PaddingRight + mh + widthUsed, lp.Width),
				GetChildMeasureSpec (parentHeightMeasureSpec, PaddingTop + PaddingBottom + mv + heightUsed, lp.Height));
		}

		protected void MeasureChildren (int widthMeasureSpec, int heightMeasureSpec)
		{
			foreach (var child in children.ToArray ())
				if (child.Visibility != ViewStates.Gone)
					MeasureChild (child, widthMeasureSpec, heightMeasureSpec);
		}

		// Touch

		public virtual void RequestDisallowInterceptTouchEvent (bool disallowIntercept)
		{
			// The flag stays until it is set false again, whereas Android clears it at the next
			// ACTION_DOWN.
			this.disallowIntercept = disallowIntercept;
			var p = ParentView;
			if (p != null)
				p.RequestDisallowInterceptTouchEvent (disallowIntercept);
		}

		public virtual bool OnInterceptTouchEvent (MotionEvent ev)
		{
			return false;
		}

		public override bool DispatchTouchEvent (MotionEvent e)
		{
			if (!disallowIntercept && OnInterceptTouchEvent (e))
				return OnTouchEvent (e);
			return base.DispatchTouchEvent (e);
		}

		public partial class LayoutParams : Java.Lang.Object
		{
			public const int FillParent = -1;
			public const int MatchParent = -1;
			public const int WrapContent = -2;

			public LayoutParams (int width, int height)
			{
				Width = width;
				Height = height;
			}

			public LayoutParams (LayoutParams source)
			{
				Width = source.Width;
				Height = source.Height;
			}

			public LayoutParams (Context c, IAttributeSet attrs)
			{
				// A missing layout_width or layout_height falls back to WrapContent here; Android
				// throws when either is absent.
				Width = Dimension (c, attrs, "layout_width", WrapContent);
				Height = Dimension (c, attrs, "layout_height", WrapContent);
			}

			public virtual int Width { get; set; }
			public virtual int Height { get; set; }

			internal static int Dimension (Context c, IAttributeSet attrs, string name, int defaultValue)
			{
				string v = attrs != null ? attrs.GetAttributeValue (Android.Content.Res.ResourceTable.AndroidNs, name) : null;
				if (string.IsNullOrEmpty (v))
					return defaultValue;
				switch (v) {
				case "match_parent":
				case "fill_parent":
					return MatchParent;
				case "wrap_content":
					return WrapContent;
				}
				var metrics = c != null && c.Resources != null ? c.Resources.DisplayMetrics : new DisplayMetrics ();
				return (int) Math.Round (Android.Content.Res.ResourceTable.ParseDimension (v, metrics));
			}
		}

		public partial class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams (int width, int height) : base (width, height)
			{
			}

			public MarginLayoutParams (LayoutParams source) : base (source)
			{
				if (source is MarginLayoutParams m)
					SetMargins (m.LeftMargin, m.TopMargin, m.RightMargin, m.BottomMargin);
			}

			public MarginLayoutParams (MarginLayoutParams source) : this ((LayoutParams) source)
			{
			}

			public MarginLayoutParams (Context c, IAttributeSet attrs) : base (c, attrs)
			{
				// Here each specific margin attribute overrides layout_margin, while in Android a
				// set layout_margin wins over all the others.
				int all = Dimension (c, attrs, "layout_margin", int.MinValue);
				int h = Dimension (c, attrs, "layout_marginHorizontal", all);
				int v = Dimension (c, attrs, "layout_marginVertical", all);
				// Negative margins are clamped to 0 here, while Android keeps them.
				LeftMargin = Math.Max (0, Dimension (c, attrs, "layout_marginLeft", Dimension (c, attrs, "layout_marginStart", h)));
				RightMargin = Math.Max (0, Dimension (c, attrs, "layout_marginRight", Dimension (c, attrs, "layout_marginEnd", h)));
				TopMargin = Math.Max (0, Dimension (c, attrs, "layout_marginTop", v));
				BottomMargin = Math.Max (0, Dimension (c, attrs, "layout_marginBottom", v));
			}

			public int LeftMargin { get; set; }
			public int TopMargin { get; set; }
			public int RightMargin { get; set; }
			public int BottomMargin { get; set; }

			/// <summary>
			/// Start and end simply alias left and right here; Android resolves them by layout
			/// direction.
			/// </summary>
			public int MarginStart {
				get { return LeftMargin; }
				set { LeftMargin = value; }
			}

			public int MarginEnd {
				get { return RightMargin; }
				set { RightMargin = value; }
			}

			public void SetMargins (int left, int top, int right, int bottom)
			{
				LeftMargin = left;
				TopMargin = top;
				RightMargin = right;
				BottomMargin = bottom;
			}
		}
	}

	public enum DescendantFocusability
	{
		BeforeDescendants = 131072,
		AfterDescendants = 262144,
		BlockDescendants = 393216,
	}

	public partial class LayoutTransition : Java.Lang.Object
	{
	}
}
