using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using RalmeNex.Diagnostics;
using RalmeNex.Providers;
using NetSqlAzMan;
using NetSqlAzMan.Interfaces;

namespace RalmeNex.Security
{
    /// <summary>
    /// Allows the caller to quickly create a group authorization object.
    /// </summary>
    [Serializable]
    public class GroupAuthorization
    {
        private GroupInfo _groupname = null;
        private List<ISecurityAccess> _securityAccess = new List<ISecurityAccess>();

        /// <summary>
        /// Creates an object for putting group authorization information together.
        /// </summary>
        /// <param name="groupname">Name of the group authorization applies to.</param>
        /// <param name="securityaccess">List of specific authorization items.</param>
        /// <exception cref="ArgumentNullException" />
        public GroupAuthorization(GroupInfo groupname, IEnumerable<ISecurityAccess> securityaccess) {
            // The group must have a non-empty name. A null access list is accepted and gives a
            // group with no permissions.
            if (groupname == null || Utilities.IsNullOrEmpty(groupname.Name)) { throw new ArgumentNullException("groupname"); }
            _groupname = groupname;

            if (securityaccess != null) {
                _securityAccess.AddRange(securityaccess);
            }
        } // GroupAuthorization

        /// <summary>
        /// Gets the group name.
        /// </summary>
        public GroupInfo GroupName {
            get { return _groupname; }
        } // GroupName

        /// <summary>
        /// Gets whether the read-only user is in the specified role.
        /// </summary>
        /// <returns>True if the group is in the specified role; false otherwise.</returns>
        public bool IsInRole(string role) {
            if (Utilities.IsNullOrEmpty(role)) { return false; }
            return CheckAccess(role, AccessTypes.Role);
        } // IsInRole

        /// <summary>
        /// Gets whether the read-only user is to perform the specified task.
        /// </summary>
        /// <returns>True if the group can access the specified task; false otherwise.</returns>
        public bool CanPerformTask(string task) {
            if (Utilities.IsNullOrEmpty(task)) { return false; }
            return CheckAccess(task, AccessTypes.Task);
        } // CanPerformTask

        /// <summary>
        /// Gets whether the read-only user can perform the specific operation.
        /// </summary>
        /// <returns>True if the group can perform the specified operation; false otherwise.</returns>
        public bool CanPerformOperation(string operation) {
            if (Utilities.IsNullOrEmpty(operation)) { return false; }
            return CheckAccess(operation, AccessTypes.Operation);
        } // CanPerformOperation

        /// <summary>
        /// Checks whether a role, task, or operation is allowed or not.
        /// </summary>
        /// <param name="name">Name of the role, task, or operation.</param>
        /// <param name="accesstype">Type of access.</param>
        /// <returns>True if the item is allowed; false otherwise.</returns>
        public bool CheckAccess(string name, AccessTypes accesstype) {
            foreach (ISecurityAccess sa in _securityAccess) {
                if (sa.AccessType == accesstype) {
                    // Names match case-insensitively in the current culture. The first allowed
                    // match wins, and a denied entry does not block a later allowed one.
                    if (sa.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)) {
                        if ((sa.Access & AuthorizationAccess.Allowed) == AuthorizationAccess.Allowed) {
                            return true;
                        }
                    }
                }
            }

            return false;
        } // CheckAccess

        /// <summary>
        /// Gets the full list of security items.
        /// </summary>
        public List<ISecurityAccess> SecurityAccess {
            get { return _securityAccess; }
        } // SecurityAccess

