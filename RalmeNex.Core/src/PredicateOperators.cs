/*
 * One bit per comparison operator, from 0x001 to 0x1000, so operators can be combined: EqualTo |
 * NotEqualTo is 0x003.
 */
using System;

namespace RalmeNex
{
	///<summary>
	///</summary>
	[Flags]
	public enum PredicateOperators
	{
		EqualTo = 0x001,
		NotEqualTo = 0x002,
		GreaterThan = 0x004,
		LessThan = 0x008,
		GreaterThanOrEqualTo = 0x010,
		LessThanOrEqualTo = 0x020,
		BeginsIn = 0x040,
		EndsIn = 0x080,
		Like = 0x100,
		IsEmpty = 0x200,
		IsNotEmpty = 0x400,
		IsOneOf = 0x800,
		IsNotOneOf = 0x1000
	}
}
