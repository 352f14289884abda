/*
 * Addenda type codes, each member valued at its numeric code.
 */
namespace RalmeNex.FileHandler.ACH
{
    public enum AddendaType
    {
        _05 = 05,
        _98 = 98,
        _99 = 99,
        _02 = 02
    }
}
