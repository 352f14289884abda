/*
 * Selects whether a limit is a minimum, a maximum or an exact value.
 */
namespace RalmeNex.Validation
{
    public enum LimitArgumentType
    {
        Minimum,
        Maximum,
        Exactly
    }
}
