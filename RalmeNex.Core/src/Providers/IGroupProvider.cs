/*
 * Group management contract over a NetSqlAzManConnection for one application name. It covers
 * creating, renaming and deleting groups, adding and removing users, linking groups to roles, and
 * querying membership. Users are referred to by username strings and groups by GroupInfo.
 */
using System.Collections.Generic;
using System.Collections;
using System.Web.Security;

namespace RalmeNex.Providers
{
    public interface IGroupProvider
    {
        string ApplicationName
        {
            get;
        }

        NetSqlAzManConnection AzManConnection
        {
            get;
        }

        #region [ Group Maintenance ]
        void AddUserToGroup(string username, GroupInfo group);
        void AddUsersToGroups(string[] usernames, GroupInfo[] groups);
        void CreateGroup(GroupInfo group);
        bool DeleteGroup(GroupInfo group, bool throwOnPopulatedGroup);
        string[] FindUsersInGroup(GroupInfo group, string usernameToMatch);
        GroupInfo[] GetAllGroups();
        GroupInfo[] GetGroupsForUser(string username);
        GroupInfo[] GetGroupsForCurrentUser();
        string[] GetUsersInGroup(GroupInfo group);
        bool IsUserInGroup(string username, GroupInfo group);
        void RemoveUserFromGroup(string username, GroupInfo group);
        void RemoveUserFromAllGroups(string username);        
        void RemoveUsersFromGroups(string[] usernames, GroupInfo[] groups);
        bool GroupExists(GroupInfo group);
        /// <summary>
        /// Primary group is read and set apart from ordinary membership, and SetPrimaryGroupForUser
        /// reports its outcome as a bool.
        /// </summary>
        GroupInfo GetPrimaryGroupForUser(string username);
        bool SetPrimaryGroupForUser(string username, GroupInfo group);
        void AddGroupToRole(GroupInfo group, string role);
        void RemoveGroupFromRole(GroupInfo group, string role);
        bool IsGroupInRole(GroupInfo group, string role);
        void UpdateGroupDescription(GroupInfo group);
        void RenameGroup(GroupInfo group, string newname);
        /// <summary>
        /// Unlike the one-argument overload, which returns username strings, this overload returns
        /// MembershipUser objects and also takes groups and usernames to exclude.
        /// </summary>
        MembershipUserCollection GetUsersInGroup(GroupInfo group, IEnumerable<GroupInfo> excludedGroups, IEnumerable<string> excludedUsers);
        MembershipUserCollection GetUsersInGroups(IEnumerable<GroupInfo> groups, IEnumerable<string> excludedUsers);
        /// <summary>
        /// Returns only a count as an int, not the user list that GetUsersInGroup returns.
        /// </summary>
        int CountUsersInGroup(GroupInfo group);
        #endregion
    }
}
