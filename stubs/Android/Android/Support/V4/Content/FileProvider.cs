// Stands in for the Android support library: Android.Support.V4.Content.FileProvider; a file in the app's cache folder (the cache-path of res/xml/file_paths.xml) gets a content uri of the authority.
using System.IO;

namespace Android.Support.V4.Content
{
	public class FileProvider : Java.Lang.Object
	{
		public static Android.Net.Uri GetUriForFile (Android.Content.Context context, string authority, Java.IO.File file)
		{
			string relative = Path.GetRelativePath (context.CacheDir.AbsolutePath, file.AbsolutePath);
			if (relative.StartsWith ("..") || Path.IsPathRooted (relative))
				throw new Java.Lang.IllegalArgumentException ("Failed to find configured root that contains " + file.AbsolutePath);
			return Android.Net.Uri.Parse ("content://" + authority + "/cache/" + relative);
		}
	}
}
