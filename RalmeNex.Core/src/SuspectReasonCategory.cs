/*
 * Categories of suspect reasons, with Unknown at zero and the others numbered 1 to 6.
 */
#region Using Directives



#endregion

namespace RalmeNex
{
	public enum SuspectReasonCategory
		: int
	{
		Unknown = 0,
		IQA = 1,
		IU = 2,
		DuplicateChecking = 3,
		CARLAR = 4,
		MICR = 5,
		Submit = 6
	}
}
