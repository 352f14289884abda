/*
 * Byte order of X9 data, with UNKNOWN as the zero default.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum X9Endian
	{
		UNKNOWN = 0,
		BIG = 1,
		LITTLE = 2
	}
}
