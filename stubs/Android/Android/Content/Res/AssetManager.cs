// Stands in for Mono.Android: Android.Content.Res.AssetManager (reads <AppContext.BaseDirectory>/Assets/, or an asset the host replaced for a build variant).
using System;
using System.IO;
using System.Linq;

namespace Android.Content.Res
{
	public partial class AssetManager : Java.Lang.Object
	{
		public AssetManager ()
		{
		}

		static string PathOf (string fileName)
		{
			return Path.Combine (ResourceTable.AssetsDirectory, fileName.TrimStart ('/'));
		}

		public Stream Open (string fileName)
		{
			byte[] replaced = StandIn.Host.ReplacedAsset (fileName.TrimStart ('/'));
			if (replaced != null)
				return new MemoryStream (replaced, false);
			string path = PathOf (fileName);
			if (!File.Exists (path))
				throw new FileNotFoundException ("Asset " + fileName + " is not in " + ResourceTable.AssetsDirectory, path);
			return File.OpenRead (path);
		}

		public Stream Open (string fileName, Access accessMode)
		{
			return Open (fileName);
		}

		public string[] List (string path)
		{
			string dir = PathOf (path ?? "");
			if (!Directory.Exists (dir))
				return new string[0];
			return Directory.GetFileSystemEntries (dir).Select (Path.GetFileName).OrderBy (n => n, StringComparer.Ordinal).ToArray ();
		}

		public void Close ()
		{
		}
	}

	public enum Access
	{
		Unknown = 0,
		Random = 1,
		Streaming = 2,
		Buffer = 3,
	}
}
