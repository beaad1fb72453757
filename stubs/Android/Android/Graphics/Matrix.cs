// Stands in for Mono.Android: Android.Graphics.Matrix (an affine 2D transform).
using System;

namespace Android.Graphics
{
	public partial class Matrix : Java.Lang.Object
	{
		// x' = a*x + b*y + c; y' = d*x + e*y + f
		double a = 1, b, c, d, e = 1, f;

		public Matrix ()
		{
		}

		public Matrix (Matrix src)
		{
			if (src != null)
				Set (src);
		}

		public bool IsIdentity {
			get { return a == 1 && b == 0 && c == 0 && d == 0 && e == 1 && f == 0; }
		}

		public void Set (Matrix src)
		{
			a = src.a; b = src.b; c = src.c; d = src.d; e = src.e; f = src.f;
		}

		public void Reset ()
		{
			a = 1; b = 0; c = 0; d = 0; e = 1; f = 0;
		}

		void SetValues (double na, double nb, double nc, double nd, double ne, double nf)
		{
			a = na; b = nb; c = nc; d = nd; e = ne; f = nf;
		}

		// this = m * this
		void Post (double ma, double mb, double mc, double md, double me, double mf)
		{
			// Values are kept as double here, where Android keeps float, so long chains of Pre and
			// Post calls can differ from a device in the last digits.
			SetValues (ma * a + mb * d, ma * b + mb * e, ma * c + mb * f + mc,
				md * a + me * d, md * b + me * e, md * c + me * f + mf);
		}

		// this = this * m
		void Pre (double ma, double mb, double mc, double md, double me, double mf)
		{
			SetValues (a * ma + b * md, a * mb + b * me, a * mc + b * mf + c,
				d * ma + e * md, d * mb + e * me, d * mc + e * mf + f);
		}

		static void Rotation (float degrees, float px, float py, out double ra, out double rb, out double rc, out double rd, out double re, out double rf)
		{
			double rad = degrees * Math.PI / 180.0;
			double cos = Math.Round (Math.Cos (rad), 12), sin = Math.Round (Math.Sin (rad), 12);
			ra = cos; rb = -sin; rd = sin; re = cos;
			rc = px - cos * px + sin * py;
			rf = py - sin * px - cos * py;
		}

		public void SetRotate (float degrees)
		{
			SetRotate (degrees, 0, 0);
		}

		public void SetRotate (float degrees, float px, float py)
		{
			Rotation (degrees, px, py, out a, out b, out c, out d, out e, out f);
		}

		public void SetScale (float sx, float sy)
		{
			SetValues (sx, 0, 0, 0, sy, 0);
		}

		public void SetScale (float sx, float sy, float px, float py)
		{
			SetValues (sx, 0, px - sx * px, 0, sy, py - sy * py);
		}

		public void SetTranslate (float dx, float dy)
		{
			SetValues (1, 0, dx, 0, 1, dy);
		}

		public bool PostTranslate (float dx, float dy)
		{
			Post (1, 0, dx, 0, 1, dy);
			return true;
		}

		public bool PreTranslate (float dx, float dy)
		{
			Pre (1, 0, dx, 0, 1, dy);
			return true;
		}

		public bool PostScale (float sx, float sy)
		{
			Post (sx, 0, 0, 0, sy, 0);
			return true;
		}

		public bool PreScale (float sx, float sy)
		{
			Pre (sx, 0, 0, 0, sy, 0);
			return true;
		}

		public bool PostRotate (float degrees)
		{
			return PostRotate (degrees, 0, 0);
		}

		public bool PostRotate (float degrees, float px, float py)
		{
			double ra, rb, rc, rd, re, rf;
			Rotation (degrees, px, py, out ra, out rb, out rc, out rd, out re, out rf);
			Post (ra, rb, rc, rd, re, rf);
			return true;
		}

		public bool PreRotate (float degrees)
		{
			double ra, rb, rc, rd, re, rf;
			Rotation (degrees, 0, 0, out ra, out rb, out rc, out rd, out re, out rf);
			Pre (ra, rb, rc, rd, re, rf);
			return true;
		}

		public bool Invert (Matrix inverse)
		{
			double det = a * e - b * d;
			if (Math.Abs (det) < 1e-12)
				return false;
			inverse.SetValues (e / det, -b / det, (b * f - e * c) / det, -d / det, a / det, (d * c - a * f) / det);
			return true;
		}

		public void MapPoints (float[] pts)
		{
			for (int i = 0; i + 1 < pts.Length; i += 2) {
				double x = pts [i], y = pts [i + 1];
				pts [i] = (float) (a * x + b * y + c);
				pts [i + 1] = (float) (d * x + e * y + f);
			}
		}

		public bool MapRect (RectF rect)
		{
			var pts = new float [] { rect.Left, rect.Top, rect.Right, rect.Top, rect.Left, rect.Bottom, rect.Right, rect.Bottom };
			MapPoints (pts);
			rect.Left = Math.Min (Math.Min (pts [0], pts [2]), Math.Min (pts [4], pts [6]));
			rect.Right = Math.Max (Math.Max (pts [0], pts [2]), Math.Max (pts [4], pts [6]));
			rect.Top = Math.Min (Math.Min (pts [1], pts [3]), Math.Min (pts [5], pts [7]));
			rect.Bottom = Math.Max (Math.Max (pts [1], pts [3]), Math.Max (pts [5], pts [7]));
			// Returns true only when b and d are zero, so a 90-degree rotation gives false here,
			// whereas Android reports true for any matrix that maps rectangles to rectangles,
			// quarter turns included.
			return b == 0 && d == 0;
		}
	}
}
