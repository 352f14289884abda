/*
 * Principal contract that extends IPrincipal with checks scoped to a nullable location id. Roles,
 * tasks, operations and account access can each be tested at a location, and reverse queries list
 * the location ids where a role or task applies. It also exposes groups, a descriptor and identity
 * details such as source and Windows identity.
 */
using System.Security;
using System.Security.Principal;
using System.Collections.Generic;
using RalmeNex.Providers;

namespace RalmeNex.Security
{
    public interface IJSDPrincipal : IPrincipal, ICachedItemComparer<IJSDPrincipal>
    {
        
        bool CanPerformTask(string task, int? locationid);
        bool CanPerformOperation(string operation, int? locationid);
        /// <summary>
        /// Overloads IPrincipal.IsInRole(string) with a location argument; the one-argument form is
        /// still inherited and must also be implemented.
        /// </summary>
        bool IsInRole(string role, int? locationid);

        List<int> WhereInRole(string role);
        List<int> WhereCanPerformTask(string task);

        GroupInfo[] Groups { get; }
        List<GroupInfo> GroupsAtLocation(int? locationid);
        List<int> AccountsAtLocation(int? locationid);

        bool CanAccessAcount(int accountid, int? locationid);
        int[] AccessibleLocationIds
        {
            get;
        }

        bool IsInGroup(string groupName);
        bool IsInGroup(GroupInfo group);

        GroupInfo[] GetNonRoleBasedGroups();

        string[] GetTaskCapabilities();
        IJSDPrincipalDescriptor Descriptor
        {
            get;
        }

        string ShortName { get;}
        string Domain { get; }
        PrincipalSources Source { get; }
        System.Security.Principal.WindowsIdentity WindowsIdentity { get; }
    }
}
