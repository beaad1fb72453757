// Stands in for Mono.Android: Android.Graphics.BitmapFactory (PNG decoded; other data gives a 1x1 bitmap).
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Content.Res;

namespace Android.Graphics
{
	public partial class BitmapFactory : Java.Lang.Object
	{
		public partial class Options : Java.Lang.Object
		{
			public bool InJustDecodeBounds;
			public int InSampleSize;
			public Bitmap.Config InPreferredConfig;
			public bool InMutable;
			public bool InScaled = true;
			public int InDensity;
			public int InTargetDensity;
			public int OutWidth;
			public int OutHeight;
			public string OutMimeType;
		}

		public static Bitmap DecodeByteArray (byte[] data, int offset, int length)
		{
			return DecodeByteArray (data, offset, length, null);
		}

		/// <summary>
		/// Only InSampleSize and InJustDecodeBounds act here; density scaling, config and
		/// mutability options are ignored.
		/// </summary>
		public static Bitmap DecodeByteArray (byte[] data, int offset, int length, Options opts)
		{
			if (data == null || length <= 0)
				return null;
			int w, h;
			bool png = PngCodec.ReadSize (data, offset, length, out w, out h);
			// Non-PNG data still yields a 1x1 bitmap reported as image/jpeg, where Android returns
			// null for data it can't decode.
			if (!png)
				w = h = 1;
			if (opts != null) {
				opts.OutMimeType = png ? "image/png" : "image/jpeg";
				// Any sample size divides directly, so 3 turns 100 pixels into 33; Android rounds
				// it down to a power of two.
				int sample = Math.Max (1, opts.InSampleSize);
				opts.OutWidth = Math.Max (1, w / sample);
				opts.OutHeight = Math.Max (1, h / sample);
				if (opts.InJustDecodeBounds)
					return null;
			}
			Bitmap bitmap;
			int[] argb = png ? PngCodec.Decode (data, offset, length, out w, out h) : null;
			if (argb == null)
				bitmap = new Bitmap (1, 1, new [] { unchecked ((int) 0xff808080) });
			else
				bitmap = new Bitmap (w, h, argb);
			if (opts != null && opts.InSampleSize > 1) {
				bitmap = Bitmap.CreateScaledBitmap (bitmap, opts.OutWidth, opts.OutHeight, false);
				opts.OutWidth = bitmap.Width;
				opts.OutHeight = bitmap.Height;
			} else if (opts != null) {
				opts.OutWidth = bitmap.Width;
				opts.OutHeight = bitmap.Height;
			}
			return bitmap;
		}

		public static Task<Bitmap> DecodeByteArrayAsync (byte[] data, int offset, int length)
		{
			return Task.Run (() => DecodeByteArray (data, offset, length));
		}

		public static Task<Bitmap> DecodeByteArrayAsync (byte[] data, int offset, int length, Options opts)
		{
			return Task.Run (() => DecodeByteArray (data, offset, length, opts));
		}

		static byte[] ReadAll (Stream stream)
		{
			var ms = new MemoryStream ();
			stream.CopyTo (ms);
			return ms.ToArray ();
		}

		public static Bitmap DecodeStream (Stream stream)
		{
			return DecodeStream (stream, null, null);
		}

		public static Bitmap DecodeStream (Stream stream, Rect outPadding, Options opts)
		{
			if (stream == null)
				return null;
			byte[] data = ReadAll (stream);
			return DecodeByteArray (data, 0, data.Length, opts);
		}

		public static Task<Bitmap> DecodeStreamAsync (Stream stream)
		{
			return Task.Run (() => DecodeStream (stream));
		}

		public static Task<Bitmap> DecodeStreamAsync (Stream stream, Rect outPadding, Options opts)
		{
			return Task.Run (() => DecodeStream (stream, outPadding, opts));
		}

		public static Bitmap DecodeFile (string pathName)
		{
			return DecodeFile (pathName, null);
		}

		public static Bitmap DecodeFile (string pathName, Options opts)
		{
			byte[] data;
			try {
				data = File.ReadAllBytes (pathName);
			} catch (Exception) {
				return null;
			}
			return DecodeByteArray (data, 0, data.Length, opts);
		}

		public static Task<Bitmap> DecodeFileAsync (string pathName)
		{
			return Task.Run (() => DecodeFile (pathName));
		}

		public static Task<Bitmap> DecodeFileAsync (string pathName, Options opts)
		{
			return Task.Run (() => DecodeFile (pathName, opts));
		}

		public static Bitmap DecodeResource (Resources res, int id)
		{
			return DecodeResource (res, id, null);
		}

		public static Bitmap DecodeResource (Resources res, int id, Options opts)
		{
			if (ResourceTable.IsFramework (id))
				return new Bitmap (1, 1, new [] { unchecked ((int) 0xff808080) });
			string name = ResourceTable.NameOf (id, "drawable");
			string path = ResourceTable.FindDrawableFile (name);
			if (path == null)
				throw new Resources.NotFoundException ("Drawable " + name + " has no file under Resources/drawable*/");
			if (path.EndsWith (".xml", StringComparison.OrdinalIgnoreCase))
				return null;
			return DecodeFile (path, opts);
		}
	}
}
