/*
 * Text alignment choices, numbered implicitly with Right at 0.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum TextAlignment
	{
		Right,
		Left,
		Center,
		Currency
	}
}
