// Stands in for Mono.Android: Android.Graphics.Typeface.
using System.IO;

namespace Android.Graphics
{
	public enum TypefaceStyle
	{
		Normal = 0,
		Bold = 1,
		Italic = 2,
		BoldItalic = 3,
	}

	public partial class Typeface : Java.Lang.Object
	{
		Typeface (string family, TypefaceStyle style)
		{
			Family = family;
			Style = style;
		}

		public string Family { get; private set; }
		public TypefaceStyle Style { get; private set; }
		public bool IsBold { get { return (Style & TypefaceStyle.Bold) != 0; } }
		public bool IsItalic { get { return (Style & TypefaceStyle.Italic) != 0; } }

		public static readonly Typeface Default = new Typeface ("sans-serif", TypefaceStyle.Normal);
		public static readonly Typeface DefaultBold = new Typeface ("sans-serif", TypefaceStyle.Bold);
		public static readonly Typeface SansSerif = new Typeface ("sans-serif", TypefaceStyle.Normal);
		public static readonly Typeface Serif = new Typeface ("serif", TypefaceStyle.Normal);
		public static readonly Typeface Monospace = new Typeface ("monospace", TypefaceStyle.Normal);

		public static Typeface Create (string familyName, TypefaceStyle style)
		{
			return new Typeface (familyName, style);
		}

		public static Typeface Create (Typeface family, TypefaceStyle style)
		{
			return new Typeface (family != null ? family.Family : "sans-serif", style);
		}

		public static Typeface DefaultFromStyle (TypefaceStyle style)
		{
			return new Typeface ("sans-serif", style);
		}

		public static Typeface CreateFromAsset (Android.Content.Res.AssetManager mgr, string path)
		{
			// No asset is read: any path, even one that does not exist, yields a typeface named
			// after the file, whereas Android throws when the font asset is missing.
			return new Typeface (Path.GetFileNameWithoutExtension (path), TypefaceStyle.Normal);
		}

		public static Typeface CreateFromFile (string path)
		{
			return new Typeface (Path.GetFileNameWithoutExtension (path), TypefaceStyle.Normal);
		}
	}
}
