// Stands in for Mono.Android: Android.Graphics.Bitmap (real ARGB pixels; Compress writes a PNG).
using System;
using System.IO;
using System.Threading.Tasks;

namespace Android.Graphics
{
	public sealed partial class Bitmap : Java.Lang.Object
	{
		int[] pixels;
		Config config;

		Bitmap (int width, int height, Config config)
		{
			if (width <= 0 || height <= 0)
				throw new ArgumentException ("width and height must be > 0");
			Width = width;
			Height = height;
			this.config = config ?? Config.Argb8888;
			pixels = new int [width * height];
			// Fixed at 480; Android uses the device's screen density.
			Density = 480;
		}

		internal Bitmap (int width, int height, int[] argb) : this (width, height, Config.Argb8888)
		{
			Array.Copy (argb, pixels, pixels.Length);
		}

		public int Width { get; private set; }
		public int Height { get; private set; }
		public int Density { get; set; }
		public bool IsRecycled { get; private set; }
		/// <summary>
		/// Always true here; Android reports decoded bitmaps and immutable copies as immutable.
		/// </summary>
		public bool IsMutable { get { return true; } }
		public bool HasAlpha { get { return config != Config.Rgb565; } }
		public int RowBytes { get { return Width * 4; } }
		public int ByteCount { get { return Width * Height * 4; } }
		public int AllocationByteCount { get { return ByteCount; } }

		internal int[] Pixels { get { return pixels; } }

		public Config GetConfig ()
		{
			return config;
		}

		public static Bitmap CreateBitmap (int width, int height, Config config)
		{
			return new Bitmap (width, height, config);
		}

		public static Bitmap CreateBitmap (int[] colors, int width, int height, Config config)
		{
			var b = new Bitmap (width, height, config);
			// A short colors array leaves the rest zero, where Android throws.
			Array.Copy (colors, b.pixels, Math.Min (colors.Length, b.pixels.Length));
			return b;
		}

		public static Bitmap CreateBitmap (Bitmap source)
		{
			return source.Copy (source.config, true);
		}

		public static Bitmap CreateBitmap (Bitmap source, int x, int y, int width, int height)
		{
			return CreateBitmap (source, x, y, width, height, null, false);
		}

