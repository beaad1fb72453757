// Stands in for Mono.Android: the resource table behind Android.Content.Res.Resources (ids from the app's
// Resource designer class and Android.Resource, values/*.xml, and the files under Resources/).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace Android.Content.Res
{
	internal static class ResourceTable
	{
		public const string AndroidNs = "http://schemas.android.com/apk/res/android";

		static readonly object gate = new object ();
		static bool loaded;
		static Assembly appAssembly;
		static readonly Dictionary<int, KeyValuePair<string, string>> byId = new Dictionary<int, KeyValuePair<string, string>> ();
		static readonly Dictionary<string, int> byName = new Dictionary<string, int> (StringComparer.OrdinalIgnoreCase);
		// Resource names are case-sensitive (viewPager and viewpager are two ids): an exact match comes first.
		static readonly Dictionary<string, int> byExactName = new Dictionary<string, int> (StringComparer.Ordinal);
		static readonly Dictionary<string, int> frameworkByName = new Dictionary<string, int> (StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Values, arrays, styles and files are matched ignoring case, and GetId falls back to such
		/// a match; Android resource names are case-sensitive.
		/// </summary>
		static readonly Dictionary<string, string> values = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);
		static readonly Dictionary<string, string[]> arrays = new Dictionary<string, string[]> (StringComparer.OrdinalIgnoreCase);
		static readonly Dictionary<string, XElement> styles = new Dictionary<string, XElement> (StringComparer.OrdinalIgnoreCase);
		static readonly Dictionary<string, Dictionary<string, string>> files = new Dictionary<string, Dictionary<string, string>> (StringComparer.OrdinalIgnoreCase);

		public static string BaseDirectory {
			get { return AppContext.BaseDirectory; }
		}

		public static string ResourcesDirectory {
			get { return Path.Combine (BaseDirectory, "Resources"); }
		}

		public static string AssetsDirectory {
			get { return Path.Combine (BaseDirectory, "Assets"); }
		}

		public static Assembly AppAssembly {
			get { Load (); return appAssembly; }
		}

		static string KindOf (string designerClass)
		{
			switch (designerClass) {
			case "Animation": return "anim";
			case "Animator": return "animator";
			case "Attribute": return "attr";
			case "Dimension": return "dimen";
			case "Boolean": return "bool";
			default: return designerClass.ToLowerInvariant ();
			}
		}

		static string Key (string kind, string name)
		{
			return kind + "/" + name.Replace ('.', '_');
		}

		static void Load ()
		{
			lock (gate) {
				if (loaded)
					return;
				loaded = true;
				Type designer = null;
				foreach (var asm in AppDomain.CurrentDomain.GetAssemblies ()) {
					var attr = asm.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute> ();
					if (attr != null && attr.IsApplication) {
						appAssembly = asm;
						designer = asm.GetType (attr.FullName);
						break;
					}
				}
				if (appAssembly == null) {
					try {
						var asm = Assembly.Load ("Core");
						var attr = asm.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute> ();
						appAssembly = asm;
						designer = asm.GetType (attr != null ? attr.FullName : "Core.Resource");
					} catch (Exception) {
					}
				}
				if (designer != null)
					ReadDesigner (designer, byName, true);
				ReadDesigner (typeof (Android.Resource), frameworkByName, false);
				ReadFiles ();
				ReadValues ();
			}
		}

		static void ReadDesigner (Type designer, Dictionary<string, int> names, bool app)
		{
			foreach (var nested in designer.GetNestedTypes (BindingFlags.Public | BindingFlags.NonPublic)) {
				if (nested.Name == "Styleable")
					continue;
				string kind = KindOf (nested.Name);
				foreach (var f in nested.GetFields (BindingFlags.Public | BindingFlags.Static)) {
					if (f.FieldType != typeof (int))
						continue;
					int id = (int) f.GetValue (null);
					names [Key (kind, f.Name)] = id;
					if (app)
						byExactName [Key (kind, f.Name)] = id;
					if (!byId.ContainsKey (id) || app)
						byId [id] = new KeyValuePair<string, string> (kind, f.Name);
				}
			}
		}

		static void ReadFiles ()
		{
			if (!Directory.Exists (ResourcesDirectory))
				return;
			foreach (var dir in Directory.GetDirectories (ResourcesDirectory)) {
				string folder = Path.GetFileName (dir);
				string kind = folder.Split ('-') [0];
				Dictionary<string, string> map;
				if (!files.TryGetValue (kind, out map))
					files [kind] = map = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);
				bool qualified = folder.Contains ("-");
				foreach (var file in Directory.GetFiles (dir)) {
					string name = Path.GetFileName (file);
					int dot = name.IndexOf ('.');
					if (dot > 0)
						name = name.Substring (0, dot);
					// An unqualified folder always wins, and otherwise the first qualified folder
					// listed; Android picks the folder whose qualifiers best match the device.
					if (!qualified || !map.ContainsKey (name))
						map [name] = file;
				}
			}
		}

		static void ReadValues ()
		{
			// Only the unqualified values folder is read, so values-* folders (locales, night
			// mode, sizes) are never used, unlike Android.
			string dir = Path.Combine (ResourcesDirectory, "values");
			if (!Directory.Exists (dir))
				return;
			foreach (var file in Directory.GetFiles (dir, "*.xml")) {
				XDocument doc = XDocument.Load (file);
				foreach (var e in doc.Root.Elements ()) {
					string name = (string) e.Attribute ("name");
					if (name == null)
						continue;
					string tag = e.Name.LocalName;
					if (tag == "item")
						tag = (string) e.Attribute ("type") ?? "item";
					switch (tag) {
					case "string-array":
					case "integer-array":
					case "array":
						arrays [Key ("array", name)] = e.Elements ("item").Select (i => Unescape (InnerText (i))).ToArray ();
						break;
					case "style":
						styles [Key ("style", name)] = e;
						break;
					case "plurals":
						// Only the "other" form, else the first item, is kept; Android picks the
						// plural form by quantity and locale.
						var item = e.Elements ("item").FirstOrDefault (i => (string) i.Attribute ("quantity") == "other") ?? e.Elements ("item").FirstOrDefault ();
						if (item != null)
							values [Key ("plurals", name)] = Unescape (InnerText (item));
						break;
					case "string":
						values [Key ("string", name)] = Unescape (InnerText (e));
						break;
					default:
						values [Key (tag, name)] = e.Value.Trim ();
						break;
					}
				}
			}
		}

		static string InnerText (XElement e)
		{
			var sb = new StringBuilder ();
			foreach (var n in e.Nodes ()) {
				if (n is XText t)
					sb.Append (t.Value);
				else if (n is XElement x)
					sb.Append (x.Value);
			}
			return sb.ToString ();
		}

		static string Unescape (string s)
		{
			// Only the ends are trimmed and one enclosing pair of quotes dropped; Android also
			// collapses inner runs of whitespace outside quotes to one space.
			s = s.Trim ();
			if (s.Length >= 2 && s [0] == '"' && s [s.Length - 1] == '"')
				s = s.Substring (1, s.Length - 2);
			var sb = new StringBuilder ();
			for (int i = 0; i < s.Length; i++) {
				char c = s [i];
				if (c == '\\' && i + 1 < s.Length) {
					char n = s [++i];
					switch (n) {
					case 'n': sb.Append ('\n'); break;
					case 't': sb.Append ('\t'); break;
					case 'u':
						if (i + 4 < s.Length) {
							sb.Append ((char) Convert.ToInt32 (s.Substring (i + 1, 4), 16));
							i += 4;
						}
						break;
					default: sb.Append (n); break;
					}
				} else {
					sb.Append (c);
				}
			}
			return sb.ToString ();
		}

		public static bool IsFramework (int id)
		{
			return ((uint) id >> 24) == 0x01;
		}

		public static bool TryGetName (int id, out string kind, out string name)
		{
			Load ();
			KeyValuePair<string, string> kv;
			if (byId.TryGetValue (id, out kv)) {
				kind = kv.Key;
				name = kv.Value;
				return true;
			}
			kind = name = null;
			return false;
		}

		public static string NameOf (int id, string expectedKind)
		{
			string kind, name;
			if (!TryGetName (id, out kind, out name))
				throw new Resources.NotFoundException ("Resource ID #0x" + id.ToString ("x") + (expectedKind != null ? " (" + expectedKind + ")" : "") + " is not in the resource table");
			if (expectedKind != null && kind != expectedKind && !(expectedKind == "drawable" && (kind == "mipmap" || kind == "color")))
				throw new Resources.NotFoundException ("Resource ID #0x" + id.ToString ("x") + " is " + kind + "/" + name + ", not a " + expectedKind);
			return name;
		}

		public static string ResourceName (int id)
		{
			string kind, name;
			if (!TryGetName (id, out kind, out name))
				throw new Resources.NotFoundException ("Resource ID #0x" + id.ToString ("x"));
			return (IsFramework (id) ? "android:" : AppPackage + ":") + kind + "/" + name;
		}

		public static string AppPackage {
			// A fixed package name: ResourceName prefixes app ids with it rather than with the
			// app's real package name, as Android does.
			get { return "core"; }
		}

		public static int GetId (string kind, string name)
		{
			Load ();
			int id;
			return byExactName.TryGetValue (Key (kind, name), out id) || byName.TryGetValue (Key (kind, name), out id) ? id : 0;
		}

		public static int GetFrameworkId (string kind, string name)
		{
			Load ();
			int id;
			return frameworkByName.TryGetValue (Key (kind, name.Replace ("_", "")), out id) ? id : 0;
		}

		// Resolves "@kind/name", "@+id/name", "@android:kind/name", "?attr/name" to an id; 0 when it is not a reference.
		public static int ResolveReference (string value, bool throwIfMissing = true)
		{
			if (string.IsNullOrEmpty (value) || (value [0] != '@' && value [0] != '?'))
				return 0;
			string s = value.Substring (1);
			if (s.StartsWith ("+"))
				s = s.Substring (1);
			bool framework = false;
			if (s.StartsWith ("android:")) {
				framework = true;
				s = s.Substring (8);
			} else if (s.StartsWith ("*android:")) {
				framework = true;
				s = s.Substring (9);
			}
			int colon = s.IndexOf (':');
			if (colon >= 0)
				s = s.Substring (colon + 1);
			int slash = s.IndexOf ('/');
			// A "?" reference yields the attribute's own id here; Android resolves it through the
			// current theme to the value the attribute holds.
			string kind = slash > 0 ? s.Substring (0, slash) : "attr";
			string name = slash > 0 ? s.Substring (slash + 1) : s;
			int id = framework ? GetFrameworkId (kind, name) : GetId (kind, name);
			if (id == 0 && framework)
				id = FrameworkPlaceholder (kind, name);
			if (id == 0 && throwIfMissing)
				throw new Resources.NotFoundException ("No resource " + value + " in " + (framework ? "Android.Resource" : "Core.Resource"));
			return id;
		}

		static readonly Dictionary<string, int> placeholders = new Dictionary<string, int> ();

		// Framework resources the stand-in does not list get an id of their own, so that references to them still resolve.
		static int FrameworkPlaceholder (string kind, string name)
		{
			lock (gate) {
				string key = Key (kind, name);
				int id;
				if (!placeholders.TryGetValue (key, out id)) {
					id = 0x01ff0000 + placeholders.Count;
					placeholders [key] = id;
					byId [id] = new KeyValuePair<string, string> (kind, name);
				}
				return id;
			}
		}

		public static string FindFile (string kind, string name)
		{
			Load ();
			Dictionary<string, string> map;
			string path;
			if (files.TryGetValue (kind, out map) && map.TryGetValue (name, out path))
				return path;
			return null;
		}

		public static string FindDrawableFile (string name)
		{
			return FindFile ("drawable", name) ?? FindFile ("mipmap", name);
		}

		public static string GetValue (string kind, string name)
		{
			Load ();
			string v;
			if (!values.TryGetValue (Key (kind, name), out v))
				return null;
			return v;
		}

		public static string[] GetArray (string name)
		{
			Load ();
			string[] v;
			return arrays.TryGetValue (Key ("array", name), out v) ? v : null;
		}

		public static XElement GetStyle (string name)
		{
			Load ();
			XElement v;
			return styles.TryGetValue (Key ("style", name), out v) ? v : null;
		}

		// A value as written in XML: follows @string/@color/@dimen references to their values.
		public static string Dereference (string value)
		{
			for (int depth = 0; depth < 10 && value != null && value.StartsWith ("@") && !value.StartsWith ("@null"); depth++) {
				string s = value.Substring (1);
				bool framework = s.StartsWith ("android:");
				// Framework references come back unresolved here, so ParseColor sees them as
				// written.
				if (framework)
					return value;
				int slash = s.IndexOf ('/');
				if (slash < 0)
					return value;
				string kind = s.Substring (0, slash);
				string name = s.Substring (slash + 1);
				string v = GetValue (kind, name);
				if (v == null)
					throw new Resources.NotFoundException ("No value for " + value + " in Resources/values");
				value = v;
			}
			return value;
		}

		public static int ParseColor (string value)
		{
			value = Dereference (value);
			if (value.StartsWith ("@android:color/")) {
				switch (value.Substring (15)) {
				case "transparent": return 0;
				case "white": return unchecked ((int) 0xffffffff);
				case "black": return unchecked ((int) 0xff000000);
				case "darker_gray": return unchecked ((int) 0xffaaaaaa);
				case "holo_blue_light": return unchecked ((int) 0xff33b5e5);
				case "holo_blue_dark": return unchecked ((int) 0xff0099cc);
				case "holo_red_light": return unchecked ((int) 0xffff4444);
				case "holo_green_light": return unchecked ((int) 0xff99cc00);
				// Any other framework color name gives opaque black, not its Android value.
				default: return unchecked ((int) 0xff000000);
				}
			}
			return Android.Graphics.Color.ParseColor (value).ToArgb ();
		}

		public static float ParseDimension (string value, Android.Util.DisplayMetrics metrics)
		{
			value = Dereference (value).Trim ();
			int i = 0;
			while (i < value.Length && (char.IsDigit (value [i]) || value [i] == '.' || value [i] == '-'))
				i++;
			float number = float.Parse (value.Substring (0, i), System.Globalization.CultureInfo.InvariantCulture);
			switch (value.Substring (i)) {
			case "dp":
			case "dip":
				return number * metrics.Density;
			case "sp":
				return number * metrics.ScaledDensity;
			case "pt":
				return number * metrics.Xdpi / 72f;
			case "in":
				return number * metrics.Xdpi;
			case "mm":
				return number * metrics.Xdpi / 25.4f;
			default:
				return number;
			}
		}

		// Android's String.format subset: %s %d %f %x %%, with n$ positions and widths/precisions.
		public static string JavaFormat (string format, object[] args)
		{
			// With no arguments the format comes back raw, so %% stays doubled; Java's
			// String.format still turns it into a single %.
			if (args == null || args.Length == 0)
				return format;
			var sb = new StringBuilder ();
			int next = 0;
			for (int i = 0; i < format.Length; i++) {
				char c = format [i];
				if (c != '%' || i + 1 >= format.Length) {
					sb.Append (c);
					continue;
				}
				int j = i + 1;
				if (format [j] == '%') {
					sb.Append ('%');
					i = j;
					continue;
				}
				if (format [j] == 'n') {
					sb.Append ('\n');
					i = j;
					continue;
				}
				int start = j;
				while (j < format.Length && (char.IsDigit (format [j]) || format [j] == '$' || format [j] == '.' || format [j] == '-' || format [j] == ',' || format [j] == '0' || format [j] == '+'))
					j++;
				if (j >= format.Length) {
					sb.Append (format, i, format.Length - i);
					break;
				}
				string spec = format.Substring (start, j - start);
				char conv = format [j];
				int index;
				int dollar = spec.IndexOf ('$');
				if (dollar > 0) {
					index = int.Parse (spec.Substring (0, dollar)) - 1;
					spec = spec.Substring (dollar + 1);
				} else {
					index = next++;
				}
				// A position past the arguments gives null, printed as zero or "null"; Java throws
				// MissingFormatArgumentException instead.
				object arg = index >= 0 && index < args.Length ? args [index] : null;
				string text;
				int dot = spec.IndexOf ('.');
				switch (char.ToLowerInvariant (conv)) {
				case 'd':
					// Numbers use the invariant culture; Android formats with the default locale,
					// so digits and separators can differ.
					text = Convert.ToInt64 (arg?.ToString () ?? "0", System.Globalization.CultureInfo.InvariantCulture).ToString (spec.Contains (",") ? "N0" : "D", System.Globalization.CultureInfo.InvariantCulture);
					break;
				case 'f':
					int precision = dot >= 0 ? int.Parse (spec.Substring (dot + 1)) : 6;
					text = Convert.ToDouble (arg?.ToString () ?? "0", System.Globalization.CultureInfo.InvariantCulture).ToString ("F" + precision, System.Globalization.CultureInfo.InvariantCulture);
					break;
				case 'x':
					text = Convert.ToInt64 (arg?.ToString () ?? "0", System.Globalization.CultureInfo.InvariantCulture).ToString ("x");
					break;
				// Any other conversion (%b, %c, %e and so on) prints the argument's text; Java
				// formats each its own way and throws on unknown ones.
				default:
					text = arg == null ? "null" : arg.ToString ();
					if (dot >= 0) {
						int max = int.Parse (spec.Substring (dot + 1));
						if (text.Length > max)
							text = text.Substring (0, max);
					}
					break;
				}
				string width = dot >= 0 ? spec.Substring (0, dot) : spec;
				width = width.Replace (",", "").Replace ("+", "");
				if (width.Length > 0 && width != "-" && width != "0") {
					bool left = width.StartsWith ("-");
					bool zero = width.StartsWith ("0");
					int w = int.Parse (width.TrimStart ('-'));
					text = left ? text.PadRight (w) : text.PadLeft (w, zero ? '0' : ' ');
				}
				if (char.IsUpper (conv))
					text = text.ToUpperInvariant ();
				sb.Append (text);
				i = j;
			}
			return sb.ToString ();
		}
	}
}
