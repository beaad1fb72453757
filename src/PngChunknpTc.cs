using System;
using System.Linq;
using System.Runtime.CompilerServices;

using Hjg.Pngcs;
using Hjg.Pngcs.Chunks;

namespace Core
{
	/// <summary>
	/// The compiled nine-patch chunk ("npTc") of a PNG: after the flags and counts, two unused
	/// offsets and the four paddings, the x and y stretch divisions follow as big-endian ints.
	/// NinePatch and Padding give the stretch insets and the content padding, each as top,
	/// right, bottom, left.
	/// </summary>
	public class PngChunknpTc : PngChunkSingle
	{
		public const string ID = "npTc";
		const int HeaderLength = 32;

		byte[] data = new byte[0];

		[ModuleInitializer]
		internal static void Register ()
		{
			PngChunk.FactoryRegister (ID, typeof(PngChunknpTc));
		}

		public PngChunknpTc (ImageInfo info) : base (ID, info)
		{
		}

		public int[] NinePatch { get; private set; } = new int[4];

		public int[] Padding { get; private set; } = new int[4];

		public override ChunkOrderingConstraint GetOrderingConstraint ()
		{
			return ChunkOrderingConstraint.BEFORE_IDAT;
		}

		public override ChunkRaw CreateRawChunk ()
		{
			ChunkRaw raw = createEmptyChunk (data.Length, true);
			Array.Copy (data, raw.Data, data.Length);
			return raw;
		}

		public override void ParseFromRaw (ChunkRaw raw)
		{
			data = raw.Data;
			int xDivs = data [1], yDivs = data [2];
			int [] x = Enumerable.Range (0, xDivs).Select (i => ReadInt (HeaderLength + 4 * i)).ToArray ();
			int [] y = Enumerable.Range (0, yDivs).Select (i => ReadInt (HeaderLength + 4 * (xDivs + i))).ToArray ();
			NinePatch = new [] {
				yDivs > 0 ? y [0] : 0,
				xDivs > 0 ? ImgInfo.Cols - x [xDivs - 1] : 0,
				yDivs > 0 ? ImgInfo.Rows - y [yDivs - 1] : 0,
				xDivs > 0 ? x [0] : 0
			};
			Padding = new [] { ReadInt (20), ReadInt (16), ReadInt (24), ReadInt (12) };
		}

		public override void CloneDataFromRead (PngChunk other)
		{
			var chunk = (PngChunknpTc)other;
			data = (byte[])chunk.data.Clone ();
			NinePatch = (int[])chunk.NinePatch.Clone ();
			Padding = (int[])chunk.Padding.Clone ();
		}

		int ReadInt (int offset)
		{
			return data [offset] << 24 | data [offset + 1] << 16 | data [offset + 2] << 8 | data [offset + 3];
		}
	}
}
