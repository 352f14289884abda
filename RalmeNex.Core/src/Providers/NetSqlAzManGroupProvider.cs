using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Linq;
using System.Security.Principal;
using System.Web.Configuration;
using System.Web.Security;
using NetSqlAzMan.Interfaces;
using RalmeNex.Configuration;
using RalmeNex.Diagnostics.Timing;
using RalmeNex.GlobalResources;
using RalmeNex.Security;
using RalmeNex.Security.Principal;

namespace RalmeNex.Providers
{
    /// <summary>
    /// Group provider over a NetSqlAzMan store (GroupsSection's default provider). A user's groups
    /// are the store groups (global) and application groups that list the user as a member; the
    /// principal's roles are the Role items that one of those groups is allowed. Configuration:
    /// applicationName and storeName name the store and application, connectionStringName the
    /// connection string of the storage. Like WindowsGroupProvider, it does not edit groups, and
    /// it answers only the lookups that a principal needs: the others throw NotImplementedException.
    /// </summary>
    public class NetSqlAzManGroupProvider : GroupProvider
    {
        private string _application;
        private string _store;
        private string _connectionString;

        protected override SystemConfigurationMode SupportedModeType
        {
            get { return SystemConfigurationMode.Framework; }
        }

        public override string ApplicationName
        {
            get { return _application; }
        }

        /// <summary>
        /// A new connection each time, so the store is read as it is now.
        /// </summary>
        public override NetSqlAzManConnection AzManConnection
        {
            get
            {
                // This throws before any connection is built if Initialize has not run.
                CheckInitialized();
                return new NetSqlAzManConnection(_connectionString, _store, _application);
            }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
                throw new ArgumentNullException("config");
            // With no name given, the provider falls back to its class name, which also appears in
            // the missing-parameter error.
            if (String.IsNullOrEmpty(name))
                name = "NetSqlAzManGroupProvider";

            _application = takeRequired(config, "applicationName", name);
            _store = takeRequired(config, "storeName", name);
            string connName = takeRequired(config, "connectionStringName", name);
            // A missing or empty connection string fails here, at initialization, rather than at
            // the first lookup.
            if (WebConfigurationManager.ConnectionStrings[connName] == null)
                throw new ProviderException(string.Format(CommonErrors.ERR_CONNECTION_STRING_NOT_FOUND, connName));
            _connectionString = WebConfigurationManager.ConnectionStrings[connName].ConnectionString;
            if (string.IsNullOrEmpty(_connectionString))
                throw new ProviderException(string.Format(CommonErrors.ERR_CONNECTION_STRING_EMPTY, connName));

            // This runs after the provider's own keys have been taken and removed.
            base.Initialize(name, config);
        }

        private static string takeRequired(NameValueCollection config, string key, string name)
        {
            string value = config[key];
            if (string.IsNullOrEmpty(value))
                throw new ProviderException(string.Format(ProviderErrors.ERR_REQUIRED_CONFIG_PARAM_MISSING, key, name));
            // Each key is removed once read, so the collection handed to base.Initialize keeps
            // only the keys this provider did not take.
            config.Remove(key);
            return value;
        }

        #region Group lookups

        /// <summary>
        /// Every store group (global) and every application group.
        /// </summary>
        protected GroupInfo[] _GetAllGroups(NetSqlAzManConnection connection)
        {
            // Store groups come first and are flagged global; application groups follow.
            List<GroupInfo> groups = connection.Store.GetStoreGroups().Select(g => new GroupInfo(g.Name, g.Description, true)).ToList();
            groups.AddRange(_GetAllApplicationGroups(connection));
            return groups.ToArray();
        }

        protected GroupInfo[] _GetAllApplicationGroups(NetSqlAzManConnection connection)
        {
            return connection.Application.GetApplicationGroups().Select(g => new GroupInfo(g.Name, g.Description, false)).ToArray();
        }

        public override GroupInfo[] GetGroupsForUser(string username)
        {
            CheckInitialized();
            // An empty name throws ArgumentNullException as well as a null one.
            if (Utilities.IsNullOrEmpty(username))
                throw new ArgumentNullException("username");

            NetSqlAzManConnection connection = AzManConnection;
            // No SIDs are passed, so membership is decided by the user name alone.
            string[] sids = new string[0];
            List<GroupInfo> groups = connection.Store.GetStoreGroups().Where(g => g.IsMember(username, sids))
                .Select(g => new GroupInfo(g.Name, g.Description, true)).ToList();
            groups.AddRange(connection.Application.GetApplicationGroups().Where(g => g.IsMember(username, sids))
                .Select(g => new GroupInfo(g.Name, g.Description, false)));
            return groups.ToArray();
        }

        #endregion

