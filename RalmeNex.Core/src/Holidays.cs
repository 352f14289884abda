/*
 * One bit per holiday, from 0x0001 to 0x0400, so sets combine; All sets twelve bits (0x0FFF).
 */
using System;

namespace RalmeNex
{
	///<summary>
	///</summary>
	[Flags]
	public enum Holidays
	{
		None = 0x0000,
		NewYearsDay = 0x0001,
		MartinLutherKingDay = 0x0002,
		PresidentsDay = 0x0004,
		MemorialDay = 0x0008,
		IndependenceDay = 0x0010,
		LaborDay = 0x0020,
		ColumbusDay = 0x0040,
		VeteransDay = 0x0080,
		ThanksgivingDay = 0x0100,
		ChristmasDay = 0x0200,
		EasterDay = 0x0400,
		All = 0x0FFF
	}
}
