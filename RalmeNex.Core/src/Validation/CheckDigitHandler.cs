/*
 * Delegate that takes a value, a multiplier string and an int mod, and returns a bool.
 */
namespace RalmeNex.Validation
{
    public delegate bool CheckDigitHandler(string value, string multiplier, int mod);
}
