/*
 * Bit flags for an access decision; Denied is zero, meaning no bits are set.
 */
using System;

namespace RalmeNex.Security
{
    [Flags]
    public enum AuthorizationAccess
    {
        Denied = 0x0,
        Allowed = 0x1,
        AllowedWithDelegation = 0x2
    }
}
