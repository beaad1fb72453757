// Stands in for Mono.Android: Android.Text.Html (FromHtml gives the plain text of the markup).
using System.Net;
using System.Text.RegularExpressions;

namespace Android.Text
{
	public enum FromHtmlOptions
	{
		ModeLegacy = 0,
		ModeCompact = 63,
	}

	public partial class Html : Java.Lang.Object
	{
		static readonly Regex Breaks = new Regex (@"<\s*br\s*/?\s*>", RegexOptions.IgnoreCase);
		static readonly Regex BlockEnds = new Regex (@"<\s*/\s*(p|div|h[1-6]|li)\s*>", RegexOptions.IgnoreCase);
		static readonly Regex Tags = new Regex (@"<[^>]*>");
		static readonly Regex Space = new Regex (@"[ \t\r\n]+");

		public static ISpanned FromHtml (string source)
		{
			if (source == null)
				return new SpannedString ("");
			string s = Space.Replace (source, " ");
			s = Breaks.Replace (s, "\n");
			s = BlockEnds.Replace (s, "\n\n");
			s = Tags.Replace (s, "");
			s = WebUtility.HtmlDecode (s);
			s = Regex.Replace (s, @" *\n *", "\n").Trim (' ');
			s = s.TrimEnd ('\n');
			return new SpannedString (s);
		}

		/// <summary>
		/// The flags are ignored, so compact and legacy modes give the same text here.
		/// </summary>
		public static ISpanned FromHtml (string source, FromHtmlOptions flags)
		{
			return FromHtml (source);
		}
	}
}
