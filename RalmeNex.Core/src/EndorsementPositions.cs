/*
 * Values 1 to 9 run across rows from top to bottom; 10 to 12 are vertical.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum EndorsementPositions
	{
		TopLeft = 1,
		TopCenter = 2,
		TopRight = 3,
		MiddleLeft = 4,
		MiddleCenter = 5,
		MiddleRight = 6,
		BottomLeft = 7,
		BottomCenter = 8,
		BottomRight = 9,
		VerticalLeft = 10,
		VerticalCenter = 11,
		VerticalRight = 12
	}
}
