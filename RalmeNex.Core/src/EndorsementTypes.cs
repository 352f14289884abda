/*
 * Short-backed endorsement kinds: Virtual is zero and Inkjet is one.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum EndorsementTypes
		: short
	{
		Virtual = 0,
		Inkjet = 1
	}
}
