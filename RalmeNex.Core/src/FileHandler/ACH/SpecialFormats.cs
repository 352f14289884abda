/*
 * Special format selector, where None is 0 and MassProperties is 1.
 */
namespace RalmeNex.FileHandler.ACH
{
    public enum SpecialFormats
    {
        None = 0,

        MassProperties = 1,
    }
}
