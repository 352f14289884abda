/*
 * Serves group membership for the Windows accounts behind a request by asking Security.OSCommon
 * for a user's operating-system groups, and turns those groups into GroupInfo arrays or into a
 * principal that carries one GroupAuthorization per group. Initialize must run first: it stores
 * the required application name and passes the remaining settings to the base provider, and the
 * operations below begin with an IsInitialized check. GetGroupsForCurrentUser and IsUserInGroup
 * route through GetGroupsForUser, while GetPrincipalInternal calls OSCommon directly inside a
 * timing scope. The provider exposes no NetSqlAzMan connection.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Security;
using System.Security.Principal;
using System.Web.Security;
using System.Security.Permissions;
using System.Security.Authentication;
using RalmeNex.Diagnostics;
using RalmeNex.Diagnostics.Timing;
using RalmeNex.Security;
using RalmeNex.Security.Principal;
using RalmeNex.GlobalResources;
using NetSqlAzMan;
using NetSqlAzMan.Interfaces;

namespace RalmeNex.Providers
{
    public class WindowsGroupProvider : GroupProvider
    {
        /// <summary>
        /// Filled only by Initialize from the "applicationName" setting, so ApplicationName returns
        /// null until Initialize has run.
        /// </summary>
        private string _application;
        private string _name;

        #region AzMan properties
        public override NetSqlAzManConnection AzManConnection
        {
            // No NetSqlAzMan store backs this provider, so callers get null here rather than a
            // connection.
            get { return null; }
        }
        #endregion

        #region GroupProvider implementation

        protected override SystemConfigurationMode SupportedModeType
        {
            get
            {
                return SystemConfigurationMode.Firebird;
            }
        }
        

        public override string ApplicationName
        {
            get
            {
                return _application;
            }
        }


        public override void AddUserToGroup(string username, GroupInfo group)
        {
            // This guard opens the operations in this class, so any call made before Initialize
            // fails with a ProviderException naming the uninitialized state instead of going on
            // with a null application name.
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new NotImplementedException();
        }

        public override void AddUsersToGroups(string[] usernames, GroupInfo[] groups)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new NotImplementedException();
        }

        public override void CreateGroup(GroupInfo group)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new NotImplementedException();
        }

        public override bool DeleteGroup(GroupInfo group, bool throwOnPopulatedGroup)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new NotImplementedException();
        }

        public override string[] FindUsersInGroup(GroupInfo group, string usernameToMatch)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new NotImplementedException();
        }

        public override GroupInfo[] GetAllGroups()
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets the groups for user.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns></returns>
        public override GroupInfo[] GetGroupsForUser(string username)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            // Both null and empty user names are rejected with ArgumentNullException, so the
            // operating-system lookup never receives an empty account name.
            if (Utilities.IsNullOrEmpty(username))
            {
                throw new ArgumentNullException("username");
            }

            List<GroupInfo> lst = new List<GroupInfo>();
            // The groups come from the operating system through OSCommon, and the list it returns
            // replaces the one created just above before being copied into the array handed back.
            lst = Security.OSCommon.GetGroupsForUser(username);
            return lst.ToArray();
        }

        public override string[] GetUsersInGroup(GroupInfo group)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);


            throw new NotImplementedException();
        }

        public override bool IsUserInGroup(string username, GroupInfo group)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            // Arguments are checked in order (group, then the group's name, then the user name),
            // and each failure raises ArgumentNullException whose parameter name tells which one
            // was missing.
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            if (Utilities.IsNullOrEmpty(group.Name))
            {
                throw new ArgumentNullException("group.name");
            }
            if (Utilities.IsNullOrEmpty(username))
            {
                throw new ArgumentNullException("username");
            }

            if (!GroupExists(group))
            {
                throw new ProviderException(string.Format(ProviderErrors.ERR_GROUP_DOES_NOT_EXIST, group.ToString()));
            }

            // Membership is decided by fetching every group of the user and comparing each with
            // the requested group through GroupInfo.Equals; the first match returns true, and no
            // match returns false.
            GroupInfo[] userGroups = GetGroupsForUser(username);
            foreach (GroupInfo group2 in userGroups)
            {
                if (group.Equals(group2))
                {
                    return true;
                }
            }
            return false;
        }

        public override void RemoveUserFromGroup(string username, GroupInfo group)
        {
            if (!this.IsInitialized)
            {
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            }


            throw new NotImplementedException();
        }

        public override void RemoveUserFromAllGroups(string username)
        {
            if (!this.IsInitialized)
            {
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            }

            throw new NotImplementedException();
        }

        public override void RemoveUsersFromGroups(string[] usernames, GroupInfo[] groups)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new NotImplementedException();
        }

        public override bool GroupExists(GroupInfo group)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new NotImplementedException();
        }

        #endregion GroupProvider implementation

        public WindowsGroupProvider()
        {
        }

        /// <summary>
        /// Initializes the provider from its configuration.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="config"></param>
        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
            // The settings collection is checked before anything else, because every later step
            // reads from or edits it.
            if (config == null)
                throw new ArgumentNullException("config");

            // A missing provider name falls back to "WindowsGroupProvider", which is also the name
            // used in the missing-setting error below.
            if (String.IsNullOrEmpty(name))
                name = "WindowsGroupProvider";
            
            // Assign the provider a default description if one is not supplied 
            if (string.IsNullOrEmpty(config["description"]))
            {
                // The key is removed before adding because NameValueCollection.Add appends to an
                // existing key; an empty "description" entry would otherwise gain the default as a
                // second value instead of being replaced.
                config.Remove("description");
                config.Add("description", "Group Provider for Windows (readonly).");
            }

            // Get the Application Name
            _application = config["applicationName"];
            // Without an application name the provider cannot start; the error text is formatted
            // with the setting's key and the provider name.
            if (string.IsNullOrEmpty(_application))
            {
                throw new ProviderException(String.Format(ProviderErrors.ERR_REQUIRED_CONFIG_PARAM_MISSING, "applicationName", name));
            }

            // The application name has been stored in the field, so it is taken out of the
            // settings before the rest are passed on.
            config.Remove("applicationName");

            
            // The base initialization runs last, only after the checks above have passed, and it
            // receives the adjusted settings, including the default description.
            base.Initialize(name, config);
        }

        public override GroupInfo GetPrimaryGroupForUser(string username)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);


            throw new Exception("The method or operation is not implemented.");
        }

        public override bool SetPrimaryGroupForUser(string username, GroupInfo group)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new Exception("The method or operation is not implemented.");
        }

        public override GroupInfo[] GetGroupsForCurrentUser()
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            /////////////////////////////////////////////////////////////////////////////////
            // Get Current User Principle
            IJSDPrincipal principle = AuthNZ.GetCurrentPrincipal();
            // An absent principal or identity, an unauthenticated identity, or an empty name all
            // lead to the same outcome. For example, an anonymous request whose IsAuthenticated is
            // false gets a logged error and an empty array rather than an exception.
            if (principle == null || principle.Identity == null || principle.Identity.IsAuthenticated == false || principle.Identity.Name == String.Empty)
            {
                Log.Error(CommonErrors.SEC_NO_CURRENT_PRINCIPLE);
                return new GroupInfo[0]; // no principle to define groups with
            }
            /////////////////////////////////////////////////////////////////////////////////


            try
            {
                // The current user's groups are found by calling GetGroupsForUser with the
                // identity name, so that method's own checks apply here as well.
                return GetGroupsForUser(principle.Identity.Name);
            }
            catch (Exception ex)
            {
                // Any failure, including the argument checks inside GetGroupsForUser, comes back
                // as a general Exception that names the user and keeps the original error as its
                // inner exception.
                throw new Exception(String.Format("Unable to get groups for current user: [{0}].", principle.Identity.Name), ex);
            }
        }

        /// <summary>
        /// Not Implemented.
        /// </summary>
        /// <param name="group"></param>
        /// <param name="role"></param>
        public override void AddGroupToRole(GroupInfo group, string role)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            
            throw new NotImplementedException();
        }

        


        /// <summary>
        /// Not Implemented.
        /// </summary>
        /// <param name="group"></param>
        /// <param name="role"></param>
        /// <returns></returns>
        public override bool IsGroupInRole(GroupInfo group, string role)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            
            throw new NotImplementedException();
        }

        /// <summary>
        /// Not Implemented.
        /// </summary>
        /// <param name="group"></param>
        /// <param name="role"></param>
        public override void RemoveGroupFromRole(GroupInfo group, string role)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            
            throw new NotImplementedException();
        }

        public override void UpdateGroupDescription(GroupInfo group)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new NotImplementedException();
        }

        public override void RenameGroup(GroupInfo group, string newname)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new NotImplementedException();
        }

        /// <summary>
        /// Retrieves all the users in a specific group (excluding any groups/users explicitly excluded)
        /// </summary>
        /// <param name="group"></param>
        /// <param name="excludedGroups"></param>
        /// <param name="excludedUsers"></param>
        /// <returns></returns>
        public override MembershipUserCollection GetUsersInGroup(GroupInfo group, IEnumerable<GroupInfo> excludedGroups, IEnumerable<string> excludedUsers)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new NotImplementedException();
        }

        public override MembershipUserCollection GetUsersInGroups(IEnumerable<GroupInfo> groups, IEnumerable<string> excludedUsers)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new NotImplementedException();
        }

        internal override IJSDPrincipal GetPrincipalInternal(IIdentity identity)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            // No role names are added to this list, so the principal built below carries groups
            // but an empty role array.
            List<string> roles = new List<string>();
            List<GroupAuthorization> grpAuthList = new List<GroupAuthorization>();

            // The timing scope measures the lookup, with one mark after the operating-system query
            // and one after the groups are wrapped. The using block disposes of the scope even
            // when an exception leaves it early.
            using (TimingScope ts = TimingScope.Create("WindowsGroupProvider GetPrincipal"))
            {
                // The identity is checked only after the initialization guard, and inside the
                // timing scope, so a null identity still ends the timed block through disposal.
                if (identity == null)
                    throw new ArgumentNullException("identity");
                string username = identity.Name;

                List<GroupInfo> groupList = null;
                groupList = Security.OSCommon.GetGroupsForUser(username);
                ts.SetMark("Got User and Groups");

                // A null group list is treated like an empty one, and the user then receives a
                // principal with no group authorizations.
                if (groupList != null)
                {
                    foreach (GroupInfo grp in groupList)
                    {
                        // Each operating-system group becomes one GroupAuthorization, built from
                        // the group and a null second argument.
                        grpAuthList.Add(new GroupAuthorization(grp, null));
                    }
                }

                ts.SetMark("Group Authorizations loaded");
            } // using Diagnostics


            // The principal is built after the timing scope has closed, from the original
            // identity, the empty roles array and the group authorizations, and it is marked as
            // coming from the Windows source.
            return new WELROZOGenericPrincipal(identity, roles.ToArray(), grpAuthList, PrincipalSources.Windows);

        }

        /// <summary>
        /// Many of the GroupProviders do not define a group identity, thus
        /// the count of users would simply be the count of users added in the group
        /// on their end.
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>
        public override int CountUsersInGroup(GroupInfo group)
        {
            if (!this.IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new Exception("The method or operation is not implemented.");
        }
    }
}
