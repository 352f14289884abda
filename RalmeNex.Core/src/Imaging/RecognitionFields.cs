/*
 * Bit flags choosing fields to recognize; All (0xff) also sets the unused bit 0x80.
 */
using System;

namespace RalmeNex.Imaging
{
	[Flags]
	public enum RecognitionFields
	{
		None		= 0x00,
		Amount		= 0x01,
		MicrLine	= 0x02,
		CheckNumber	= 0x04,
		Date		= 0x08,
		PayeeLine	= 0x10,
		PayorBlock	= 0x20,
		Signature	= 0x40,
		All			= 0xff,
	}
}
