/*
 * Reads a PNG's size and nine-patch data from raw bytes without decoding pixel rows. The
 * constructor looks for one npTc chunk and, if it finds one, fills the stretch and padding insets.
 * SetInsets can supply insets later and always marks the image as nine-patch. Insets stores four
 * edges in the order top, right, bottom, left. It can be built from separate values, an array or a
 * braced string, and written back to either form.
 */
using Hjg.Pngcs;
using Hjg.Pngcs.Chunks;
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Core
{
	public class NinePatchEditor
	{
		public NinePatchEditor(byte[] _pngData)
		{
			using (MemoryStream pngDataStream = new MemoryStream (_pngData))
			{ 
				Hjg.Pngcs.PngReader pngReader = new Hjg.Pngcs.PngReader(pngDataStream);

				// Sets the reader's limit on total bytes read so that large files are not refused.
				pngReader.MaxTotalBytesRead = 3221225472;
				// Only chunk data is needed, so the rows are skipped, and the chunk list is
				// complete after this call.
				pngReader.ReadSkippingAllRows();

				ImageSize = new Size (pngReader.ImgInfo.Cols, pngReader.ImgInfo.Rows);

				// SingleOrDefault throws if there is more than one npTc chunk; with none, the
				// result is null and the image is treated as plain.
				PngChunknpTc npChunk = pngReader.GetChunksList ().GetById ("npTc").SingleOrDefault () as PngChunknpTc;
				if (npChunk != null) 
				{
					// The chunk values are read in order as top, right, bottom, left; fewer than
					// four values raise ArgumentException.
					NinePatchInsets = new Insets (npChunk.NinePatch.ToArray ());
					PaddingInsets = new Insets (npChunk.Padding.ToArray ());
					IsNinePatch = true;
				} 
				else 
				{
					IsNinePatch = false;
				}
			}
		}

		public bool IsNinePatch { get; private set; }

		public Insets NinePatchInsets { get; private set; }

		public Insets PaddingInsets { get; private set; }

		public Size ImageSize { get; private set; }

		/// <summary>
		/// Sets the insets.
		/// </summary>
		/// <param name="_NinePatchInsets">Nine patch insets.</param>
		/// <param name="_PaddingInsets">Padding insets.</param>
		public void SetInsets(Insets _NinePatchInsets, Insets _PaddingInsets)
		{
			NinePatchInsets = _NinePatchInsets;
			PaddingInsets = _PaddingInsets;

			// Any pair of insets, even all zeros, marks the image as nine-patch.
			IsNinePatch = true;
		}

		public struct Insets
		{
			public int Top;
			public int Right;
			public int Bottom;
			public int Left;

			public Insets(int top, int right, int bottom, int left)
			{
				Top = top;
				Right = right;
				Bottom = bottom;
				Left = left;
			}

			/// <summary>
			/// Values beyond the fourth are ignored. Fewer than four values, or a null array, raise
			/// ArgumentException wrapping the original error.
			/// </summary>
			public Insets(params int[] insets)
			{
				try
				{
					Top = insets[0];
					Right = insets[1];
					Bottom = insets[2];
					Left = insets[3];
				}
				catch (Exception exc)
				{
					throw new System.ArgumentException("Inset initialisation parameters must be provided in the order top, right, bottom, left", "insets", exc);
				}
			}

			/// <summary>
			/// Accepts the ToString form, for example "{1, 2, 3, 4}", which splits into 1, 2, 3, 4;
			/// int.Parse tolerates the spaces around each number.
			/// </summary>
			public Insets(string insetstring)
			{
				try
				{
					string[] values = insetstring.Split(new char[]{ ',', '{', '}' }, StringSplitOptions.RemoveEmptyEntries);
					Top = int.Parse(values[0]);
					Right = int.Parse(values[1]);
					Bottom = int.Parse(values[2]);
					Left = int.Parse(values[3]);

				}
				catch(Exception exc)
				{
					throw new System.ArgumentException("Inset initialisation string must be in the format { top, right, bottom, left }", "insetstring", exc);
				}
			}

			public override string ToString()
			{
				// The output can be read back by the string constructor.
				return "{" + Top + ", " + Right + ", " + Bottom + ", " + Left + "}";
			}

			public int[] ToArray()
			{
				return new int[]{Top, Right, Bottom, Left};
			}
		}	
	}
}
