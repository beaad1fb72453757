// Stands in for the app's backend: one decoded request (path, query, form body, c3-* headers and fields).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace Server
{
	public class Request
	{
		public string Path;
		public string CasedPath;
		public string BaseUrl;
		public bool Raw;
		public Dictionary<string, string> Query = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);
		public Dictionary<string, string> Form = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);
		public Dictionary<string, string> Controls = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);
		public string DeviceID;
		public string Language;
		public string Capabilities;
		public string InRegions;
		public string AuthHeader;
		public User User;
		public double? Latitude;
		public double? Longitude;
		public DateTime? ClientTime;
		public int DelaySeconds;
		List<BucketContent> buckets;

		public static async Task<Request> Read (HttpContext context)
		{
			var r = new Request ();
			var http = context.Request;
			r.CasedPath = NormalisePath (http.Path.Value);
			r.Path = r.CasedPath.ToLowerInvariant ();
			r.BaseUrl = http.Scheme + "://" + http.Host.Value + "/";
			foreach (var q in http.Query)
				r.Query [q.Key] = q.Value.ToString ();
			r.Raw = (r.Query.ContainsKey ("format") && r.Query ["format"] == "raw") || http.Headers ["format"].ToString () == "raw";
			r.AuthHeader = http.Headers ["c3-userauth"].ToString ();
			r.Capabilities = http.Headers ["c3-capabilities"].ToString ();
			r.InRegions = http.Headers ["c3-inregions"].ToString ();
			r.Language = http.Headers ["c3-language"].ToString ();

			string body = await ReadBody (http);
			foreach (var kv in QueryHelpers.ParseQuery (body))
				r.Form [kv.Key] = kv.Value.ToString ();
			string controls;
			if (r.Form.TryGetValue ("c3-controlvals", out controls))
				foreach (var kv in QueryHelpers.ParseQuery (controls))
					r.Controls [kv.Key] = kv.Value.ToString ();
			r.Form.TryGetValue ("c3-deviceid", out r.DeviceID);
			r.Latitude = ParseNumber (r.Param ("c3-userlat"));
			r.Longitude = ParseNumber (r.Param ("c3-userlong"));
			double? clientTime = ParseNumber (r.Param ("c3-clienttime"));
			if (clientTime != null)
				r.ClientTime = new DateTime (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds (clientTime.Value);
			return r;
		}

		static async Task<string> ReadBody (HttpRequest http)
		{
			var memory = new MemoryStream ();
			await http.Body.CopyToAsync (memory);
			byte[] bytes = memory.ToArray ();
			if (http.Headers ["Content-Encoding"].ToString ().Contains ("deflate")) {
				try {
					using (var inflate = new DeflateStream (new MemoryStream (bytes), CompressionMode.Decompress))
					using (var plain = new MemoryStream ()) {
						inflate.CopyTo (plain);
						bytes = plain.ToArray ();
					}
				} catch (InvalidDataException) {
				}
			}
			return Encoding.UTF8.GetString (bytes);
		}

		public static string NormalisePath (string path)
		{
			return Regex.Replace (path ?? string.Empty, "/+", "/").Trim ('/');
		}

		// A form field, else a query field, else "".
		public string Param (string name)
		{
			string value;
			if (Form.TryGetValue (name, out value) || Query.TryGetValue (name, out value))
				return value ?? string.Empty;
			return string.Empty;
		}

		public string Control (string id)
		{
			string value;
			return id != null && Controls.TryGetValue (id, out value) ? value ?? string.Empty : string.Empty;
		}

		// A Node.ToXml() field: URL-encoded XML, already form-decoded once.
		public XElement NodeParam (string name)
		{
			string value = Param (name);
			if (string.IsNullOrWhiteSpace (value))
				return null;
			try {
				return XElement.Parse (HttpUtility.UrlDecode (value));
			} catch (Exception) {
				try {
					return XElement.Parse (value);
				} catch (Exception) {
					return null;
				}
			}
		}

		public List<BucketContent> Buckets {
			get {
				if (buckets == null)
					buckets = Param ("c3-bucketids").Split (new [] { ',' }, StringSplitOptions.RemoveEmptyEntries)
						.Select (id => BucketContent.Parse (id.Trim (), Param ("c3-bucket-" + id.Trim ())))
						.Where (b => b != null).ToList ();
				return buckets;
			}
		}

		public static double? ParseNumber (string text)
		{
			if (string.IsNullOrWhiteSpace (text))
				return null;
			text = text.Trim ();
			int dot = text.LastIndexOf ('.'), comma = text.LastIndexOf (',');
			text = text.Replace ("\u00A0", "").Replace (" ", "");
			text = comma > dot ? text.Replace (".", "").Replace (',', '.') : text.Replace (",", "");
			double value;
			return double.TryParse (text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : (double?)null;
		}

		public static DateTime? ParseTime (string text)
		{
			DateTime value;
			if (!string.IsNullOrWhiteSpace (text) && DateTime.TryParse (text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
				return value;
			return null;
		}
	}

	// One basket as Bucket.ToXml() writes it: items are URL-encoded Node XML, one per line.
	public class BucketContent
	{
		public string ID;
		public string Name;
		public List<XElement> Items = new List<XElement> ();

		public static BucketContent Parse (string id, string xml)
		{
			if (string.IsNullOrWhiteSpace (xml))
				return null;
			var bucket = new BucketContent { ID = id };
			var name = Regex.Match (xml, "<Name>(.*?)</Name>", RegexOptions.Singleline);
			bucket.Name = name.Success ? name.Groups [1].Value : id;
			var children = Regex.Match (xml, "<Children>(.*)</Children>", RegexOptions.Singleline);
			if (children.Success) {
				foreach (string line in children.Groups [1].Value.Split ('\n')) {
					if (string.IsNullOrWhiteSpace (line))
						continue;
					try {
						bucket.Items.Add (XElement.Parse (HttpUtility.UrlDecode (line.Trim ())));
					} catch (Exception) {
					}
				}
			}
			return bucket;
		}
	}
}
