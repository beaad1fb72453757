// Stands in for Mono.Android: Android.Graphics.Canvas (bitmap copies and fills are real; other drawing does nothing).
namespace Android.Graphics
{
	public partial class Canvas : Java.Lang.Object
	{
		readonly Bitmap bitmap;

		public Canvas ()
		{
		}

		public Canvas (Bitmap bitmap)
		{
			this.bitmap = bitmap;
		}

		public int Width { get { return bitmap != null ? bitmap.Width : 1080; } }
		public int Height { get { return bitmap != null ? bitmap.Height : 1920; } }

		public void DrawARGB (int a, int r, int g, int b)
		{
			DrawColor (new Color (r, g, b, a));
		}

		public void DrawColor (Color color)
		{
			if (bitmap == null)
				return;
			var px = bitmap.Pixels;
			for (int i = 0; i < px.Length; i++)
				px [i] = Bitmap.Blend (px [i], color.ToArgb ());
		}

		public void DrawBitmap (Bitmap source, float left, float top, Paint paint)
		{
			var m = new Matrix ();
			m.SetTranslate (left, top);
			DrawBitmap (source, m, paint);
		}

		public void DrawBitmap (Bitmap source, Matrix matrix, Paint paint)
		{
			if (bitmap != null && source != null)
				bitmap.Paint (source, matrix ?? new Matrix (), null);
		}

		public void DrawBitmap (Bitmap source, Rect src, Rect dst, Paint paint)
		{
			if (bitmap == null || source == null)
				return;
			if (src == null)
				src = new Rect (0, 0, source.Width, source.Height);
			var m = new Matrix ();
			m.SetTranslate (-src.Left, -src.Top);
			m.PostScale ((float) dst.Width () / src.Width (), (float) dst.Height () / src.Height ());
			m.PostTranslate (dst.Left, dst.Top);
			bitmap.Paint (source, m, src);
		}

		/// <summary>
		/// Text, rectangle, circle and line calls draw nothing in this stub.
		/// </summary>
		public void DrawText (string text, float x, float y, Paint paint)
		{
		}

		public void DrawRect (Rect r, Paint paint)
		{
		}

		public void DrawRect (float left, float top, float right, float bottom, Paint paint)
		{
		}

		public void DrawCircle (float cx, float cy, float radius, Paint paint)
		{
		}

		public void DrawLine (float startX, float startY, float stopX, float stopY, Paint paint)
		{
		}

		/// <summary>
		/// Save returns a fixed 1 and the transform calls change nothing, so bitmap drawing never
		/// sees a canvas transform.
		/// </summary>
		public int Save ()
		{
			return 1;
		}

		public void Restore ()
		{
		}

		public void Translate (float dx, float dy)
		{
		}

		public void Rotate (float degrees)
		{
		}

		public void Scale (float sx, float sy)
		{
		}
	}
}
