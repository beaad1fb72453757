// Stands in for Mono.Android: Android.Widget.FrameLayout, LinearLayout, RelativeLayout, ScrollView and HorizontalScrollView.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public enum Orientation
	{
		Horizontal = 0,
		Vertical = 1,
	}

	public enum LayoutRules
	{
		LeftOf = 0,
		RightOf = 1,
		Above = 2,
		Below = 3,
		AlignBaseline = 4,
		AlignLeft = 5,
		AlignTop = 6,
		AlignRight = 7,
		AlignBottom = 8,
		AlignParentLeft = 9,
		AlignParentTop = 10,
		AlignParentRight = 11,
		AlignParentBottom = 12,
		CenterInParent = 13,
		CenterHorizontal = 14,
		CenterVertical = 15,
		StartOf = 16,
		EndOf = 17,
		AlignStart = 18,
		AlignEnd = 19,
		AlignParentStart = 20,
		AlignParentEnd = 21,
	}

	public partial class FrameLayout
	{
		public FrameLayout (Context context) : base (context)
		{
		}

		public FrameLayout (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public FrameLayout (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		public FrameLayout (Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base (context, attrs, defStyleAttr, defStyleRes)
		{
		}

		protected FrameLayout (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public GravityFlags ForegroundGravity { get; set; }
		public Android.Graphics.Drawables.Drawable Foreground { get; set; }

		protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams ()
		{
			return new LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
		}

		protected override ViewGroup.LayoutParams GenerateLayoutParams (ViewGroup.LayoutParams p)
		{
			return p is MarginLayoutParams m ? new LayoutParams (m) : new LayoutParams (p);
		}

		public override ViewGroup.LayoutParams GenerateLayoutParams (IAttributeSet attrs)
		{
			return new LayoutParams (Context, attrs);
		}

		protected override bool CheckLayoutParams (ViewGroup.LayoutParams p)
		{
			return p is LayoutParams;
		}

		public new partial class LayoutParams : ViewGroup.MarginLayoutParams
		{
			public LayoutParams (int width, int height) : base (width, height)
			{
				Gravity = (GravityFlags) (-1);
			}

			public LayoutParams (int width, int height, GravityFlags gravity) : base (width, height)
			{
				Gravity = gravity;
			}

			public LayoutParams (ViewGroup.LayoutParams source) : base (source)
			{
				Gravity = source is LayoutParams f ? f.Gravity : (GravityFlags) (-1);
			}

			public LayoutParams (ViewGroup.MarginLayoutParams source) : base (source)
			{
				Gravity = source is LayoutParams f ? f.Gravity : (GravityFlags) (-1);
			}

			public LayoutParams (Context c, IAttributeSet attrs) : base (c, attrs)
			{
				string g = attrs.GetAttributeValue (Android.Content.Res.ResourceTable.AndroidNs, "layout_gravity");
				Gravity = g != null ? LayoutInflater.ParseGravity (g) : (GravityFlags) (-1);
			}

			public GravityFlags Gravity { get; set; }
		}
	}

	public partial class LinearLayout
	{
		Orientation orientation;

		public LinearLayout (Context context) : base (context)
		{
		}

		public LinearLayout (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public LinearLayout (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		public LinearLayout (Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base (context, attrs, defStyleAttr, defStyleRes)
		{
		}

		protected LinearLayout (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public Orientation Orientation {
			get { return orientation; }
			set {
				orientation = value;
				RequestLayout ();
			}
		}

		public float WeightSum { get; set; } = -1f;
		public bool BaselineAligned { get; set; } = true;
		public GravityFlags Gravity { get; private set; } = GravityFlags.Start | GravityFlags.Top;
		public ShowDividers ShowDividers { get; set; }
		public Android.Graphics.Drawables.Drawable DividerDrawable { get; set; }
		public int DividerPadding { get; set; }

		public void SetGravity (GravityFlags gravity)
		{
			Gravity = gravity;
		}

		public void SetHorizontalGravity (GravityFlags horizontalGravity)
		{
			Gravity = (Gravity & ~GravityFlags.RelativeHorizontalGravityMask) | (horizontalGravity & GravityFlags.RelativeHorizontalGravityMask);
		}

		public void SetVerticalGravity (GravityFlags verticalGravity)
		{
			Gravity = (Gravity & ~GravityFlags.VerticalGravityMask) | (verticalGravity & GravityFlags.VerticalGravityMask);
		}

		internal override bool StacksVertically {
			get { return orientation == Orientation.Vertical; }
		}

		internal override bool StacksHorizontally {
			get { return orientation == Orientation.Horizontal; }
		}

		internal override int ContentWidth ()
		{
			return AvailableWidth ();
		}

		// Children with a weight share the space the others leave.
		int Weighted (View child, bool horizontal)
		{
			if (!(child.LayoutParameters is LayoutParams lp) || lp.Weight <= 0 || (horizontal ? StacksVertically : StacksHorizontally))
				return -1;
			float total = 0;
			int used = horizontal ? PaddingLeft + PaddingRight : PaddingTop + PaddingBottom;
			// The space shared out comes from the view's current Width or Height, not from the
			// measure spec of the pass in progress as in Android's LinearLayout.
			int size = horizontal ? Width : Height;
			for (int i = 0; i < ChildCount; i++) {
				var c = GetChildAt (i);
				if (c.Visibility == ViewStates.Gone)
					continue;
				var clp = c.LayoutParameters as LayoutParams;
				if (clp != null) {
					used += horizontal ? clp.LeftMargin + clp.RightMargin : clp.TopMargin + clp.BottomMargin;
					if (clp.Weight > 0) {
						total += clp.Weight;
						int own = horizontal ? clp.Width : clp.Height;
						if (own > 0)
							used += own;
						continue;
					}
				}
				used += horizontal ? c.NaturalWidth () : c.HeightInsideWrap ();
			}
			if (WeightSum > 0)
				total = WeightSum;
			int own2 = horizontal ? Math.Max (0, lp.Width) : Math.Max (0, lp.Height);
			return own2 + (int) (Math.Max (0, size - used) * lp.Weight / Math.Max (total, 0.0001f));
		}

		internal override int ImposedWidth (View child)
		{
			return StacksHorizontally ? Weighted (child, true) : -1;
		}

		internal override int ImposedHeight (View child)
		{
			return StacksVertically ? Weighted (child, false) : -1;
		}

		protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams ()
		{
			return orientation == Orientation.Horizontal
				? new LayoutParams (ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)
				: new LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
		}

		protected override ViewGroup.LayoutParams GenerateLayoutParams (ViewGroup.LayoutParams p)
		{
			return p is MarginLayoutParams m ? new LayoutParams (m) : new LayoutParams (p);
		}

		public override ViewGroup.LayoutParams GenerateLayoutParams (IAttributeSet attrs)
		{
			return new LayoutParams (Context, attrs);
		}

		protected override bool CheckLayoutParams (ViewGroup.LayoutParams p)
		{
			return p is LayoutParams;
		}

		public new partial class LayoutParams : ViewGroup.MarginLayoutParams
		{
			public LayoutParams (int width, int height) : base (width, height)
			{
				Gravity = (GravityFlags) (-1);
			}

			public LayoutParams (int width, int height, float weight) : base (width, height)
			{
				Weight = weight;
				Gravity = (GravityFlags) (-1);
			}

			public LayoutParams (ViewGroup.LayoutParams p) : base (p)
			{
				Gravity = (GravityFlags) (-1);
				if (p is LayoutParams l) {
					Weight = l.Weight;
					Gravity = l.Gravity;
				}
			}

			public LayoutParams (ViewGroup.MarginLayoutParams source) : this ((ViewGroup.LayoutParams) source)
			{
			}

			public LayoutParams (LayoutParams source) : this ((ViewGroup.LayoutParams) source)
			{
			}

			public LayoutParams (Context c, IAttributeSet attrs) : base (c, attrs)
			{
				string w = attrs.GetAttributeValue (Android.Content.Res.ResourceTable.AndroidNs, "layout_weight");
				if (w != null)
					Weight = float.Parse (w, System.Globalization.CultureInfo.InvariantCulture);
				string g = attrs.GetAttributeValue (Android.Content.Res.ResourceTable.AndroidNs, "layout_gravity");
				Gravity = g != null ? LayoutInflater.ParseGravity (g) : (GravityFlags) (-1);
			}

			public float Weight { get; set; }
			public GravityFlags Gravity { get; set; }
		}
	}

	[Flags]
	public enum ShowDividers
	{
		None = 0,
		Beginning = 1,
		Middle = 2,
		End = 4,
	}

	public partial class RelativeLayout
	{
		public RelativeLayout (Context context) : base (context)
		{
		}

		public RelativeLayout (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public RelativeLayout (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		public RelativeLayout (Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base (context, attrs, defStyleAttr, defStyleRes)
		{
		}

		protected RelativeLayout (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public GravityFlags Gravity { get; private set; } = GravityFlags.Start | GravityFlags.Top;

		public void SetGravity (GravityFlags gravity)
		{
			Gravity = gravity;
		}

		public void SetHorizontalGravity (GravityFlags horizontalGravity)
		{
			Gravity = (Gravity & ~GravityFlags.RelativeHorizontalGravityMask) | (horizontalGravity & GravityFlags.RelativeHorizontalGravityMask);
		}

		public void SetVerticalGravity (GravityFlags verticalGravity)
		{
			Gravity = (Gravity & ~GravityFlags.VerticalGravityMask) | (verticalGravity & GravityFlags.VerticalGravityMask);
		}

		/// <summary>
		/// Empty in this stub, so the id is ignored; Android's RelativeLayout keeps it so that
		/// child is left out of the group's gravity.
		/// </summary>
		public void SetIgnoreGravity (int viewId)
		{
		}

		View Sibling (int id)
		{
			for (int i = 0; i < ChildCount; i++)
				if (GetChildAt (i).Id == id)
					return GetChildAt (i);
			return null;
		}

		// Vertical offset of a child from the Below/Above rules (anchors' heights, without a full solve).
		int OffsetY (View child, int depth)
		{
			if (depth > 20 || !(child.LayoutParameters is LayoutParams lp))
				return 0;
			int below = lp.GetRules () [(int) LayoutRules.Below];
			if (below != 0) {
				var anchor = Sibling (below);
				if (anchor != null) {
					var am = anchor.LayoutParameters as MarginLayoutParams;
					return OffsetY (anchor, depth + 1) + anchor.HeightInsideWrap () + (am != null ? am.TopMargin + am.BottomMargin : 0);
				}
			}
			return 0;
		}

		internal override int ContentHeight ()
		{
			int h = 0;
			for (int i = 0; i < ChildCount; i++) {
				var child = GetChildAt (i);
				if (child.Visibility == ViewStates.Gone)
					continue;
				var m = child.LayoutParameters as MarginLayoutParams;
				h = Math.Max (h, OffsetY (child, 0) + child.HeightInsideWrap () + (m != null ? m.TopMargin + m.BottomMargin : 0));
			}
			return h;
		}

		/// <summary>
		/// Only Below (through OffsetY), RightOf, AlignParentRight or AlignParentEnd,
		/// AlignParentBottom and the three centring rules move a child here. LeftOf, Above,
		/// StartOf, EndOf, the rules that align with siblings, AlignWithParent and the group's
		/// Gravity are ignored, while Android's RelativeLayout applies them all.
		/// </summary>
		protected override void OnLayout (bool changed, int l, int t, int r, int b)
		{
			int width = r - l, height = b - t;
			for (int i = 0; i < ChildCount; i++) {
				var child = GetChildAt (i);
				if (child.Visibility == ViewStates.Gone)
					continue;
				var lp = child.LayoutParameters as LayoutParams;
				int[] rules = lp != null ? lp.GetRules () : new int [22];
				int ml = lp != null ? lp.LeftMargin : 0, mt = lp != null ? lp.TopMargin : 0;
				int mr = lp != null ? lp.RightMargin : 0, mb = lp != null ? lp.BottomMargin : 0;
				int cw = child.NaturalWidth ();
				int ch = child.NaturalHeight (false);
				child.Measure (MeasureSpec.MakeMeasureSpec (cw, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec (ch, MeasureSpecMode.Exactly));
				cw = child.MeasuredWidth;
				ch = child.MeasuredHeight;
				int x = PaddingLeft + ml, y = PaddingTop + mt + OffsetY (child, 0);
				if (rules [(int) LayoutRules.RightOf] != 0 && Sibling (rules [(int) LayoutRules.RightOf]) is View left)
					x = left.Right + ml;
				if (rules [(int) LayoutRules.AlignParentRight] != 0 || rules [(int) LayoutRules.AlignParentEnd] != 0)
					x = width - PaddingRight - mr - cw;
				if (rules [(int) LayoutRules.AlignParentBottom] != 0)
					y = height - PaddingBottom - mb - ch;
				if (rules [(int) LayoutRules.CenterInParent] != 0 || rules [(int) LayoutRules.CenterHorizontal] != 0)
					x = (width - cw) / 2;
				if (rules [(int) LayoutRules.CenterInParent] != 0 || rules [(int) LayoutRules.CenterVertical] != 0)
					y = (height - ch) / 2;
				child.Layout (x, y, x + cw, y + ch);
			}
		}

		protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams ()
		{
			return new LayoutParams (ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
		}

		protected override ViewGroup.LayoutParams GenerateLayoutParams (ViewGroup.LayoutParams p)
		{
			return p is MarginLayoutParams m ? new LayoutParams (m) : new LayoutParams (p);
		}

		public override ViewGroup.LayoutParams GenerateLayoutParams (IAttributeSet attrs)
		{
			return new LayoutParams (Context, attrs);
		}

		protected override bool CheckLayoutParams (ViewGroup.LayoutParams p)
		{
			return p is LayoutParams;
		}

		public new partial class LayoutParams : ViewGroup.MarginLayoutParams
		{
			const int True = -1;
			readonly int[] rules = new int [22];

			public LayoutParams (int w, int h) : base (w, h)
			{
			}

			public LayoutParams (ViewGroup.LayoutParams source) : base (source)
			{
				if (source is LayoutParams r)
					Array.Copy (r.rules, rules, rules.Length);
			}

			public LayoutParams (ViewGroup.MarginLayoutParams source) : this ((ViewGroup.LayoutParams) source)
			{
			}

			public LayoutParams (LayoutParams source) : this ((ViewGroup.LayoutParams) source)
			{
			}

			public LayoutParams (Context c, IAttributeSet attrs) : base (c, attrs)
			{
				string[] names = {
					"layout_toLeftOf", "layout_toRightOf", "layout_above", "layout_below", "layout_alignBaseline",
					"layout_alignLeft", "layout_alignTop", "layout_alignRight", "layout_alignBottom",
					"layout_alignParentLeft", "layout_alignParentTop", "layout_alignParentRight", "layout_alignParentBottom",
					"layout_centerInParent", "layout_centerHorizontal", "layout_centerVertical",
					"layout_toStartOf", "layout_toEndOf", "layout_alignStart", "layout_alignEnd",
					"layout_alignParentStart", "layout_alignParentEnd",
				};
				for (int i = 0; i < names.Length; i++) {
					string v = attrs.GetAttributeValue (Android.Content.Res.ResourceTable.AndroidNs, names [i]);
					if (v == null)
						continue;
					if (v == "true")
						rules [i] = True;
					else if (v != "false")
						rules [i] = Android.Content.Res.ResourceTable.ResolveReference (v);
				}
				AlignWithParent = attrs.GetAttributeBooleanValue (Android.Content.Res.ResourceTable.AndroidNs, "layout_alignWithParentIfMissing", false);
			}

			public bool AlignWithParent { get; set; }

			public void AddRule (LayoutRules verb)
			{
				rules [(int) verb] = True;
			}

			public void AddRule (LayoutRules verb, int subject)
			{
				rules [(int) verb] = subject;
			}

			public void RemoveRule (LayoutRules verb)
			{
				rules [(int) verb] = 0;
			}

			public int GetRule (LayoutRules verb)
			{
				return rules [(int) verb];
			}

			public int[] GetRules ()
			{
				return rules;
			}
		}
	}

	public partial class ScrollView
	{
		public ScrollView (Context context) : base (context)
		{
		}

		public ScrollView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public ScrollView (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		public ScrollView (Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base (context, attrs, defStyleAttr, defStyleRes)
		{
		}

		protected ScrollView (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public bool FillViewport { get; set; }
		public bool SmoothScrollingEnabled { get; set; } = true;

		public override void AddView (View child, int index, ViewGroup.LayoutParams @params)
		{
			// Throws InvalidOperationException where Android throws IllegalStateException for a
			// second child.
			if (ChildCount > 0)
				throw new InvalidOperationException ("ScrollView can host only one direct child");
			base.AddView (child, index, @params);
		}

		protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams ()
		{
			return new FrameLayout.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
		}

		public int MaxScrollAmount {
			get { return (int) (0.5f * Height); }
		}

		int MaxScrollY {
			get {
				var child = GetChildAt (0);
				return child == null ? 0 : Math.Max (0, child.HeightInsideWrap () - (Height - PaddingTop - PaddingBottom));
			}
		}

		public override void ScrollTo (int x, int y)
		{
			base.ScrollTo (x, Math.Max (0, Math.Min (y, MaxScrollY)));
		}

		/// <summary>
		/// Jumps straight to the clamped position; Android's ScrollView animates the scroll.
		/// </summary>
		public void SmoothScrollTo (int x, int y)
		{
			ScrollTo (x, y);
		}

		public void SmoothScrollBy (int dx, int dy)
		{
			ScrollTo (ScrollX + dx, ScrollY + dy);
		}

		/// <summary>
		/// Android also moves focus to the top or bottom view; here only the scroll position
		/// changes.
		/// </summary>
		public bool FullScroll (FocusSearchDirection direction)
		{
			ScrollTo (ScrollX, direction == FocusSearchDirection.Up ? 0 : MaxScrollY);
			return true;
		}

		public bool PageScroll (FocusSearchDirection direction)
		{
			SmoothScrollBy (0, direction == FocusSearchDirection.Up ? -Height : Height);
			return true;
		}

		/// <summary>
		/// Jumps at once by a quarter of the velocity, for example 800 moves 200 pixels, where
		/// Android runs a decelerating fling animation.
		/// </summary>
		public virtual void Fling (int velocityY)
		{
			SmoothScrollBy (0, velocityY / 4);
		}
	}

	public partial class HorizontalScrollView
	{
		public HorizontalScrollView (Context context) : base (context)
		{
		}

		public HorizontalScrollView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public HorizontalScrollView (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		protected HorizontalScrollView (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public bool FillViewport { get; set; }
		public bool SmoothScrollingEnabled { get; set; } = true;

		/// <summary>
		/// Jumps at once instead of animating as Android does.
		/// </summary>
		public void SmoothScrollTo (int x, int y)
		{
			ScrollTo (x, y);
		}

		/// <summary>
		/// Does not scroll at all and returns true; Android scrolls to the left or right end.
		/// </summary>
		public bool FullScroll (FocusSearchDirection direction)
		{
			return true;
		}

		/// <summary>
		/// Empty body, so a fling does not move the view here, unlike Android.
		/// </summary>
		public virtual void Fling (int velocityX)
		{
		}
	}
}
