// Stands in for Mono.Android: Android.Graphics.Rect, RectF, Point and PointF.
namespace Android.Graphics
{
	public sealed partial class Rect : Java.Lang.Object
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;

		public Rect ()
		{
		}

		public Rect (int left, int top, int right, int bottom)
		{
			Set (left, top, right, bottom);
		}

		public Rect (Rect r)
		{
			// A null r throws NullReferenceException here, whereas Android's copy constructor
			// turns a null source into an all-zero rectangle.
			Set (r.Left, r.Top, r.Right, r.Bottom);
		}

		public void Set (int left, int top, int right, int bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public int Width () { return Right - Left; }
		public int Height () { return Bottom - Top; }
		public int CenterX () { return (Left + Right) >> 1; }
		public int CenterY () { return (Top + Bottom) >> 1; }
		public bool IsEmpty { get { return Left >= Right || Top >= Bottom; } }

		public bool Contains (int x, int y)
		{
			return x >= Left && x < Right && y >= Top && y < Bottom;
		}

		public void Offset (int dx, int dy)
		{
			Left += dx;
			Right += dx;
			Top += dy;
			Bottom += dy;
		}

		public override string ToString ()
		{
			return "Rect(" + Left + ", " + Top + " - " + Right + ", " + Bottom + ")";
		}
	}

	public partial class RectF : Java.Lang.Object
	{
		public float Left;
		public float Top;
		public float Right;
		public float Bottom;

		public RectF ()
		{
		}

		public RectF (float left, float top, float right, float bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public float Width () { return Right - Left; }
		public float Height () { return Bottom - Top; }
	}

	public partial class Point : Java.Lang.Object
	{
		public int X;
		public int Y;

		public Point ()
		{
		}

		public Point (int x, int y)
		{
			X = x;
			Y = y;
		}

		public void Set (int x, int y)
		{
			X = x;
			Y = y;
		}

		public void Offset (int dx, int dy)
		{
			X += dx;
			Y += dy;
		}

		public override bool Equals (object obj)
		{
			return obj is Point p && p.X == X && p.Y == Y;
		}

		public override int GetHashCode ()
		{
			return X * 31 + Y;
		}

		public override string ToString ()
		{
			return "Point(" + X + ", " + Y + ")";
		}
	}

	public partial class PointF : Java.Lang.Object
	{
		public float X;
		public float Y;

		public PointF ()
		{
		}

		public PointF (float x, float y)
		{
			X = x;
			Y = y;
		}
	}
}
