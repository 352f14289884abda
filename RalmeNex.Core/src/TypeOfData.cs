/*
 * Data-kind flags; MICR (0x0090) is not its own bit but Alpha | AlphaNumericSpecial.
 */
using System;

namespace RalmeNex
{
	///<summary>
	///</summary>
	[Flags]
	public enum TypeOfData
	{
		Unknown = 0x0000,
		AlphaNumeric = 0x0001,
		Currency = 0x0002,
		Numeric = 0x0004,
		Date = 0x0008,
		Alpha = 0x0010,
		AlphaSpecial = 0x0020,
		NumericSpecial = 0x0040,
		AlphaNumericSpecial = 0x0080,
		MICR = 0x0090
	}
}