        /// <summary>
        /// The principal's groups are the user's groups; its roles are the Role items of the
        /// application that one of those groups is allowed (not denied).
        /// A user whom the store lists in none of its groups is unknown: no principal.
        /// </summary>
        internal override IJSDPrincipal GetPrincipalInternal(IIdentity identity)
        {
            CheckInitialized();
            if (identity == null)
                throw new ArgumentNullException("identity");

            List<string> claims = new List<string>();
            List<GroupAuthorization> groupauths = new List<GroupAuthorization>();
            // The timing scope covers both the group load and the walk over every Role item,
            // including an early return.
            using (TimingScope tscope = TimingScope.Create("NetSqlAzManGroupProvider GetPrincipal"))
            {
                GroupInfo[] groups = GetGroupsForUser(identity.Name);
                // A user in no group yields no principal, and the role items are then never read.
                if (groups.Length == 0)
                    return null;
                foreach (GroupInfo g in groups)
                    groupauths.Add(new GroupAuthorization(g, null));
                tscope.SetMark("Group Authorizations loaded");

                // This is a second, separate connection, because AzManConnection builds a new one
                // on every read.
                NetSqlAzManConnection connection = AzManConnection;
                List<ISecurityAccess> results = new List<ISecurityAccess>();
                foreach (IAzManItem role in connection.Application.GetItems(ItemType.Role))
                {
                    foreach (IAzManAuthorization auth in role.GetAuthorizations())
                    {
                        // Deny and Neutral grants are skipped, not subtracted. A role denied to
                        // one of the user's groups is still claimed if another of the user's
                        // groups is allowed it.
                        if (auth.AuthorizationType == AuthorizationType.Deny || auth.AuthorizationType == AuthorizationType.Neutral)
                            continue;
                        IAzManGroup group = null;
                        // Only grants to store groups and application groups are resolved. A grant
                        // to any other kind of SID leaves group null and is passed over below.
                        if (auth.SidWhereDefined == WhereDefined.Store)
                            group = connection.Store.GetStoreGroup(auth.SID);
                        else if (auth.SidWhereDefined == WhereDefined.Application)
                            group = connection.Application.GetApplicationGroup(auth.SID);
                        if (group == null)
                            continue;
                        // The global flag is true exactly when the group lives in the store, the
                        // same rule GetGroupsForUser uses. This is what lets the two GroupInfo
                        // values match.
                        GroupInfo gInfo = new GroupInfo(group.Name, group.Description, auth.SidWhereDefined == WhereDefined.Store);
                        // A role reaches the principal only when the group it was granted to
                        // matches one of the user's own group authorizations. A grant to any other
                        // group adds nothing.
                        GroupAuthorization gauth = groupauths.Find(ga => ga.GroupName.Equals(gInfo));
                        if (gauth != null)
                            GetGroupAuths(gauth, role, results, claims);
                    }
                }
            }
            return new WELROZOGenericPrincipal(identity, claims.ToArray(), groupauths, PrincipalSources.Database);
        }

        /// <summary>
        /// Grants the group the role item, and adds the role to the principal's claims.
        /// </summary>
        protected void GetGroupAuths(GroupAuthorization gauth, IAzManItem item, List<ISecurityAccess> results, List<string> claims)
        {
            SecurityAccess access = new SecurityAccess(item.Name, item.Name, AccessTypes.Role, AuthorizationAccess.Allowed);
            gauth.SecurityAccess.Add(access);
            results.Add(access);
            // A role allowed through two groups is added to each group's access list but appears
            // only once in the claims, in the order first met.
            if (!claims.Contains(item.Name))
                claims.Add(item.Name);
        }

        #region Group maintenance and the lookups no caller uses (not supported)

        public override GroupInfo[] GetAllGroups() { CheckInitialized(); throw new NotImplementedException(); }
        public override GroupInfo[] GetGroupsForCurrentUser() { CheckInitialized(); throw new NotImplementedException(); }
        public override bool GroupExists(GroupInfo group) { CheckInitialized(); throw new NotImplementedException(); }
        public override bool IsUserInGroup(string username, GroupInfo group) { CheckInitialized(); throw new NotImplementedException(); }
        public override void AddUserToGroup(string username, GroupInfo group) { CheckInitialized(); throw new NotImplementedException(); }
        public override void AddUsersToGroups(string[] usernames, GroupInfo[] groups) { CheckInitialized(); throw new NotImplementedException(); }
        public override void CreateGroup(GroupInfo group) { CheckInitialized(); throw new NotImplementedException(); }
        public override bool DeleteGroup(GroupInfo group, bool throwOnPopulatedGroup) { CheckInitialized(); throw new NotImplementedException(); }
        public override string[] FindUsersInGroup(GroupInfo group, string usernameToMatch) { CheckInitialized(); throw new NotImplementedException(); }
        public override string[] GetUsersInGroup(GroupInfo group) { CheckInitialized(); throw new NotImplementedException(); }
        public override void RemoveUserFromGroup(string username, GroupInfo group) { CheckInitialized(); throw new NotImplementedException(); }
        public override void RemoveUserFromAllGroups(string username) { CheckInitialized(); throw new NotImplementedException(); }
        public override void RemoveUsersFromGroups(string[] usernames, GroupInfo[] groups) { CheckInitialized(); throw new NotImplementedException(); }
        public override GroupInfo GetPrimaryGroupForUser(string username) { CheckInitialized(); throw new NotImplementedException(); }
        public override bool SetPrimaryGroupForUser(string username, GroupInfo group) { CheckInitialized(); throw new NotImplementedException(); }
        public override void AddGroupToRole(GroupInfo group, string role) { CheckInitialized(); throw new NotImplementedException(); }
        public override void RemoveGroupFromRole(GroupInfo group, string role) { CheckInitialized(); throw new NotImplementedException(); }
        public override bool IsGroupInRole(GroupInfo group, string role) { CheckInitialized(); throw new NotImplementedException(); }
        public override void UpdateGroupDescription(GroupInfo group) { CheckInitialized(); throw new NotImplementedException(); }
        public override void RenameGroup(GroupInfo group, string newname) { CheckInitialized(); throw new NotImplementedException(); }
        public override MembershipUserCollection GetUsersInGroup(GroupInfo group, IEnumerable<GroupInfo> excludedGroups, IEnumerable<string> excludedUsers) { CheckInitialized(); throw new NotImplementedException(); }
        public override MembershipUserCollection GetUsersInGroups(IEnumerable<GroupInfo> groups, IEnumerable<string> excludedUsers) { CheckInitialized(); throw new NotImplementedException(); }
        public override int CountUsersInGroup(GroupInfo group) { CheckInitialized(); throw new NotImplementedException(); }

        #endregion
    }
}
