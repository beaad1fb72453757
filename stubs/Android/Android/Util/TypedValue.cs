// Stands in for Mono.Android: Android.Util.TypedValue and ComplexUnitType.
namespace Android.Util
{
	public enum ComplexUnitType
	{
		Px = 0,
		Dip = 1,
		Sp = 2,
		Pt = 3,
		In = 4,
		Mm = 5,
	}

	public class TypedValue : Java.Lang.Object
	{
		public int ResourceId;
		public int Data;
		public int Type;

		public TypedValue ()
		{
		}

		public static float ApplyDimension (ComplexUnitType unit, float value, DisplayMetrics metrics)
		{
			switch (unit) {
			case ComplexUnitType.Dip:
				return value * metrics.Density;
			case ComplexUnitType.Sp:
				return value * metrics.ScaledDensity;
			case ComplexUnitType.Pt:
				return value * metrics.Xdpi / 72f;
			case ComplexUnitType.In:
				return value * metrics.Xdpi;
			case ComplexUnitType.Mm:
				return value * metrics.Xdpi / 25.4f;
			// An undefined unit gives the value unchanged here; Android returns 0.
			default:
				return value;
			}
		}
	}
}
