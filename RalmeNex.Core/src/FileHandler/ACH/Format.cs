/*
 * Format code enum with a single member valued 1.
 */
namespace RalmeNex.FileHandler.ACH
{
    public enum Format
    {
        _1 = 1
    }
}
