// Stands in for Mono.Android: Android.Content.Res.ColorStateList (Resources/color/*.xml selectors).
using System.Linq;
using System.Xml.Linq;

namespace Android.Content.Res
{
	public partial class ColorStateList : Java.Lang.Object
	{
		readonly int[][] states;
		readonly int[] colors;

		public ColorStateList (int[][] states, int[] colors)
		{
			this.states = states;
			this.colors = colors;
		}

		public int DefaultColor {
			get {
				for (int i = 0; i < states.Length; i++)
					if (states [i].Length == 0)
						return colors [i];
				// With no stateless item this falls back to the last color; Android falls back to
				// the first.
				return colors.Length > 0 ? colors [colors.Length - 1] : 0;
			}
		}

		public static ColorStateList ValueOf (Android.Graphics.Color color)
		{
			return new ColorStateList (new [] { new int[0] }, new [] { color.ToArgb () });
		}

		internal static ColorStateList FromFile (string name)
		{
			string path = ResourceTable.FindFile ("color", name);
			if (path == null)
				return null;
			var root = XDocument.Load (path).Root;
			XNamespace a = ResourceTable.AndroidNs;
			var items = root.Elements ("item").ToList ();
			var st = items.Select (i => i.Attributes ().Where (x => x.Name.Namespace == a && x.Name.LocalName.StartsWith ("state_")).Select (x => x.Value == "true" ? 1 : -1).ToArray ()).ToArray ();
			var cs = items.Select (i => ResourceTable.ParseColor ((string) i.Attribute (a + "color") ?? "#000000")).ToArray ();
			return new ColorStateList (st, cs);
		}
	}
}
