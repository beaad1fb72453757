/*
 * Holds screen style settings as plain strings for body and header colours, images and the header
 * font; nothing here parses or checks them.
 */
namespace Core
{
	public class RootActivityStyles
	{
		public RootActivityStyles()
		{
		}

		public string styleBodyBackgroundColor { get; set; }

		public string styleBodyBackgroundImage { get; set; }

		public string styleBodyForegroundColor { get; set; }

		public string styleHeaderBackgroundColor { get; set; }

		public string styleHeaderBackgroundImage { get; set; }

		public string styleHeaderForegroundColor { get; set; }

		public string styleHeaderFontName { get; set; }			
	}
}
