/*
 * Standard editions with explicit, gapped values: 1 to 3, then 20 and 30.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum X9StandardLevels
	{
		X9_37_1994 = 1,
		X9_37_2001 = 2,
		X9_37_2003 = 3,
		X9_100_180_2006 = 20,
		X9_100_187_2008 = 30,
	}
}
