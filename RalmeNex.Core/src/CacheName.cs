/*
 * Bit flags naming caches, so several can be selected at once. ForTyping combines the first five
 * flags into 0x001F, and All (0xFFFF) sets every one of the sixteen single-bit names.
 */
using System;

namespace RalmeNex
{
	///<summary>
	///</summary>
	[Flags]
	public enum CacheName
		: int
	{
		FieldDefinition = 0x0001,
		ItemTypeField = 0x0002,
		ItemType = 0x0004,
		ItemTypingList = 0x0008,
		MicrLayout = 0x0010,
		Principal = 0x0020,
		Configuration = 0x0040,
		EditLock = 0x0080,
		BatchType = 0x0100,
		ReturnCode = 0x0200,
		ActiveBatch = 0x0400,
		IQAConfiguration = 0x0800,
		AlertDefinition = 0x1000,
		BatchInput = 0x2000,
		Location = 0x4000,
		Account = 0x8000,
		ForTyping = (FieldDefinition | ItemTypeField | ItemType | ItemTypingList | MicrLayout),
		All = 0xFFFF
	}
}
