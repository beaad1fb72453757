// Stands in for Mono.Android: Android.Provider.MediaStore and DocumentsContract (content URIs of the media and document providers).
using Android.Content;

namespace Android.Provider
{
	public sealed partial class MediaStore : Java.Lang.Object
	{
		public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";

		public sealed partial class Images : Java.Lang.Object
		{
			public sealed partial class Media : Java.Lang.Object
			{
				public static Android.Net.Uri ExternalContentUri {
					get { return Android.Net.Uri.Parse ("content://media/external/images/media"); }
				}
			}
		}

		public sealed partial class Video : Java.Lang.Object
		{
			public sealed partial class Media : Java.Lang.Object
			{
				public static Android.Net.Uri ExternalContentUri {
					get { return Android.Net.Uri.Parse ("content://media/external/video/media"); }
				}
			}
		}

		public sealed partial class Audio : Java.Lang.Object
		{
			public sealed partial class Media : Java.Lang.Object
			{
				public static Android.Net.Uri ExternalContentUri {
					get { return Android.Net.Uri.Parse ("content://media/external/audio/media"); }
				}
			}
		}
	}

	public sealed partial class DocumentsContract : Java.Lang.Object
	{
		static readonly string[] providers = {
			"com.android.externalstorage.documents",
			"com.android.providers.downloads.documents",
			"com.android.providers.media.documents",
		};

		public static bool IsDocumentUri (Context context, Android.Net.Uri uri)
		{
			// Only these three authorities count here, unlike Android, which checks the document
			// providers installed on the device.
			if (uri == null || uri.Scheme != "content" || System.Array.IndexOf (providers, uri.Authority) < 0)
				return false;
			var segments = uri.PathSegments;
			if (segments.Count == 2)
				return segments [0] == "document";
			return segments.Count == 4 && segments [0] == "tree" && segments [2] == "document";
		}

		public static string GetDocumentId (Android.Net.Uri documentUri)
		{
			var segments = documentUri.PathSegments;
			if (segments.Count >= 2 && segments [0] == "document")
				return segments [1];
			if (segments.Count >= 4 && segments [0] == "tree" && segments [2] == "document")
				return segments [3];
			throw new Java.Lang.IllegalArgumentException ("Invalid URI: " + documentUri);
		}
	}
}
