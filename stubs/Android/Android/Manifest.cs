// Stands in for Mono.Android: Android.Manifest.Permission (the permission names src asks about).
namespace Android
{
	public static partial class Manifest
	{
		public static partial class Permission
		{
			public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
			public const string Camera = "android.permission.CAMERA";
			public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
			public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
			public const string ReadSms = "android.permission.READ_SMS";
			public const string ReceiveSms = "android.permission.RECEIVE_SMS";
		}
	}
}
