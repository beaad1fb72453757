// Stands in for Mono.Android: Android.OS.Environment; external storage is a folder under the host's data dir.
using System.IO;

namespace Android.OS
{
	public partial class Environment : Java.Lang.Object
	{
		public const string MediaMounted = "mounted";

		public static Java.IO.File ExternalStorageDirectory {
			get { return new Java.IO.File (StandIn.Host.ExternalStoragePath); }
		}

		public static string ExternalStorageState {
			get { return MediaMounted; }
		}

		public static Java.IO.File GetExternalStoragePublicDirectory (string type)
		{
			string path = Path.Combine (StandIn.Host.ExternalStoragePath, type ?? "");
			Directory.CreateDirectory (path);
			return new Java.IO.File (path);
		}
	}
}
