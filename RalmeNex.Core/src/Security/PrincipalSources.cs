/*
 * Where a principal came from; Unknown is 0 and so the default value.
 */
namespace RalmeNex.Security
{
    public enum PrincipalSources
    {
        Unknown = 0,
        Database = 1,
        Windows = 2,
        WindowsADAttributes = 3,
        Cookie = 4
    }
}
