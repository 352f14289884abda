/*
 * One bit per recognizable field; All (0x00FF) covers the seven named bits and one more.
 */
using System;

namespace RalmeNex
{
	///<summary>
	///</summary>
	[Flags]
	public enum RecognitionFields
	{
		None = 0x0000,
		Amount = 0x0001,
		MicrLine = 0x0002,
		CheckNumber = 0x0004,
		Date = 0x0008,
		PayeeLine = 0x0010,
		PayorBlock = 0x0020,
		Signature = 0x0040,
		All = 0x00FF
	}
}
