/*
 * One access entry: an object key, a name, the kind of item from AccessTypes, and its
 * AuthorizationAccess flags.
 */
namespace RalmeNex.Security
{
    public interface ISecurityAccess
    {
        object Key
        {
            get;
        }

        string Name
        {
            get;
        }

        AccessTypes AccessType
        {
            get;
        }

        AuthorizationAccess Access
        {
            get;
        }
    }
}
