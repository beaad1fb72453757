/*
 * Plain holder for one toolbar entry: its title, icon and URL text.
 */
namespace Core
{
	public class ToolbarItem
	{
		public ToolbarItem (string title, string icon, string url)
		{
			Title = title;
			Icon = icon;
			Url = url;
		}

		public string Title { get; set; }
		public string Icon { get; set; }
		public string Url { get; set; }
	}
}
