/*
 * Abstract contract behind every configured group provider. Groups builds its providers as
 * GroupProvider instances and forwards each of its calls to the matching member here. Around each
 * call it adds a timing scope, and for the add, remove, create, description and role-grant calls
 * it also writes an audit record, so implementations need not do either.
 */
using System.Collections.Generic;
using System.Security.Principal;
using System.Web.Security;
using NetSqlAzMan;
using RalmeNex.Security;


namespace RalmeNex.Providers
{
    public abstract class GroupProvider : DBProvider, IGroupProvider
    {
        public abstract string ApplicationName { get; }
        /// <summary>
        /// Groups.AzManConnection returns this value from the default provider. Reading it can
        /// therefore trigger provider loading.
        /// </summary>
        public abstract NetSqlAzManConnection AzManConnection { get; }
        public abstract void AddUserToGroup(string username, GroupInfo group);
        public abstract void AddUsersToGroups(string[] usernames, GroupInfo[] groups);
        public abstract void CreateGroup(GroupInfo group);
        public abstract bool DeleteGroup(GroupInfo group, bool throwOnPopulatedGroup);
        public abstract string[] FindUsersInGroup(GroupInfo group, string usernameToMatch);
        public abstract GroupInfo[] GetAllGroups();
        public abstract GroupInfo[] GetGroupsForUser(string username);
        public abstract GroupInfo[] GetGroupsForCurrentUser();
        public abstract string[] GetUsersInGroup(GroupInfo group);
        public abstract bool IsUserInGroup(string username, GroupInfo group);
        public abstract void RemoveUserFromGroup(string username, GroupInfo group);
        public abstract void RemoveUserFromAllGroups(string username);
        public abstract void RemoveUsersFromGroups(string[] usernames, GroupInfo[] groups);
        public abstract bool GroupExists(GroupInfo group);
        public abstract GroupInfo GetPrimaryGroupForUser(string username);
        public abstract bool SetPrimaryGroupForUser(string username, GroupInfo group);
        public abstract void AddGroupToRole(GroupInfo group, string role);
        public abstract void RemoveGroupFromRole(GroupInfo group, string role);
        public abstract bool IsGroupInRole(GroupInfo group, string role);
        public abstract void UpdateGroupDescription(GroupInfo group);
        public abstract void RenameGroup(GroupInfo group, string newname);
        /// <summary>
        /// Unlike the string[] overload, this returns full membership records and takes groups and
        /// usernames to leave out of the result.
        /// </summary>
        public abstract MembershipUserCollection GetUsersInGroup(GroupInfo group, IEnumerable<GroupInfo> excludedGroups, IEnumerable<string> excludedUsers);
        public abstract MembershipUserCollection GetUsersInGroups(IEnumerable<GroupInfo> groups, IEnumerable<string> excludedUsers);
        /// <summary>
        /// Because it is internal, only this assembly or one granted internal access can override
        /// it. Groups reaches it by casting its IGroupProvider to GroupProvider.
        /// </summary>
        internal abstract IJSDPrincipal GetPrincipalInternal(IIdentity identity);
        public abstract int CountUsersInGroup(GroupInfo group);
    }
}
