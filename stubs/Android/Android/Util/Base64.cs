// Stands in for Mono.Android: Android.Util.Base64 (android.util.Base64 line wrapping, URL-safe alphabet, padding).
using System;
using System.Text;

namespace Android.Util
{
	[Flags]
	public enum Base64Flags
	{
		Default = 0,
		NoPadding = 1,
		NoWrap = 2,
		Crlf = 4,
		UrlSafe = 8,
		NoClose = 16,
	}

	public partial class Base64 : Java.Lang.Object
	{
		public static string EncodeToString (byte[] input, Base64Flags flags)
		{
			return EncodeToString (input, 0, input.Length, flags);
		}

		public static string EncodeToString (byte[] input, int offset, int len, Base64Flags flags)
		{
			string s = Convert.ToBase64String (input, offset, len);
			if ((flags & Base64Flags.NoPadding) != 0)
				s = s.TrimEnd ('=');
			if ((flags & Base64Flags.UrlSafe) != 0)
				s = s.Replace ('+', '-').Replace ('/', '_');
			if ((flags & Base64Flags.NoWrap) != 0 || s.Length == 0)
				return s;
			string eol = (flags & Base64Flags.Crlf) != 0 ? "\r\n" : "\n";
			var sb = new StringBuilder ();
			for (int i = 0; i < s.Length; i += 76)
				sb.Append (s, i, System.Math.Min (76, s.Length - i)).Append (eol);
			return sb.ToString ();
		}

		public static byte[] Encode (byte[] input, Base64Flags flags)
		{
			return Encoding.ASCII.GetBytes (EncodeToString (input, flags));
		}

		/// <summary>
		/// Flags are ignored and both alphabets are read alike, whereas the library accepts '-' and
		/// '_' only under UrlSafe and rejects them otherwise.
		/// </summary>
		public static byte[] Decode (string str, Base64Flags flags)
		{
			var sb = new StringBuilder (str.Length);
			foreach (char c in str) {
				if (c == '-')
					sb.Append ('+');
				else if (c == '_')
					sb.Append ('/');
				else if (c == '=')
					break;
				else if (!char.IsWhiteSpace (c))
					sb.Append (c);
			}
			if (sb.Length % 4 == 1)
				throw new Java.Lang.IllegalArgumentException ("bad base-64");
			while (sb.Length % 4 != 0)
				sb.Append ('=');
			try {
				return Convert.FromBase64String (sb.ToString ());
			} catch (FormatException) {
				throw new Java.Lang.IllegalArgumentException ("bad base-64");
			}
		}

		public static byte[] Decode (byte[] input, Base64Flags flags)
		{
			return Decode (Encoding.ASCII.GetString (input), flags);
		}
	}
}
