/*
 * Kinds of image test, with Unknown as the zero default.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum ImageTestType
	{
		Unknown,
		ImageQuality,
		ImageUsability
	}
}
