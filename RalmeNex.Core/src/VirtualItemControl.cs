/*
 * Which side comes first for virtual items: none, credit or debit.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum VirtualItemControl
	{
		None = 0,
		CreditFirst = 1,
		DebitFirst = 2
	}
}
