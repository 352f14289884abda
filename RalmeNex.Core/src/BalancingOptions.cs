/*
 * Short-backed choice between automatic balancing (0) and user balancing (1).
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum BalancingOptions
		: short
	{
		AutoBalance = 0,
		UserBalance = 1
	}
}
