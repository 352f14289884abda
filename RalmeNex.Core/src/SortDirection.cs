/*
 * Sort order: Ascending is 1 and Descending is 2, so zero names neither.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum SortDirection
		: int
	{
		Ascending = 1,
		Descending = 2
	}
}
