// Stands in for Mono.Android: Android.Graphics.Paint and Android.Text.TextPaint (state only; text measured roughly).
using System;

namespace Android.Graphics
{
	[Flags]
	public enum PaintFlags
	{
		AntiAlias = 1,
		FilterBitmap = 2,
		Dither = 4,
		UnderlineText = 8,
		StrikeThruText = 16,
		FakeBoldText = 32,
	}

	public partial class Paint : Java.Lang.Object
	{
		public Paint ()
		{
			TextSize = 12f;
			TextScaleX = 1f;
			Color = Color.Black;
			TextAlign = Align.Left;
		}

		public Paint (PaintFlags flags) : this ()
		{
			Flags = flags;
		}

		public Paint (Paint paint) : this ()
		{
			Flags = paint.Flags;
			Color = paint.Color;
			TextSize = paint.TextSize;
			TextScaleX = paint.TextScaleX;
			TextAlign = paint.TextAlign;
			StrokeWidth = paint.StrokeWidth;
			Typeface = paint.Typeface;
		}

		public PaintFlags Flags { get; set; }
		public Color Color { get; set; }
		public float TextSize { get; set; }
		public float TextScaleX { get; set; }
		public Align TextAlign { get; set; }
		public float StrokeWidth { get; set; }
		public Typeface Typeface { get; set; }
		public int Alpha { get { return Color.A; } set { Color = new Color (Color.R, Color.G, Color.B, value); } }

		public bool AntiAlias {
			get { return (Flags & PaintFlags.AntiAlias) != 0; }
			set { Flags = value ? Flags | PaintFlags.AntiAlias : Flags & ~PaintFlags.AntiAlias; }
		}

		public bool FilterBitmap {
			get { return (Flags & PaintFlags.FilterBitmap) != 0; }
			set { Flags = value ? Flags | PaintFlags.FilterBitmap : Flags & ~PaintFlags.FilterBitmap; }
		}

		public Typeface SetTypeface (Typeface typeface)
		{
			Typeface = typeface;
			return typeface;
		}

		public float MeasureText (string text)
		{
			// Width is estimated rather than measured from glyphs: length times TextSize times
			// 0.55 times TextScaleX, so "hello" at size 12 gives 33 whatever the Typeface.
			return (text ?? "").Length * TextSize * 0.55f * TextScaleX;
		}

		public void GetTextBounds (string text, int start, int end, Rect bounds)
		{
			int length = Math.Max (0, end - start);
			// Bounds come from fixed fractions of TextSize, not from the glyphs.
			bounds.Set (0, (int) -Math.Ceiling (TextSize * 0.72f), (int) Math.Ceiling (length * TextSize * 0.55f * TextScaleX), (int) Math.Ceiling (TextSize * 0.2f));
		}

		public enum Align
		{
			Left = 0,
			Center = 1,
			Right = 2,
		}
	}
}

namespace Android.Text
{
	public partial class TextPaint : Android.Graphics.Paint
	{
		public TextPaint ()
		{
		}

		public TextPaint (Android.Graphics.PaintFlags flags) : base (flags)
		{
		}
	}
}
