/*
 * Short-backed capture order: none, credit first, debit first or unspecified, numbered 0 to 3.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum TxnCaptureOrder
		: short
	{
		None = 0,
		CreditFirst = 1,
		DebitFirst = 2,
		Unspecified = 3
	}
}
