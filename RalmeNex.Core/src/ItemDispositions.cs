/*
 * Short-backed item outcomes: none, accepted, rejected or processed, numbered 0 to 3.
 */
#region Using Directives

#endregion

namespace RalmeNex
{
	public enum ItemDispositions
		: short
	{
		None = 0,
		Accepted = 1,
		Rejected = 2,
		Processed = 3
	}
}
