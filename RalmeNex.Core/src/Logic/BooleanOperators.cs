/*
 * Boolean combinators None, And, Or and Xor, numbered 0 to 3.
 */
namespace RalmeNex.Logic
{
    public enum BooleanOperators
    {
        None,
        And,
        Or,
        Xor
    }
}
