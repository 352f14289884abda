/*
 * Each nonzero value is 60000 divided by the named rate, rounded up.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum DocumentsPerMinute
		: int
	{
		DPM0 = 0,
		DPM60 = 1000,
		DPM80 = 750,
		DPM100 = 600,
		DPM120 = 500,
		DPM180 = 334
	}
}
