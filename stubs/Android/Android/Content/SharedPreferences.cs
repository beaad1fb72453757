// Stands in for Mono.Android: Android.Content.ISharedPreferences and its editor, kept as XML files under <data dir>/shared_prefs.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Runtime;

namespace Android.Content
{
	public partial interface ISharedPreferences : IJavaObject
	{
		IDictionary<string, object> All { get; }
		string GetString (string key, string defValue);
		ISharedPreferencesEditor Edit ();
	}

	public partial interface ISharedPreferencesEditor : IJavaObject
	{
		ISharedPreferencesEditor PutString (string key, string value);
		ISharedPreferencesEditor Remove (string key);
		ISharedPreferencesEditor Clear ();
		bool Commit ();
	}
}

namespace StandIn
{
	internal sealed class SharedPreferences : Java.Lang.Object, Android.Content.ISharedPreferences
	{
		static readonly Dictionary<string, SharedPreferences> files = new Dictionary<string, SharedPreferences> ();

		readonly string path;
		readonly Dictionary<string, object> map = new Dictionary<string, object> ();

		SharedPreferences (string path)
		{
			this.path = path;
			if (!File.Exists (path))
				return;
			// Only string entries are loaded, and Save writes only strings, while Android also
			// keeps int, long, float, boolean and string-set entries in the same file.
			foreach (var e in XDocument.Load (path).Root.Elements ()) {
				string name = (string) e.Attribute ("name");
				if (name != null && e.Name.LocalName == "string")
					map [name] = e.Value;
			}
		}

		public static SharedPreferences Open (string name)
		{
			string path = Path.Combine (Host.DataDir, "shared_prefs", name + ".xml");
			lock (files) {
				SharedPreferences p;
				if (!files.TryGetValue (path, out p))
					files [path] = p = new SharedPreferences (path);
				return p;
			}
		}

		public IDictionary<string, object> All {
			get { lock (map) return new Dictionary<string, object> (map); }
		}

		public string GetString (string key, string defValue)
		{
			lock (map)
				return map.TryGetValue (key, out object v) && v is string s ? s : defValue;
		}

		public Android.Content.ISharedPreferencesEditor Edit ()
		{
			return new Editor (this);
		}

		void Save ()
		{
			var root = new XElement ("map");
			foreach (var kv in map.OrderBy (kv => kv.Key, System.StringComparer.Ordinal))
				if (kv.Value is string s)
					root.Add (new XElement ("string", new XAttribute ("name", kv.Key), s));
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			new XDocument (new XDeclaration ("1.0", "utf-8", "yes"), root).Save (path);
		}

		sealed class Editor : Java.Lang.Object, Android.Content.ISharedPreferencesEditor
		{
			readonly SharedPreferences owner;
			readonly Dictionary<string, object> puts = new Dictionary<string, object> ();
			readonly HashSet<string> removes = new HashSet<string> ();
			bool clear;

			public Editor (SharedPreferences owner)
			{
				this.owner = owner;
			}

			public Android.Content.ISharedPreferencesEditor PutString (string key, string value)
			{
				puts [key] = value;
				return this;
			}

			public Android.Content.ISharedPreferencesEditor Remove (string key)
			{
				removes.Add (key);
				return this;
			}

			public Android.Content.ISharedPreferencesEditor Clear ()
			{
				clear = true;
				return this;
			}

			public bool Commit ()
			{
				lock (owner.map) {
					if (clear)
						owner.map.Clear ();
					// Removals are applied before puts, so a put wins over a removal of the same
					// key whatever order they were called in, while in Android the later call
					// wins.
					foreach (var k in removes)
						owner.map.Remove (k);
					foreach (var kv in puts) {
						if (kv.Value == null)
							owner.map.Remove (kv.Key);
						else
							owner.map [kv.Key] = kv.Value;
					}
					clear = false;
					removes.Clear ();
					puts.Clear ();
					owner.Save ();
				}
				return true;
			}
		}
	}
}
