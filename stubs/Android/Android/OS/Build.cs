// Stands in for Mono.Android: Android.OS.Build and BuildVersionCodes (the host reports API 23, Marshmallow).
namespace Android.OS
{
	public enum BuildVersionCodes
	{
		Base = 1,
		Honeycomb = 11,
		JellyBean = 16,
		JellyBeanMr1 = 17,
		Kitkat = 19,
		Lollipop = 21,
		M = 23,
		N = 24,
		O = 26,
	}

	public partial class Build : Java.Lang.Object
	{
		public static string Model { get; set; } = "StandIn Phone";
		public static string Manufacturer { get; set; } = "StandIn";
		public static string Serial { get; set; } = "STANDIN0001";
		public static string Tags { get; set; } = "release-keys";

		public partial class VERSION : Java.Lang.Object
		{
			/// <summary>
			/// Settable, fixed at M here; on Android read-only, from the device.
			/// </summary>
			public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.M;
			public static string Release { get; set; } = "6.0";
		}
	}
}
