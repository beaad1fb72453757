// Stands in for Mono.Android's image codecs: a small PNG reader and writer for Android.Graphics.Bitmap.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Android.Graphics
{
	internal static class PngCodec
	{
		static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
		static uint[] crcTable;

		public static bool IsPng (byte[] data, int offset, int length)
		{
			if (length < 8)
				return false;
			for (int i = 0; i < 8; i++)
				if (data [offset + i] != Signature [i])
					return false;
			return true;
		}

		static int ReadInt (byte[] d, int o)
		{
			return (d [o] << 24) | (d [o + 1] << 16) | (d [o + 2] << 8) | d [o + 3];
		}

		// Reads width and height only; false when the data is not a PNG.
		public static bool ReadSize (byte[] data, int offset, int length, out int width, out int height)
		{
			width = height = 0;
			if (!IsPng (data, offset, length) || length < 24)
				return false;
			width = ReadInt (data, offset + 16);
			height = ReadInt (data, offset + 20);
			return true;
		}

		// Decodes 8-bit (and 1/2/4/16-bit) gray, RGB, palette, gray+alpha and RGBA, non-interlaced; null otherwise.
		public static int[] Decode (byte[] data, int offset, int length, out int width, out int height)
		{
			width = height = 0;
			if (!IsPng (data, offset, length))
				return null;
			int pos = offset + 8, end = offset + length;
			int bitDepth = 0, colorType = 0, interlace = 0;
			int[] palette = null;
			byte[] trns = null;
			var idat = new MemoryStream ();
			while (pos + 8 <= end) {
				int len = ReadInt (data, pos);
				string type = Encoding.ASCII.GetString (data, pos + 4, 4);
				int body = pos + 8;
				if (len < 0 || body + len > end)
					break;
				switch (type) {
				case "IHDR":
					width = ReadInt (data, body);
					height = ReadInt (data, body + 4);
					bitDepth = data [body + 8];
					colorType = data [body + 9];
					interlace = data [body + 12];
					break;
				case "PLTE":
					palette = new int [len / 3];
					for (int i = 0; i < palette.Length; i++)
						palette [i] = unchecked ((int) 0xff000000) | (data [body + i * 3] << 16) | (data [body + i * 3 + 1] << 8) | data [body + i * 3 + 2];
					break;
				case "tRNS":
					trns = new byte [len];
					Array.Copy (data, body, trns, 0, len);
					break;
				case "IDAT":
					idat.Write (data, body, len);
					break;
				}
				pos = body + len + 4;
				if (type == "IEND")
					break;
			}
			// Interlaced images give null here, whereas Android's decoders read Adam7-interlaced
			// PNGs.
			if (width <= 0 || height <= 0 || interlace != 0)
				return null;
			int channels;
			switch (colorType) {
			case 0: channels = 1; break;
			case 2: channels = 3; break;
			case 3: channels = 1; break;
			case 4: channels = 2; break;
			case 6: channels = 4; break;
			default: return null;
			}
			if (colorType == 3 && palette == null)
				return null;
			int bitsPerPixel = channels * bitDepth;
			int stride = (width * bitsPerPixel + 7) / 8;
			int bpp = Math.Max (1, bitsPerPixel / 8);
			byte[] raw = new byte [(stride + 1) * height];
			idat.Position = 0;
			using (var z = new ZLibStream (idat, CompressionMode.Decompress)) {
				int read = 0, n;
				while (read < raw.Length && (n = z.Read (raw, read, raw.Length - read)) > 0)
					read += n;
				if (read < raw.Length)
					return null;
			}
			byte[] prev = new byte [stride];
			byte[] cur = new byte [stride];
			int[] argb = new int [width * height];
			for (int y = 0; y < height; y++) {
				int filter = raw [y * (stride + 1)];
				Array.Copy (raw, y * (stride + 1) + 1, cur, 0, stride);
				for (int i = 0; i < stride; i++) {
					int a = i >= bpp ? cur [i - bpp] : 0;
					int b = prev [i];
					int c = i >= bpp ? prev [i - bpp] : 0;
					switch (filter) {
					case 1: cur [i] = (byte) (cur [i] + a); break;
					case 2: cur [i] = (byte) (cur [i] + b); break;
					case 3: cur [i] = (byte) (cur [i] + ((a + b) >> 1)); break;
					case 4:
						int p = a + b - c, pa = Math.Abs (p - a), pb = Math.Abs (p - b), pc = Math.Abs (p - c);
						cur [i] = (byte) (cur [i] + (pa <= pb && pa <= pc ? a : pb <= pc ? b : c));
						break;
					}
				}
				for (int x = 0; x < width; x++)
					argb [y * width + x] = Pixel (cur, x, colorType, bitDepth, channels, palette, trns);
				var t = prev; prev = cur; cur = t;
			}
			return argb;
		}

		static int Sample (byte[] row, int index, int bitDepth)
		{
			switch (bitDepth) {
			case 8: return row [index];
			case 16: return row [index * 2];
			default:
				int bit = index * bitDepth;
				int v = (row [bit / 8] >> (8 - bitDepth - bit % 8)) & ((1 << bitDepth) - 1);
				return v;
			}
		}

		static int Pixel (byte[] row, int x, int colorType, int bitDepth, int channels, int[] palette, byte[] trns)
		{
			int i = x * channels;
			switch (colorType) {
			case 3:
				int idx = Sample (row, x, bitDepth);
				int color = idx < palette.Length ? palette [idx] : 0;
				if (trns != null && idx < trns.Length)
					color = (color & 0xffffff) | (trns [idx] << 24);
				return color;
			// A tRNS chunk affects palette images only; gray and RGB pixels come out with alpha
			// 255 here, whereas Android's decoder makes pixels matching the tRNS color
			// transparent.
			case 0: {
				int g = Sample (row, x, bitDepth);
				if (bitDepth < 8)
					g = g * 255 / ((1 << bitDepth) - 1);
				return unchecked ((int) 0xff000000) | (g << 16) | (g << 8) | g;
			}
			case 4: {
				int g = Sample (row, i, bitDepth), a = Sample (row, i + 1, bitDepth);
				return (a << 24) | (g << 16) | (g << 8) | g;
			}
			case 2:
				return unchecked ((int) 0xff000000) | (Sample (row, i, bitDepth) << 16) | (Sample (row, i + 1, bitDepth) << 8) | Sample (row, i + 2, bitDepth);
			default:
				return (Sample (row, i + 3, bitDepth) << 24) | (Sample (row, i, bitDepth) << 16) | (Sample (row, i + 1, bitDepth) << 8) | Sample (row, i + 2, bitDepth);
			}
		}

		public static byte[] Encode (int width, int height, int[] argb)
		{
			var raw = new byte [(width * 4 + 1) * height];
			int o = 0;
			for (int y = 0; y < height; y++) {
				raw [o++] = 0;
				for (int x = 0; x < width; x++) {
					int c = argb [y * width + x];
					raw [o++] = (byte) (c >> 16);
					raw [o++] = (byte) (c >> 8);
					raw [o++] = (byte) c;
					raw [o++] = (byte) (c >> 24);
				}
			}
			var compressed = new MemoryStream ();
			using (var z = new ZLibStream (compressed, CompressionLevel.Optimal, true))
				z.Write (raw, 0, raw.Length);
			var ms = new MemoryStream ();
			ms.Write (Signature, 0, 8);
			var ihdr = new byte [13];
			WriteInt (ihdr, 0, width);
			WriteInt (ihdr, 4, height);
			ihdr [8] = 8;
			ihdr [9] = 6;
			WriteChunk (ms, "IHDR", ihdr);
			WriteChunk (ms, "IDAT", compressed.ToArray ());
			WriteChunk (ms, "IEND", new byte [0]);
			return ms.ToArray ();
		}

		static void WriteInt (byte[] d, int o, int v)
		{
			d [o] = (byte) (v >> 24);
			d [o + 1] = (byte) (v >> 16);
			d [o + 2] = (byte) (v >> 8);
			d [o + 3] = (byte) v;
		}

		static void WriteChunk (Stream s, string type, byte[] body)
		{
			var head = new byte [8];
			WriteInt (head, 0, body.Length);
			Encoding.ASCII.GetBytes (type, 0, 4, head, 4);
			s.Write (head, 0, 8);
			s.Write (body, 0, body.Length);
			uint crc = Crc (Crc (0xffffffff, head, 4, 4), body, 0, body.Length) ^ 0xffffffff;
			var tail = new byte [4];
			WriteInt (tail, 0, unchecked ((int) crc));
			s.Write (tail, 0, 4);
		}

		static uint Crc (uint crc, byte[] data, int offset, int count)
		{
			if (crcTable == null) {
				var t = new uint [256];
				for (uint n = 0; n < 256; n++) {
					uint c = n;
					for (int k = 0; k < 8; k++)
						c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
					t [n] = c;
				}
				crcTable = t;
			}
			for (int i = offset; i < offset + count; i++)
				crc = crcTable [(crc ^ data [i]) & 0xff] ^ (crc >> 8);
			return crc;
		}
	}
}
