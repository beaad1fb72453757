// Stands in for Mono.Android: Android.Content.Res.Configuration.
namespace Android.Content.Res
{
	public enum Orientation
	{
		Undefined = 0,
		Portrait = 1,
		Landscape = 2,
	}

	public partial class Configuration : Java.Lang.Object
	{
		/// <summary>
		/// New instances start as a portrait 360x640 dp screen at 480 dpi; Android's start with
		/// these undefined.
		/// </summary>
		public Orientation Orientation = Orientation.Portrait;
		public float FontScale = 1f;
		public int ScreenWidthDp = 360;
		public int ScreenHeightDp = 640;
		public int DensityDpi = 480;

		public Configuration ()
		{
		}

		public Configuration (Configuration o)
		{
			SetTo (o);
		}

		public void SetTo (Configuration o)
		{
			Orientation = o.Orientation;
			FontScale = o.FontScale;
			ScreenWidthDp = o.ScreenWidthDp;
			ScreenHeightDp = o.ScreenHeightDp;
			DensityDpi = o.DensityDpi;
		}
	}
}
