/*
 * Where the MICR line sits: Unknown is zero, then Top through Right.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum MICRLocation
	{
		Unknown = 0,
		Top,
		Bottom,
		Left,
		Right,
	}
}
