/*
 * Priority code enum with one member, Highest, valued 1.
 */
namespace RalmeNex.FileHandler.ACH
{
    public enum Priority
    {
        Highest = 1,
    }
}
