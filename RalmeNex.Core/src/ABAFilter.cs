/*
 * Short-backed filter choice: all items, on-us only, or non-on-us only.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum ABAFilter
		: short
	{
		All = 0,
		OnUsOnly = 1,
		NonOnUsOnly = 2
	}
}