		public static Bitmap CreateBitmap (Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
		{
			if (x < 0 || y < 0 || x + width > source.Width || y + height > source.Height)
				throw new ArgumentException ("x + width must be <= bitmap.width() and y + height must be <= bitmap.height()");
			if (m == null || m.IsIdentity) {
				var b = new Bitmap (width, height, source.config);
				for (int row = 0; row < height; row++)
					Array.Copy (source.pixels, (y + row) * source.Width + x, b.pixels, row * width, width);
				return b;
			}
			var bounds = new RectF (0, 0, width, height);
			m.MapRect (bounds);
			int w = Math.Max (1, (int) Math.Round (bounds.Width ()));
			int h = Math.Max (1, (int) Math.Round (bounds.Height ()));
			var result = new Bitmap (w, h, source.config);
			var place = new Matrix (m);
			place.PostTranslate (-bounds.Left, -bounds.Top);
			place.PreTranslate (-x, -y);
			result.Paint (source, place, new Rect (x, y, x + width, y + height));
			return result;
		}

		public static Bitmap CreateScaledBitmap (Bitmap src, int dstWidth, int dstHeight, bool filter)
		{
			var b = new Bitmap (dstWidth, dstHeight, src.config);
			for (int yy = 0; yy < dstHeight; yy++) {
				int sy = Math.Min (src.Height - 1, (int) ((yy + 0.5) * src.Height / dstHeight));
				for (int xx = 0; xx < dstWidth; xx++) {
					// The filter flag is ignored; each target pixel takes the nearest source
					// pixel, e.g. a 4-wide row scaled to 2 keeps pixels 1 and 3.
					int sx = Math.Min (src.Width - 1, (int) ((xx + 0.5) * src.Width / dstWidth));
					b.pixels [yy * dstWidth + xx] = src.pixels [sy * src.Width + sx];
				}
			}
			b.Density = src.Density;
			return b;
		}

		// Draws source (limited to clip, in source coordinates) through matrix onto this bitmap, nearest neighbour.
		internal void Paint (Bitmap source, Matrix matrix, Rect clip)
		{
			var inverse = new Matrix ();
			if (!matrix.Invert (inverse))
				return;
			if (clip == null)
				clip = new Rect (0, 0, source.Width, source.Height);
			var pt = new float [2];
			for (int yy = 0; yy < Height; yy++) {
				for (int xx = 0; xx < Width; xx++) {
					pt [0] = xx + 0.5f;
					pt [1] = yy + 0.5f;
					inverse.MapPoints (pt);
					int sx = (int) Math.Floor (pt [0]);
					int sy = (int) Math.Floor (pt [1]);
					if (sx < clip.Left || sy < clip.Top || sx >= clip.Right || sy >= clip.Bottom)
						continue;
					int c = source.pixels [sy * source.Width + sx];
					pixels [yy * Width + xx] = Blend (pixels [yy * Width + xx], c);
				}
			}
		}

		internal static int Blend (int dst, int src)
		{
			int sa = (src >> 24) & 0xff;
			if (sa == 255)
				return src;
			if (sa == 0)
				return dst;
			int da = (dst >> 24) & 0xff;
			int oa = sa + da * (255 - sa) / 255;
			if (oa == 0)
				return 0;
			int Mix (int shift)
			{
				int s = (src >> shift) & 0xff;
				int d = (dst >> shift) & 0xff;
				return (s * sa + d * da * (255 - sa) / 255) / oa;
			}
			return (oa << 24) | (Mix (16) << 16) | (Mix (8) << 8) | Mix (0);
		}

		public Bitmap Copy (Config config, bool isMutable)
		{
			var b = new Bitmap (Width, Height, config);
			// Pixels are copied unchanged and isMutable is ignored; Android converts to the
			// requested config.
			Array.Copy (pixels, b.pixels, pixels.Length);
			b.Density = Density;
			return b;
		}

		public int GetPixel (int x, int y)
		{
			CheckXY (x, y);
			return pixels [y * Width + x];
		}

		public void SetPixel (int x, int y, int color)
		{
			CheckXY (x, y);
			pixels [y * Width + x] = color;
		}

		void CheckXY (int x, int y)
		{
			if (x < 0 || y < 0 || x >= Width || y >= Height)
				throw new ArgumentException ("x and y must be inside the bitmap");
		}

		public void GetPixels (int[] pixels, int offset, int stride, int x, int y, int width, int height)
		{
			// No range check: a too-wide row spills into the next row, where Android throws.
			for (int row = 0; row < height; row++)
				Array.Copy (this.pixels, (y + row) * Width + x, pixels, offset + row * stride, width);
		}

		public void SetPixels (int[] pixels, int offset, int stride, int x, int y, int width, int height)
		{
			for (int row = 0; row < height; row++)
				Array.Copy (pixels, offset + row * stride, this.pixels, (y + row) * Width + x, width);
		}

		// Only bitmaps decoded from compiled nine-patch resources carry a chunk; none here do.
		public byte[] GetNinePatchChunk ()
		{
			return null;
		}

		public void EraseColor (int c)
		{
			for (int i = 0; i < pixels.Length; i++)
				pixels [i] = c;
		}

		public bool Compress (CompressFormat format, int quality, Stream stream)
		{
			// Format and quality are ignored; the output is always PNG.
			byte[] png = PngCodec.Encode (Width, Height, pixels);
			stream.Write (png, 0, png.Length);
			stream.Flush ();
			return true;
		}

		public Task<bool> CompressAsync (CompressFormat format, int quality, Stream stream)
		{
			return Task.FromResult (Compress (format, quality, stream));
		}

		public void Recycle ()
		{
			// Only the flag is set; the pixels stay usable, whereas Android throws on reading a
			// recycled bitmap.
			IsRecycled = true;
		}

		public sealed partial class Config : Java.Lang.Object
		{
			readonly string name;

			Config (string name)
			{
				this.name = name;
			}

			public static readonly Config Alpha8 = new Config ("ALPHA_8");
			public static readonly Config Rgb565 = new Config ("RGB_565");
			public static readonly Config Argb4444 = new Config ("ARGB_4444");
			public static readonly Config Argb8888 = new Config ("ARGB_8888");

			public override string ToString ()
			{
				return name;
			}
		}

		public sealed partial class CompressFormat : Java.Lang.Object
		{
			readonly string name;

			CompressFormat (string name)
			{
				this.name = name;
			}

			public static readonly CompressFormat Jpeg = new CompressFormat ("JPEG");
			public static readonly CompressFormat Png = new CompressFormat ("PNG");
			public static readonly CompressFormat Webp = new CompressFormat ("WEBP");

			public override string ToString ()
			{
				return name;
			}
		}
	}
}
