/*
 * Short-backed sources a rule reads from, numbered 0 to 11; field and property lookups sit in
 * adjacent pairs.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum RuleLookupType
		: short
	{
		ItemField = 0,
		ItemProperty = 1,
		Create = 2,
		Provider = 3,
		PreviousItemField = 4,
		PreviousItemProperty = 5,
		BatchProperty = 6,
		Image = 7,
		TxnCreditField = 8,
		TxnCreditProperty = 9,
		TxnDebitField = 10,
		TxnDebitProperty = 11
	}
}
