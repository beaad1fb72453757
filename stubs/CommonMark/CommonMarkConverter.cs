// Stands in for CommonMark.NET (not served): CommonMarkConverter hands on to Markdig.
namespace CommonMark
{
	public static partial class CommonMarkConverter
	{
		public static string Convert (string source)
		{
			return Markdig.Markdown.ToHtml (source ?? string.Empty);
		}
	}
}
