/*
 * Character encoding of X9 data: EBCDIC is 0 and ASCII is 1.
 */
namespace RalmeNex
{
	public enum X9Encodings
	{
		EBCDIC			= 0,
		ASCII			= 1
	};
}