        /// <summary>
        /// Unlike CheckAccess, this requires Access to equal Allowed exactly, so extra flag bits
        /// fail the check. The account id is compared against Key through Equals.
        /// </summary>
        public bool CanAccessAcount(int accountid) {
            return _securityAccess.FindIndex(delegate(ISecurityAccess sa) {
                    if (sa.AccessType == AccessTypes.Account
                        && sa.Access == AuthorizationAccess.Allowed
                        && sa.Key.Equals(accountid)) {
                        return true;
                    }
                    else {
                        return false;
                    }
                }) == -1 ? false : true;
        } // CanAccessAccount
    } // GroupAuthorization

    [Serializable]
    public class RoleCapabilityDescriptor {
        public RoleCapabilityDescriptor(string roleName) {
            RoleName = roleName;
            FromGroups = new List<GroupInfo>();
        } // RoleCapabilityDescriptor

        public string RoleName { get; private set; }
        public List<GroupInfo> FromGroups { get; private set; }
    } // class RoleCapabilityDescriptor

    [Serializable]
    public class TaskCapabilityDescriptor {
        public TaskCapabilityDescriptor(string taskName) {
            TaskName = taskName;
            FromRoles = new List<string>();
        } // TaskCapabilityDescriptor

        public string TaskName { get; private set; }
        public List<string> FromRoles { get; private set; }
    } // class TaskCapabilityDescriptor

    [Serializable]
    public class LocationAccessDescriptor {
        public LocationAccessDescriptor(int locId) {
            LocationId = locId;
            Groups = new List<GroupInfo>();
        } // LocationAccessDescriptor

        public int LocationId { get; private set; }
        public List<GroupInfo> Groups { get; private set; }
    } // class LocationAccessDescriptor

    [Serializable]
    public class AccountAccessDescriptor {
        public AccountAccessDescriptor(int accountId) {
            AccountId = accountId;
            LocationIds = new List<int>();
            Groups = new List<GroupInfo>();
        } // AccountAccessDescriptor

        public int AccountId { get; private set; }
        public List<int> LocationIds { get; private set; }
        public List<GroupInfo> Groups { get; private set; }
    } // class AccountAccessDescriptor

    /// <summary>
    /// Class containing common functions useful when calling into the OS.
    /// </summary>
    public static class OSCommon {

        /// <summary>
        /// Gets the group list of the specified user.
        /// </summary>
        /// <returns>List of group names;</returns>
        public static List<GroupInfo> GetGroupsForUser(string username) {
            // Returns null, not an empty list, when the user is not found in the chosen context.
            string domain = null;
            ContextType ctxType = getPrincipalContextType(ref username, out domain);
            List<GroupInfo> retval = null;
            using (PrincipalContext context = new PrincipalContext(ctxType, domain)) {
                UserPrincipal up = UserPrincipal.FindByIdentity(context, username);
                if (up != null) {
                    retval = getGroupsForUserPrincipal(up);
                }
            }
            return retval;
        } // GetGroupsForUser

        private static List<GroupInfo> getGroupsForUserPrincipal(UserPrincipal usr) {
            List<GroupInfo> groups = new List<GroupInfo>();
            PrincipalSearchResult<System.DirectoryServices.AccountManagement.Principal> results = null;
            if (usr != null) {
                results = usr.GetAuthorizationGroups();
            }
            if (results != null) {
                foreach (System.DirectoryServices.AccountManagement.Principal p in results) {
                    // Groups without a name are skipped. Every entry is created with the same
                    // false flag.
                    if (p.Name != null) groups.Add(new GroupInfo(p.Name, p.Description, false));
                }
            }
            return groups;
        } // getGroupsForUserPrincipal

        private static ContextType getPrincipalContextType(ref string userName, out string domain) {
            domain = null;
            ContextType ctxType = ContextType.Machine;
            // Throws NullReferenceException for a null userName.
            string[] splitName = userName.Split('\\');
            if (splitName.Length == 2) {
                domain = splitName[0];
                userName = splitName[1];
            }
            else {
                splitName = userName.Split('@');
                if (splitName.Length == 2) {
                    userName = splitName[0];
                    domain = splitName[1];
                }
            }
            if (!string.IsNullOrEmpty(domain)) ctxType = ContextType.Domain;
            return ctxType;
        } // getPricipalContextType
    } // class OSCommon
} // namespace RalmeNex.Security
