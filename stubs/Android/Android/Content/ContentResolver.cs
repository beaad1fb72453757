// Stands in for Mono.Android: Android.Content.ContentResolver; queries go to providers registered with StandIn.Host, streams open local files.
using System;
using System.IO;
using Android.Database;

namespace Android.Content
{
	public partial class ContentResolver : Java.Lang.Object
	{
		internal ContentResolver ()
		{
		}

		public ICursor Query (Android.Net.Uri uri, string [] projection, string selection, string [] selectionArgs, string sortOrder)
		{
			var query = StandIn.Host.FindContentProvider (uri);
			return query == null ? null : query (uri, projection, selection, selectionArgs, sortOrder);
		}

		public Stream OpenInputStream (Android.Net.Uri uri)
		{
			string s = uri.ToString ();
			byte [] content = StandIn.Host.FindContent (s);
			if (content != null)
				return new MemoryStream (content, false);
			if (s.StartsWith ("file:", StringComparison.OrdinalIgnoreCase))
				return File.OpenRead (new Uri (s).LocalPath);
			// A path without a scheme is opened as a file here; Android finds no provider and
			// throws FileNotFoundException.
			if (s.StartsWith ("/"))
				return File.OpenRead (s);
			throw new FileNotFoundException ("No content provider: " + s);
		}
	}
}
