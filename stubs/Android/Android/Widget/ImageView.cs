// Stands in for Mono.Android: Android.Widget.ImageView and ImageButton (keep their drawable, bitmap and resource id).
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;

namespace Android.Widget
{
	public partial class ImageView
	{
		Drawable drawable;
		ScaleType scaleType = ScaleType.FitCenter;

		public ImageView (Context context) : base (context)
		{
		}

		public ImageView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public ImageView (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		public ImageView (Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base (context, attrs, defStyleAttr, defStyleRes)
		{
		}

		protected ImageView (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public Drawable Drawable {
			get { return drawable; }
		}

		// The resource the image was set from (0 when it came from a bitmap or drawable made in code).
		public int ImageResourceId { get; private set; }

		// The bitmap the image was set from, if any.
		public Bitmap ImageBitmap { get; private set; }

		public virtual void SetImageResource (int resId)
		{
			ImageBitmap = null;
			drawable = resId == 0 ? null : Resources.GetDrawable (resId);
			ImageResourceId = resId;
			RequestLayout ();
		}

		public virtual void SetImageBitmap (Bitmap bm)
		{
			ImageBitmap = bm;
			ImageResourceId = 0;
			drawable = bm == null ? null : new BitmapDrawable (Resources, bm);
			RequestLayout ();
		}

		public virtual void SetImageDrawable (Drawable d)
		{
			drawable = d;
			ImageResourceId = d != null ? d.ResourceId : 0;
			ImageBitmap = d is BitmapDrawable bd && d.ResourceId == 0 ? bd.Bitmap : null;
			RequestLayout ();
		}

		public void SetScaleType (ScaleType scaleType)
		{
			this.scaleType = scaleType;
		}

		public ScaleType GetScaleType ()
		{
			return scaleType;
		}

		public bool AdjustViewBounds { get; private set; }

		public void SetAdjustViewBounds (bool adjustViewBounds)
		{
			AdjustViewBounds = adjustViewBounds;
		}

		public ColorFilter ColorFilter { get; private set; }

		public void SetColorFilter (ColorFilter cf)
		{
			ColorFilter = cf;
		}

		public void SetColorFilter (Color color)
		{
			ColorFilter = new PorterDuffColorFilter (color, PorterDuff.Mode.SrcAtop);
		}

		public void SetColorFilter (Color color, PorterDuff.Mode mode)
		{
			ColorFilter = new PorterDuffColorFilter (color, mode);
		}

		public void ClearColorFilter ()
		{
			ColorFilter = null;
		}

		public int ImageAlpha { get; set; } = 255;

		/// <summary>
		/// Stores the value as given, whereas Android keeps only the low eight bits, so 300 stays
		/// 300 here but becomes 44 there.
		/// </summary>
		public void SetImageAlpha (int alpha)
		{
			ImageAlpha = alpha;
		}

		public int MaxHeight { get; private set; } = int.MaxValue;
		public int MaxWidth { get; private set; } = int.MaxValue;

		public void SetMaxHeight (int maxHeight)
		{
			MaxHeight = maxHeight;
		}

		public void SetMaxWidth (int maxWidth)
		{
			MaxWidth = maxWidth;
		}

		/// <summary>
		/// MaxWidth here, and MaxHeight below, clamp the content size whatever AdjustViewBounds
		/// holds; in Android they only take effect when adjustViewBounds is true.
		/// </summary>
		internal override int ContentWidth ()
		{
			int w = drawable != null ? drawable.IntrinsicWidth : -1;
			return Math.Min (MaxWidth, w > 0 ? w : 0);
		}

		internal override int ContentHeight ()
		{
			int h = drawable != null ? drawable.IntrinsicHeight : -1;
			return Math.Min (MaxHeight, h > 0 ? h : 0);
		}

		public sealed partial class ScaleType : Java.Lang.Object
		{
			readonly string name;

			ScaleType (string name)
			{
				this.name = name;
			}

			public static readonly ScaleType Matrix = new ScaleType ("matrix");
			public static readonly ScaleType FitXy = new ScaleType ("fitXY");
			public static readonly ScaleType FitStart = new ScaleType ("fitStart");
			public static readonly ScaleType FitCenter = new ScaleType ("fitCenter");
			public static readonly ScaleType FitEnd = new ScaleType ("fitEnd");
			public static readonly ScaleType Center = new ScaleType ("center");
			public static readonly ScaleType CenterCrop = new ScaleType ("centerCrop");
			public static readonly ScaleType CenterInside = new ScaleType ("centerInside");

			internal static ScaleType FromXml (string value)
			{
				foreach (var t in new [] { Matrix, FitXy, FitStart, FitCenter, FitEnd, Center, CenterCrop, CenterInside })
					if (t.name == value)
						return t;
				return FitCenter;
			}

			public override string ToString ()
			{
				return name;
			}
		}
	}

	public partial class ImageButton
	{
		public ImageButton (Context context) : base (context)
		{
			Clickable = true;
			Focusable = true;
		}

		public ImageButton (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			Clickable = true;
			Focusable = true;
		}

		public ImageButton (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
			Clickable = true;
			Focusable = true;
		}

		protected ImageButton (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}
	}
}
