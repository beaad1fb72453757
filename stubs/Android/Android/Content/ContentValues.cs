// Stands in for Mono.Android: Android.Content.ContentValues (column values for SQLiteDatabase.Insert/Update).
using System.Collections.Generic;
using System.Linq;

namespace Android.Content
{
	public sealed partial class ContentValues : Java.Lang.Object
	{
		readonly List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>> ();

		public ContentValues ()
		{
		}

		void Set (string key, object value)
		{
			int i = values.FindIndex (p => p.Key == key);
			if (i >= 0)
				values [i] = new KeyValuePair<string, object> (key, value);
			else
				values.Add (new KeyValuePair<string, object> (key, value));
		}

		public void Put (string key, string value) { Set (key, value); }
		/// <summary>
		/// Ints, floats and bools are stored as long, double and 1 or 0, where Android keeps
		/// Integer, Float and Boolean; GetAsString of true thus gives "1", not "true".
		/// </summary>
		public void Put (string key, int value) { Set (key, (long) value); }
		public void Put (string key, long value) { Set (key, value); }
		public void Put (string key, double value) { Set (key, value); }
		public void Put (string key, float value) { Set (key, (double) value); }
		public void Put (string key, bool value) { Set (key, value ? 1L : 0L); }
		public void Put (string key, byte[] value) { Set (key, value); }

		public void PutNull (string key)
		{
			Set (key, null);
		}

		public int Size () { return values.Count; }

		public bool ContainsKey (string key)
		{
			return values.Any (p => p.Key == key);
		}

		public ICollection<string> KeySet ()
		{
			return values.Select (p => p.Key).ToList ();
		}

		public string GetAsString (string key)
		{
			object v = GetValue (key);
			return v == null ? null : System.Convert.ToString (v, System.Globalization.CultureInfo.InvariantCulture);
		}

		internal object GetValue (string key)
		{
			return values.FirstOrDefault (p => p.Key == key).Value;
		}

		public void Remove (string key)
		{
			values.RemoveAll (p => p.Key == key);
		}

		public void Clear ()
		{
			values.Clear ();
		}

		public override string ToString ()
		{
			return string.Join (" ", values.Select (p => p.Key + "=" + p.Value));
		}
	}
}
