// Stands in for Mono.Android: Android.Util.DisplayMetrics (a 1080x1920 screen at density 3).
namespace Android.Util
{
	public enum DisplayMetricsDensity
	{
		Low = 120,
		Medium = 160,
		Default = 160,
		Tv = 213,
		High = 240,
		Xhigh = 320,
		Xxhigh = 480,
		Xxxhigh = 640,
	}

	public class DisplayMetrics : Java.Lang.Object
	{
		public int WidthPixels = 1080;
		public int HeightPixels = 1920;
		public float Density = 3f;
		public float ScaledDensity = 3f;
		public DisplayMetricsDensity DensityDpi = DisplayMetricsDensity.Xxhigh;
		public float Xdpi = 480f;
		public float Ydpi = 480f;

		public DisplayMetrics ()
		{
		}

		public void SetTo (DisplayMetrics o)
		{
			WidthPixels = o.WidthPixels;
			HeightPixels = o.HeightPixels;
			Density = o.Density;
			ScaledDensity = o.ScaledDensity;
			DensityDpi = o.DensityDpi;
			Xdpi = o.Xdpi;
			Ydpi = o.Ydpi;
		}

		public void SetToDefaults ()
		{
			// Restores the fixed 1080x1920 screen; Android instead sets WidthPixels and
			// HeightPixels to 0.
			SetTo (new DisplayMetrics ());
		}
	}
}
