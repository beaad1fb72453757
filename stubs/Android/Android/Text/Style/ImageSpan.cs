// Stands in for Mono.Android: Android.Text.Style.ImageSpan.
using Android.Graphics.Drawables;

namespace Android.Text.Style
{
	public enum SpanAlign
	{
		Bottom = 0,
		Baseline = 1,
	}

	public partial class ImageSpan : Java.Lang.Object
	{
		/// <summary>
		/// Only holds the drawable; nothing is drawn here.
		/// </summary>
		public ImageSpan (Drawable d, SpanAlign verticalAlignment)
		{
			Drawable = d;
			VerticalAlignment = verticalAlignment;
		}

		public ImageSpan (Drawable d) : this (d, SpanAlign.Bottom)
		{
		}

		public Drawable Drawable { get; private set; }
		public SpanAlign VerticalAlignment { get; private set; }
	}
}
