// Stands in for Mono.Android: Java.Lang.Object's conversions (a string becomes a Java.Lang.String; a boxed bundle value to bool).
namespace Java.Lang
{
	public partial class Object
	{
		public static implicit operator Object (string value)
		{
			return value == null ? null : new String (value);
		}

		public static explicit operator bool (Object value)
		{
			return System.Convert.ToBoolean (StandIn.Boxed.Unbox (value), System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}

namespace StandIn
{
	// A .NET value carried where the Android API hands out a Java.Lang.Object.
	public sealed class Boxed : Java.Lang.Object
	{
		public Boxed (object value)
		{
			Value = value;
		}

		public object Value { get; }

		public static Java.Lang.Object Box (object value)
		{
			if (value == null)
				return null;
			return value as Java.Lang.Object ?? new Boxed (value);
		}

		public static object Unbox (Java.Lang.Object value)
		{
			if (value is Boxed b)
				return b.Value;
			return value == null ? null : value.ToString ();
		}

		public static string Format (object value)
		{
			if (value is bool b)
				return b ? "true" : "false";
			if (value is System.IFormattable f)
				return f.ToString (null, System.Globalization.CultureInfo.InvariantCulture);
			if (value is System.Collections.IEnumerable e && !(value is string)) {
				var parts = new System.Collections.Generic.List<string> ();
				foreach (var o in e)
					parts.Add (Format (o));
				return "[" + string.Join (", ", parts) + "]";
			}
			return value == null ? "null" : value.ToString ();
		}

		public override string ToString ()
		{
			return Format (Value);
		}
	}
}
