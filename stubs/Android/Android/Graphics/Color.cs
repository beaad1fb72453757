// Stands in for Mono.Android: Android.Graphics.Color.
using System;
using System.Globalization;

namespace Android.Graphics
{
	public partial struct Color : IEquatable<Color>
	{
		readonly int argb;

		public Color (int argb)
		{
			this.argb = argb;
		}

		public Color (int r, int g, int b) : this (r, g, b, 255)
		{
		}

		public Color (int r, int g, int b, int a)
		{
			argb = ((a & 0xff) << 24) | ((r & 0xff) << 16) | ((g & 0xff) << 8) | (b & 0xff);
		}

		public Color (byte r, byte g, byte b) : this ((int) r, g, b, 255)
		{
		}

		public Color (byte r, byte g, byte b, byte a) : this ((int) r, g, b, a)
		{
		}

		public byte A { get { return (byte) ((argb >> 24) & 0xff); } }
		public byte R { get { return (byte) ((argb >> 16) & 0xff); } }
		public byte G { get { return (byte) ((argb >> 8) & 0xff); } }
		public byte B { get { return (byte) (argb & 0xff); } }

		public int ToArgb ()
		{
			return argb;
		}

		public static implicit operator int (Color c)
		{
			return c.argb;
		}

		public static bool operator == (Color a, Color b)
		{
			return a.argb == b.argb;
		}

		public static bool operator != (Color a, Color b)
		{
			return a.argb != b.argb;
		}

		public bool Equals (Color other)
		{
			return argb == other.argb;
		}

		public override bool Equals (object obj)
		{
			return obj is Color c && c.argb == argb;
		}

		public override int GetHashCode ()
		{
			return argb;
		}

		public override string ToString ()
		{
			return "#" + ((uint) argb).ToString ("X8");
		}

		public static Color Argb (int alpha, int red, int green, int blue)
		{
			return new Color (red, green, blue, alpha);
		}

		public static Color Rgb (int red, int green, int blue)
		{
			return new Color (red, green, blue, 255);
		}

		public static int GetAlphaComponent (int color) { return (color >> 24) & 0xff; }
		public static int GetRedComponent (int color) { return (color >> 16) & 0xff; }
		public static int GetGreenComponent (int color) { return (color >> 8) & 0xff; }
		public static int GetBlueComponent (int color) { return color & 0xff; }

		public static Color ParseColor (string colorString)
		{
			if (string.IsNullOrEmpty (colorString))
				throw new ArgumentException ("Unknown color");
			string s = colorString.Trim ();
			if (s [0] == '#') {
				string hex = s.Substring (1);
				uint v;
				if (!uint.TryParse (hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
					throw new ArgumentException ("Unknown color");
				// Three and four digit forms are accepted, each digit doubled so #f80 gives
				// ff8800; Android's parser throws on anything but six or eight digits.
				switch (hex.Length) {
				case 3:
					return new Color ((int) (((v >> 8) & 0xf) * 17), (int) (((v >> 4) & 0xf) * 17), (int) ((v & 0xf) * 17));
				case 4:
					return new Color ((int) (((v >> 8) & 0xf) * 17), (int) (((v >> 4) & 0xf) * 17), (int) ((v & 0xf) * 17), (int) (((v >> 12) & 0xf) * 17));
				case 6:
					return new Color (unchecked ((int) (v | 0xff000000)));
				case 8:
					return new Color (unchecked ((int) v));
				default:
					throw new ArgumentException ("Unknown color");
				}
			}
			// Gray names take this struct's values (gray 808080, darkgray a9a9a9, lightgray
			// d3d3d3), not Android's 888888, 444444 and cccccc, and names missing here, such as
			// lime or navy, throw though Android accepts them.
			switch (s.ToLowerInvariant ()) {
			case "black": return Black;
			case "darkgray": return DarkGray;
			case "gray": return Gray;
			case "lightgray": return LightGray;
			case "white": return White;
			case "red": return Red;
			case "green": return new Color (0, 255, 0);
			case "blue": return Blue;
			case "yellow": return Yellow;
			case "cyan": return Cyan;
			case "magenta": return Magenta;
			case "transparent": return Transparent;
			default:
				throw new ArgumentException ("Unknown color");
			}
		}

		static Color Of (uint v)
		{
			return new Color (unchecked ((int) v));
		}

		public static Color Transparent { get { return Of (0x00000000); } }
		public static Color Black { get { return Of (0xff000000); } }
		public static Color White { get { return Of (0xffffffff); } }
		public static Color Red { get { return Of (0xffff0000); } }
		public static Color Green { get { return Of (0xff008000); } }
		public static Color Blue { get { return Of (0xff0000ff); } }
		public static Color Yellow { get { return Of (0xffffff00); } }
		public static Color Cyan { get { return Of (0xff00ffff); } }
		public static Color Magenta { get { return Of (0xffff00ff); } }
		public static Color Gray { get { return Of (0xff808080); } }
		public static Color DarkGray { get { return Of (0xffa9a9a9); } }
		public static Color LightGray { get { return Of (0xffd3d3d3); } }
		public static Color DarkGreen { get { return Of (0xff006400); } }
		public static Color Orange { get { return Of (0xffffa500); } }
		public static Color Purple { get { return Of (0xff800080); } }
		public static Color Pink { get { return Of (0xffffc0cb); } }
		public static Color Brown { get { return Of (0xffa52a2a); } }
		public static Color Silver { get { return Of (0xffc0c0c0); } }
		public static Color Navy { get { return Of (0xff000080); } }
	}
}
