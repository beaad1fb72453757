/*
 * Lists flash types; MidelixReal shares Basic's value, so the two compare equal.
 */
namespace Core
{
	public enum FlashType
	{
		Basic,
		MidelixReal = Basic,
		MidelixNumeric,
		TwoTone,
		TwoTone_Gen2,
		TwoTone_Numeric
	}
}
