/*
 * Kinds of securable item, from Group through Account, numbered 0 to 5.
 */
namespace RalmeNex.Security
{
    public enum AccessTypes
    {
        Group,
        Role,
        Task,
        Operation,
        Location,
        Account
    }
}
