/*
 * List-based view of a principal: its authentication type and name, plus lists of group
 * memberships, accessible accounts and locations, and task and role capabilities, each held as
 * descriptor objects.
 */
using System.Collections.Generic;
using RalmeNex.Providers;

namespace RalmeNex.Security
{
    public interface IJSDPrincipalDescriptor
    {
        string AuthType
        {
            get;
        }

        string Name
        {
            get;
        }

        List<GroupInfo> GroupMemberships
        {
            get;
        }

        List<AccountAccessDescriptor> AccessibleAccounts
        {
            get;
        }

        List<LocationAccessDescriptor> AccessibleLocations
        {
            get;
        }

        List<TaskCapabilityDescriptor> TaskCapabilities
        {
            get;
        }

        List<RoleCapabilityDescriptor> RoleCapabilities
        {
            get;
        }

    }
}
