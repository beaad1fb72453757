// Stands in for Mono.Android: Android.Net.Uri, an immutable URI reference parsed the way android.net.Uri parses it.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;

namespace Android.Net
{
	public partial class Uri : Java.Lang.Object, IParcelable
	{
		readonly string text;
		readonly string scheme;
		readonly string ssp;
		readonly string fragment;
		readonly string authority;
		readonly string path;
		readonly string query;

		Uri (string text)
		{
			this.text = text;
			string rest = text;
			int hash = rest.IndexOf ('#');
			if (hash >= 0) {
				fragment = rest.Substring (hash + 1);
				rest = rest.Substring (0, hash);
			}
			int colon = rest.IndexOf (':');
			int stop = rest.IndexOfAny (new [] { '/', '?' });
			if (colon > 0 && (stop < 0 || colon < stop)) {
				scheme = rest.Substring (0, colon);
				rest = rest.Substring (colon + 1);
			}
			ssp = rest;
			if (scheme != null && !rest.StartsWith ("/"))
				return;
			int q = rest.IndexOf ('?');
			if (q >= 0) {
				query = rest.Substring (q + 1);
				rest = rest.Substring (0, q);
			}
			if (rest.StartsWith ("//")) {
				int slash = rest.IndexOf ('/', 2);
				authority = slash < 0 ? rest.Substring (2) : rest.Substring (2, slash - 2);
				rest = slash < 0 ? "" : rest.Substring (slash);
			}
			path = rest;
		}

		public static Uri Parse (string uriString)
		{
			if (uriString == null)
				throw new Java.Lang.NullPointerException ("uriString");
			return new Uri (uriString);
		}

		public static Uri FromFile (Java.IO.File file)
		{
			if (file == null)
				throw new Java.Lang.NullPointerException ("file");
			return new Uri ("file://" + Encode (file.AbsolutePath, "/"));
		}

		public static Uri WithAppendedPath (Uri baseUri, string pathSegment)
		{
			string head = baseUri.text;
			string tail = "";
			int cut = head.IndexOfAny (new [] { '?', '#' });
			if (cut >= 0 && !baseUri.IsOpaque) {
				tail = head.Substring (cut);
				head = head.Substring (0, cut);
			}
			if (!head.EndsWith ("/"))
				head += "/";
			return new Uri (head + pathSegment + tail);
		}

		public static string Encode (string s)
		{
			return Encode (s, null);
		}

		public static string Encode (string s, string allow)
		{
			if (s == null)
				return null;
			var sb = new System.Text.StringBuilder ();
			foreach (byte b in System.Text.Encoding.UTF8.GetBytes (s)) {
				char c = (char) b;
				if (b < 128 && (char.IsLetterOrDigit (c) || "_-!.~'()*".IndexOf (c) >= 0 || (allow != null && allow.IndexOf (c) >= 0)))
					sb.Append (c);
				else
					sb.Append ('%').Append (b.ToString ("X2"));
			}
			return sb.ToString ();
		}

		public static string Decode (string s)
		{
			// Malformed escapes such as %zz stay as written here, while Android's decode replaces
			// them with U+FFFD.
			return s == null ? null : System.Uri.UnescapeDataString (s);
		}

		public string Scheme {
			get { return scheme; }
		}

		public bool IsOpaque {
			get { return scheme != null && !ssp.StartsWith ("/"); }
		}

		public string SchemeSpecificPart {
			get { return Decode (ssp); }
		}

		public string Authority {
			get { return Decode (authority); }
		}

		public string Host {
			get {
				if (authority == null)
					return null;
				string h = authority.Substring (authority.LastIndexOf ('@') + 1);
				if (h.StartsWith ("[")) {
					int end = h.IndexOf (']');
					return Decode (end < 0 ? h : h.Substring (0, end + 1));
				}
				int colon = h.LastIndexOf (':');
				return Decode (colon >= 0 ? h.Substring (0, colon) : h);
			}
		}

		public string Path {
			get { return Decode (path); }
		}

		public string Query {
			get { return Decode (query); }
		}

		public IList<string> PathSegments {
			get {
				if (string.IsNullOrEmpty (path))
					return new List<string> ();
				// Returns a modifiable list, whereas Android's path segment list rejects changes.
				return path.Split ('/').Where (s => s.Length > 0).Select (Decode).ToList ();
			}
		}

		public string LastPathSegment {
			get { return PathSegments.LastOrDefault (); }
		}

		IEnumerable<KeyValuePair<string, string>> QueryPairs ()
		{
			if (IsOpaque)
				throw new Java.Lang.UnsupportedOperationException ("This isn't a hierarchical URI.");
			if (query == null)
				yield break;
			foreach (string part in query.Split ('&')) {
				int eq = part.IndexOf ('=');
				string key = eq < 0 ? part : part.Substring (0, eq);
				string value = eq < 0 ? "" : part.Substring (eq + 1);
				yield return new KeyValuePair<string, string> (Decode (key.Replace ('+', ' ')), Decode (value.Replace ('+', ' ')));
			}
		}

		public string GetQueryParameter (string key)
		{
			// Keys are matched after decoding, with plus signs read as spaces, whereas Android
			// encodes the key and compares it with the raw query text.
			foreach (var p in QueryPairs ())
				if (p.Key == key)
					return p.Value;
			return null;
		}

		public override bool Equals (object obj)
		{
			return obj is Uri other && other.text == text;
		}

		public override int GetHashCode ()
		{
			return text.GetHashCode ();
		}

		public override string ToString ()
		{
			return text;
		}
	}
}
