/*
 * Names of rule comparison functions, numbered implicitly 0 to 26 by position, so inserting a
 * member shifts every later value.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum RuleComparisonFnHandles
	{
		Equals,
		EqualTo,
		NotEquals,
		NotEqualTo,
		GreaterThan,
		LessThan,
		GreaterThanOrEqualTo,
		LessThanOrEqualTo,
		Like,
		BeginsIn,
		EndsIn,
		IsOneOf,
		IsNotOneOf,
		IsEmpty,
		IsNotEmpty,
		LengthEqualTo,
		LengthNotEqualTo,
		LengthGreaterThan,
		LengthLessThan,
		StrEqualTo,
		StrEquals,
		StrGreaterThan,
		StrGreaterThanOrEqualTo,
		StrLessThan,
		StrLessThanOrEqualTo,
		StrNotEqualTo,
		StrNotEquals
	}
}
