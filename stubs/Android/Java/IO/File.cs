// Stands in for Mono.Android: Java.IO.File, a path on the host's file system.
using System.IO;

namespace Java.IO
{
	public partial class File : Java.Lang.Object
	{
		readonly string path;

		public File (string pathname)
		{
			path = pathname ?? "";
		}

		public File (string parent, string child)
		{
			path = parent == null ? child : System.IO.Path.Combine (parent, child);
		}

		public File (File parent, string child)
			: this (parent?.path, child)
		{
		}

		public string Path {
			get { return path; }
		}

		public string AbsolutePath {
			get { return System.IO.Path.GetFullPath (path); }
		}

		public string Name {
			get { return System.IO.Path.GetFileName (path.TrimEnd ('/')); }
		}

		public bool Exists ()
		{
			return System.IO.File.Exists (path) || Directory.Exists (path);
		}

		public bool IsDirectory {
			get { return Directory.Exists (path); }
		}

		public long Length ()
		{
			var info = new FileInfo (path);
			return info.Exists ? info.Length : 0;
		}

		public bool Mkdirs ()
		{
			if (Directory.Exists (path))
				return false;
			Directory.CreateDirectory (path);
			return true;
		}

		public bool SetReadable (bool readable, bool ownerOnly)
		{
			// Changes no permissions here and reports whether the path exists, where Java sets the
			// read bit and reports success.
			return Exists ();
		}

		public override string ToString ()
		{
			return path;
		}
	}
}
