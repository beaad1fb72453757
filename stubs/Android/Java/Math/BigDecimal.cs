// Stands in for Mono.Android: Java.Math (src only imports the namespace).
namespace Java.Math
{
	public partial class BigDecimal : Java.Lang.Number
	{
		readonly decimal value;

		public BigDecimal (string val)
		{
			value = decimal.Parse (val, System.Globalization.CultureInfo.InvariantCulture);
		}

		public override int IntValue ()
		{
			return (int) value;
		}

		public override string ToString ()
		{
			return value.ToString (System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
