/*
 * Bit flags for the item columns to show; Default combines sequence number, check number and
 * amount (0x0007).
 */
using System;

namespace RalmeNex
{
	[Flags]
	public enum ItemDisplayColumns
	{
		None = 0x0000,
		SequenceNumber = 0x0001,
		CheckNumber = 0x0002,
		Amount = 0x0004,
		Default = ( SequenceNumber | CheckNumber | Amount ),
		AccountNumber = 0x0008,
		ABA = 0x0010,
		TranCode = 0x0020,
		EPC = 0x0040,
		ItemType = 0x0080
	}
}
