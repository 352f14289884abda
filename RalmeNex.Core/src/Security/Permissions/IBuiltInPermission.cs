/*
 * Internal contract for a permission that reports an integer token index.
 */
using System.Web;

namespace RalmeNex.Security.Permissions
{
    internal interface IBuiltInPermission
    {
        int GetTokenIndex();
    }
}
