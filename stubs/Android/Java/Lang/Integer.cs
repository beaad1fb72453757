// Stands in for Mono.Android: Java.Lang.Number and Java.Lang.Integer.
namespace Java.Lang
{
	public abstract partial class Number : Object
	{
		public abstract int IntValue ();
	}

	public sealed partial class Integer : Number
	{
		readonly int value;

		public Integer (int value)
		{
			this.value = value;
		}

		public override int IntValue ()
		{
			return value;
		}

		public override bool Equals (object obj)
		{
			return obj is Integer i && i.value == value;
		}

		public override int GetHashCode ()
		{
			return value;
		}

		public override string ToString ()
		{
			return value.ToString (System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
