/*
 * Image orientation, with Unknown as the zero default.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum ImageOrientation
	{
		Unknown = 0,
		Vertical = 1,
		Horizontal = 2
	}
}
