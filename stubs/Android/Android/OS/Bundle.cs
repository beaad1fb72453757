// Stands in for Mono.Android: Android.OS.Bundle, a string-keyed map of values.
using System.Collections.Generic;

namespace Android.OS
{
	public partial class Bundle
	{
		internal readonly Dictionary<string, object> Map = new Dictionary<string, object> ();

		public Bundle ()
		{
		}

		public Bundle (Bundle b)
		{
			if (b != null)
				foreach (var kv in b.Map)
					Map [kv.Key] = kv.Value;
		}

		public bool ContainsKey (string key)
		{
			return key != null && Map.ContainsKey (key);
		}

		public ICollection<string> KeySet ()
		{
			return new List<string> (Map.Keys);
		}

		public Java.Lang.Object Get (string key)
		{
			return StandIn.Boxed.Box (Value (key));
		}

		internal object Value (string key)
		{
			object v;
			return key != null && Map.TryGetValue (key, out v) ? v : null;
		}

		T Value<T> (string key, T defaultValue)
		{
			object v = Value (key);
			return v is T t ? t : defaultValue;
		}

		/// <summary>
		/// A null key throws in these Put methods and reads as absent here, unlike Android's
		/// Bundle, which accepts null keys.
		/// </summary>
		public void PutString (string key, string value) { Map [key] = value; }
		public string GetString (string key) { return Value<string> (key, null); }

		public void PutInt (string key, int value) { Map [key] = value; }
		public int GetInt (string key) { return Value (key, 0); }
		public int GetInt (string key, int defaultValue) { return Value (key, defaultValue); }

		public void PutLong (string key, long value) { Map [key] = value; }
		public long GetLong (string key, long defaultValue) { return Value (key, defaultValue); }

		public void PutBoolean (string key, bool value) { Map [key] = value; }
		public bool GetBoolean (string key, bool defaultValue) { return Value (key, defaultValue); }

		public void PutFloat (string key, float value) { Map [key] = value; }
		public float GetFloat (string key) { return Value (key, 0f); }

		public void PutStringArrayList (string key, IList<string> value) { Map [key] = value == null ? null : new List<string> (value); }
		public IList<string> GetStringArrayList (string key) { return Value<IList<string>> (key, null); }

		public void PutParcelable (string key, IParcelable value) { Map [key] = value; }
		public IParcelable GetParcelable (string key) { return Value<IParcelable> (key, null); }

		public override string ToString ()
		{
			var parts = new List<string> ();
			foreach (var kv in Map)
				parts.Add (kv.Key + "=" + StandIn.Boxed.Format (kv.Value));
			return "Bundle[{" + string.Join (", ", parts) + "}]";
		}
	}

	public partial interface IParcelable : Android.Runtime.IJavaObject
	{
	}

	public partial interface IBinder : Android.Runtime.IJavaObject
	{
	}
}
