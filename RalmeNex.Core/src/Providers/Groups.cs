/*
 * Static entry point for group management. Each call is timed and passed to the default
 * GroupProvider named in the system.web/Groups configuration section, which is read once when the
 * type is first used. Providers are created lazily, under a lock, on the first access to Provider
 * or Providers, and only when the section has enabled set; the cookie and cache settings are read
 * straight from the section without that check. Adds, removals, group creation, description
 * updates and role grants write audit records after the provider call returns. Each record names
 * the acting user from the thread's principal when it is an IJSDPrincipal. Lookups, DeleteGroup,
 * RenameGroup and SetPrimaryGroupForUser are only timed.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Security;
using System.Web.Configuration;
using System.Configuration.Provider;
using NetSqlAzMan;
using RalmeNex.Auditing;
using RalmeNex.Diagnostics;
using RalmeNex.Diagnostics.Timing;
using RalmeNex.GlobalResources;
using RalmeNex.Security;

namespace RalmeNex.Providers
{
    public static class Groups
    {
        /// <summary>
        /// Assigned once by the static constructor and never reassigned. Every config-backed
        /// property and the default provider name read from it.
        /// </summary>
        private static GroupsSection _config = null;
        /// <summary>
        /// Null until the first successful LoadProviders, and read without the lock on the fast
        /// path.
        /// </summary>
        private static WELROZOProviderCollection<GroupProvider> _providers = null;
        /// <summary>
        /// Guards only provider loading; no other member of this class takes a lock.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Passed unchanged to every TimingScope this class opens.
        /// </summary>
        private static ThreadGlobalScopeOption _tsOption = ThreadGlobalScopeOption.New;
        /// <summary>
        /// One auditor shared by all threads and calls. It is created during type initialization,
        /// before the static constructor body runs.
        /// </summary>
        private static IAuditor<System.Data.Common.DbConnection> auditor = Auditor<System.Data.Common.DbConnection>.CreateAuditor();

        /// <summary>
        /// If the section is missing, the ProviderException escapes type initialization and the
        /// runtime wraps it in TypeInitializationException. Every later use of Groups then fails
        /// the same way for the life of the app domain.
        /// </summary>
        static Groups()
        {
            _config = (GroupsSection)WebConfigurationManager.GetSection("system.web/Groups");

            // make sure the configuration exists
            if (_config == null)
            {
                throw new ProviderException(
                    string.Format(ProviderErrors.ERR_PROVIDER_SECTION_NOT_DEFINED, "Groups"));
            }
        }


        /// <summary>
        /// Retrieves the default data provider specified in the system configuration file (web.config)
        /// </summary>
        public static IGroupProvider Provider
        {
            // Goes through Providers so loading happens first. LoadProviders has already rejected
            // a default name with no matching entry, so after a successful load this lookup finds
            // one.
            get { return Providers[_config.DefaultProvider]; }
        }

        /// <summary>
        /// Retrieves a collection of all configured data providers specified in the system configuration file (web.config)
        /// </summary>
        public static WELROZOProviderCollection<GroupProvider> Providers
        {
            get
            {
                // Called on every access; after the first successful load it costs only a null
                // check.
                LoadProviders();
                return _providers;
            }
        }

        public static NetSqlAzManConnection AzManConnection
        {
            // Resolves through Provider, so reading it can trigger provider loading and the
            // enabled check.
            get { return Provider.AzManConnection; }
        }

        /// <summary>
        /// Add the given users to the given groups.
        /// </summary>
        public static void AddUsersToGroups(string[] usernames, GroupInfo[] groups)
        {
            // The provider call comes first, so if it throws, nothing is audited. Otherwise the
            // loop writes one Success record per user and group pair: 2 usernames and 3 groups
            // give 6 records. Null or empty arrays still reach the provider but produce no
            // records.
            using (TimingScope tscope = TimingScope.Create("Groups.AddUsersToGroups", _tsOption))
            {
                // Audit data
                Provider.AddUsersToGroups(usernames, groups);
                if (usernames != null && usernames.Length > 0 && 
                    groups != null && groups.Length > 0)
                {
                    // Read once for the whole loop. When the thread principal is not an
                    // IJSDPrincipal, the actor name is recorded as an empty string.
                    IJSDPrincipal user = Thread.CurrentPrincipal as IJSDPrincipal;

                    foreach (string username in usernames)
                    {
                        foreach (GroupInfo g in groups)
                        {
                            AuditInfo ai = new AuditInfo(true,
                                "Groups",
                                g.ToString(),
                                g.ToString(),
                                String.Empty,
                                "Security",
                                "AddUserToGroup",
                                String.Empty,
                                user == null ? String.Empty : user.Identity.Name,
                                "Success",
                                String.Format("User [{0}] added to group [{1}] succeeded.", username, g.ToString()),
                                String.Empty);
                            auditor.Audit(ai);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Add the given user to the given group.
        /// </summary>
        public static void AddUserToGroup(string username, GroupInfo group)
        {
            // The audit record is written only after the provider returns. group must not be null,
            // since its ToString fills the record's object fields and message.
            using (TimingScope tscope = TimingScope.Create("Groups.AddUserToGroup", _tsOption))
            {
                // Audit data
                Provider.AddUserToGroup(username, group);

                IJSDPrincipal user = Thread.CurrentPrincipal as IJSDPrincipal;
                AuditInfo ai = new AuditInfo(true,
                    "Groups",
                    group.ToString(),
                    group.ToString(),
                    String.Empty,
                    "Security",
                    "AddUserToGroup",
                    String.Empty,
                    user == null ? String.Empty : user.Identity.Name,
                    "Success",
                    String.Format("User [{0}] added to group [{1}] succeeded.", username, group.ToString()),
                    String.Empty);
                auditor.Audit(ai);
            }
        }

        /// <summary>
        /// Add the given users to the given groups.
        /// </summary>
        public static void AddUsersToGroup(string[] usernames, GroupInfo[] groups)
        {
            // Same provider call and per-pair auditing as AddUsersToGroups; only the timing label
            // differs.
            using (TimingScope tscope = TimingScope.Create("Groups.AddUsersToGroup", _tsOption))
            {
                // Audit data
                Provider.AddUsersToGroups(usernames, groups);
                if (usernames != null && usernames.Length > 0 &&
                    groups != null && groups.Length > 0)
                {
                    IJSDPrincipal user = Thread.CurrentPrincipal as IJSDPrincipal;

                    foreach (string username in usernames)
                    {
                        foreach (GroupInfo g in groups)
                        {
                            AuditInfo ai = new AuditInfo(true,
                                "Groups",
                                g.ToString(),
                                g.ToString(),
                                String.Empty,
                                "Security",
                                "AddUserToGroup",
                                String.Empty,
                                user == null ? String.Empty : user.Identity.Name,
                                "Success",
                                String.Format("User [{0}] added to group [{1}] succeeded.", username, g.ToString()),
                                String.Empty);
                            auditor.Audit(ai);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Create a new group.
        /// </summary>
        public static void CreateGroup(GroupInfo group)
        {
            // The record is written only once the provider has created the group without throwing.
            using (TimingScope tscope = TimingScope.Create("Groups.CreateGroup", _tsOption))
            {
                // Audit data
                Provider.CreateGroup(group);

               IJSDPrincipal user = Thread.CurrentPrincipal as IJSDPrincipal;
                AuditInfo ai = new AuditInfo(true,
                    "Groups",
                    group.ToString(),
                    group.ToString(),
                    String.Empty,
                    "Security",
                    "CreateGroup",
                    String.Empty,
                    user == null ? String.Empty : user.Identity.Name,
                    "Success",
                    String.Format("Create group [{0}] succeeded.", group.ToString()),
                    String.Empty);
                auditor.Audit(ai);
            }
        }

        /// <summary>
        /// Passes the provider's result straight back; no audit record is written for deletions.
        /// </summary>
        public static bool DeleteGroup(GroupInfo group, bool throwOnPopulatedGroup)
        {
            using (TimingScope tscope = TimingScope.Create("Groups.DeleteGroup", _tsOption))
            {
                return Provider.DeleteGroup(group, throwOnPopulatedGroup);
            }
        }

        public static string[] FindUsersInGroup(GroupInfo group, string usernameToMatch)
        {
            using (TimingScope tscope = TimingScope.Create("Groups.FindUsersInGroup", _tsOption))
            {
                return Provider.FindUsersInGroup(group, usernameToMatch);
            }
        }

        /// <summary>
        /// This and the neighbouring lookups are plain timed pass-throughs whose results come
        /// unchanged from the default provider.
        /// </summary>
        public static GroupInfo[] GetAllGroups()
        {
            using (TimingScope tscope = TimingScope.Create("Groups.GetAllGroups", _tsOption))
            {
                return Provider.GetAllGroups();
            }
        }

        public static GroupInfo[] GetGroupsForUser(string username)
        {
            using (TimingScope tscope = TimingScope.Create("Groups.GetGroupsForUser", _tsOption))
            {
                return Provider.GetGroupsForUser(username);
            }
        }

        public static string[] GetUsersInGroup(GroupInfo group)
        {
            using (TimingScope tscope = TimingScope.Create("Groups.GetUsersInGroup", _tsOption))
            {
                return Provider.GetUsersInGroup(group);
            }
        }

        public static bool IsUserInGroup(string username, GroupInfo group)
        {
            using (TimingScope tscope = TimingScope.Create("Groups.IsUserInGroup", _tsOption))
            {
                return Provider.IsUserInGroup(username, group);
            }
        }

        /// <summary>
        /// Remove the given user from the given group.
        /// </summary>
        public static void RemoveUserFromGroup(string username, GroupInfo group)
        {
            // Audited after the provider returns, with the same actor lookup as the add methods.
            using (TimingScope tscope = TimingScope.Create("Groups.RemoveUserFromGroup", _tsOption))
            {
                // Audit data
                Provider.RemoveUserFromGroup(username, group);

                IJSDPrincipal user = Thread.CurrentPrincipal as IJSDPrincipal;
                AuditInfo ai = new AuditInfo(true,
                    "Groups",
                    group.ToString(),
                    group.ToString(),
                    String.Empty,
                    "Security",
                    "RemoveUserFromGroup",
                    String.Empty,
                    user == null ? String.Empty : user.Identity.Name,
                    "Success",
                    String.Format("User [{0}] removed from group [{1}] succeeded.", username, group.ToString()),
                    String.Empty);
                auditor.Audit(ai);
            }
        }

        /// <summary>
        /// Remove the given user from all groups.
        /// </summary>
        public static void RemoveUserFromAllGroups(string username)
        {
            // Writes a single record with the literal ALL_GROUPS in place of group names. The
            // record therefore does not list which groups the user actually left.
            using (TimingScope tscope = TimingScope.Create("Groups.RemoveUserFromAllGroups", _tsOption))
            {
                // Audit data
                Provider.RemoveUserFromAllGroups(username);

                IJSDPrincipal user = Thread.CurrentPrincipal as IJSDPrincipal;
                AuditInfo ai = new AuditInfo(true,
                    "Groups",
                    "ALL_GROUPS",
                    "ALL_GROUPS",
                    String.Empty,
                    "Security",
                    "RemoveUserFromAllGroups",
                    String.Empty,
                    user == null ? String.Empty : user.Identity.Name,
                    "Success",
                    String.Format("User [{0}] removed from group [{1}] succeeded.", username, "ALL_GROUPS"),
                    String.Empty);
                auditor.Audit(ai);
            }
        }

        /// <summary>
        /// Remove the given users from the given groups.
        /// </summary>
        public static void RemoveUsersFromGroups(string[] usernames, GroupInfo[] groups)
        {
            // Records use the action name RemoveUserToGroup and the timing label
            // Groups.RemoveUsersFromGroup, so searches over audits or timings must use those
            // strings. One record is written per user and group pair, and none for null or empty
            // arrays.
            using (TimingScope tscope = TimingScope.Create("Groups.RemoveUsersFromGroup", _tsOption))
            {
                // Audit data
                Provider.RemoveUsersFromGroups(usernames, groups);
                if (usernames != null && usernames.Length > 0 &&
                    groups != null && groups.Length > 0)
                {
                    IJSDPrincipal user = Thread.CurrentPrincipal as IJSDPrincipal;

                    foreach (string username in usernames)
                    {
                        foreach (GroupInfo g in groups)
                        {
                            AuditInfo ai = new AuditInfo(true,
                                "Groups",
                                g.ToString(),
                                g.ToString(),
                                String.Empty,
                                "Security",
                                "RemoveUserToGroup",
                                String.Empty,
                                user == null ? String.Empty : user.Identity.Name,
                                "Success",
                                String.Format("User [{0}] removed from group [{1}] succeeded.", username, g.ToString()),
                                String.Empty);
                            auditor.Audit(ai);
                        }
                    }
                }
            }
        }

        public static bool GroupExists(GroupInfo group)
        {
            using (TimingScope tscope = TimingScope.Create("Groups.GroupExists", _tsOption))
            {
                return Provider.GroupExists(group);
            }
        }

        public static GroupInfo GetPrimaryGroupForUser(string username)
        {
            using (TimingScope tscope = TimingScope.Create("Groups.GetPrimaryGroupForUser", _tsOption))
            {
                return Provider.GetPrimaryGroupForUser(username);
            }
        }

        /// <summary>
        /// Not audited, unlike the membership changes; the provider's bool result is returned as
        /// is.
        /// </summary>
        public static bool SetPrimaryGroupForUser(string username, GroupInfo group)
        {
            using (TimingScope tscope = TimingScope.Create("Groups.SetPrimaryGroupForUser", _tsOption))
            {
                return Provider.SetPrimaryGroupForUser(username, group);
            }
        }

        /// <summary>
        /// Takes no argument; which user counts as current is decided inside the provider.
        /// </summary>
        public static GroupInfo[] GetGroupsForCurrentUser()
        {
            using (TimingScope tscope = TimingScope.Create("Groups.GetGroupsForCurrentUser", _tsOption))
            {
                return Provider.GetGroupsForCurrentUser();
            }
        }

        /// <summary>
        /// Add the given group to the given role.
        /// </summary>
        public static void AddGroupToRole(GroupInfo group, string role)
        {
            // The record's object fields hold the group; the role name appears only in the message
            // text.
            using (TimingScope tscope = TimingScope.Create("Groups.AddGroupToRole", _tsOption))
            {
                // Audit data
                Provider.AddGroupToRole(group, role);

                IJSDPrincipal user = Thread.CurrentPrincipal as IJSDPrincipal;
                AuditInfo ai = new AuditInfo(true,
                    "Groups",
                    group.ToString(),
                    group.ToString(),
                    String.Empty,
                    "Security",
                    "AddGroupToRole",
                    String.Empty,
                    user == null ? String.Empty : user.Identity.Name,
                    "Success",
                    String.Format("Group [{0}] added to role [{1}] succeeded.", group.ToString(), role),
                    String.Empty);
                auditor.Audit(ai);
            }
        }

        /// <summary>
        /// Remove the given group from the given role.
        /// </summary>
        public static void RemoveGroupFromRole(GroupInfo group, string role)
        {
            using (TimingScope tscope = TimingScope.Create("Groups.RemoveGroupFromRole", _tsOption))
            {
                // Audit data
                Provider.RemoveGroupFromRole(group, role);

                IJSDPrincipal user = Thread.CurrentPrincipal as IJSDPrincipal;
                // As with AddGroupToRole, the record is written only after the provider returns,
                // and the role appears only in the message.
                AuditInfo ai = new AuditInfo(true,
                    "Groups",
                    group.ToString(),
                    group.ToString(),
                    String.Empty,
                    "Security",
                    "RemoveGroupFromRole",
                    String.Empty,
                    user == null ? String.Empty : user.Identity.Name,
                    "Success",
                    String.Format("Group [{0}] removed from role [{1}] succeeded.", group.ToString(), role),
                    String.Empty);
                auditor.Audit(ai);
            }
        }

        public static bool IsGroupInRole(GroupInfo group, string role)
        {
            using (TimingScope tscope = TimingScope.Create("Groups.IsGroupInRole", _tsOption))
            {
                return Provider.IsGroupInRole(group, role);
            }
        }

        /// <summary>
        /// The message quotes group.Description as passed in, which is the value the provider was
        /// asked to store.
        /// </summary>
        public static void UpdateGroupDescription(GroupInfo group)
        {
            using (TimingScope tscope = TimingScope.Create("Groups.UpdateGroupDescription", _tsOption))
            {
                // Audit data
                Provider.UpdateGroupDescription(group);

                IJSDPrincipal user = Thread.CurrentPrincipal as IJSDPrincipal;
                AuditInfo ai = new AuditInfo(true,
                    "Groups",
                    group.ToString(),
                    group.ToString(),
                    String.Empty,
                    "Security",
                    "UpdateGroupDescription",
                    String.Empty,
                    user == null ? String.Empty : user.Identity.Name,
                    "Success",
                    String.Format("Group [{0}] description updated to [{1}] succeeded.", group.ToString(), group.Description),
                    String.Empty);
                auditor.Audit(ai);
            }
        }

        public static MembershipUserCollection GetUsersInGroup(GroupInfo group,
            IEnumerable<GroupInfo> excludedGroups, IEnumerable<string> excludedUsers)
        {
            // Shares its timing label with the string[] overload, so timings for both overloads
            // appear under one name.
            using (TimingScope tscope = TimingScope.Create("Groups.GetUsersInGroup", _tsOption))
            {
                return Provider.GetUsersInGroup(group, excludedGroups, excludedUsers);
            }
        }

        public static MembershipUserCollection GetUsersInGroups(IEnumerable<GroupInfo> groups,
            IEnumerable<string> excludedUsers)
        {
            // Timed under the label Groups.GetUsersForGroups, not the method's own name.
            using (TimingScope tscope = TimingScope.Create("Groups.GetUsersForGroups", _tsOption))
            {
                return Provider.GetUsersInGroups(groups, excludedUsers);
            }
        }

        /// <summary>
        /// Has no timing scope of its own. It fetches every role from System.Web.Security.Roles and
        /// makes one IsGroupInRole provider call per role, so 10 roles mean 10 timed checks. The
        /// list keeps the order GetAllRoles returned and is empty when no role matches.
        /// </summary>
        public static List<string> GetRolesForGroup(GroupInfo group)
        {
            string[] roles = System.Web.Security.Roles.GetAllRoles();
            List<string> groupRoles = new List<string>();

            foreach (string s in roles)
            {
                if (IsGroupInRole(group, s))
                    groupRoles.Add(s);
            }
            return groupRoles;
        }

        internal static IJSDPrincipal GetPrincipalInternal(IIdentity identity)
        {
            using (TimingScope tscope = TimingScope.Create("Groups.GetPrincipalInternal", _tsOption))
            {
                // Casts to GroupProvider to reach its internal GetPrincipalInternal. Providers
                // holds GroupProvider instances, so the cast matches any loaded provider.
                GroupProvider p = (GroupProvider)Provider;
                // Returns null rather than throwing when no provider instance is obtained.
                if (p != null)
                {
                    return p.GetPrincipalInternal(identity);
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Rename the specified group to newName
        /// </summary>
        /// <param name="group">Group containing the name to update</param>
        /// <param name="newName">Name for the group</param>
        public static void RenameGroup(GroupInfo group, string newName)
        {
            // Not audited; the rename is timed and passed to the provider only.
            using (TimingScope tscope = TimingScope.Create("Groups.RenameGroup", _tsOption))
            {
                Provider.RenameGroup(group, newName);
            }
        }

        public static int CountUsersInGroup(GroupInfo group)
        {
            using (TimingScope tscope = TimingScope.Create("Groups.CountUsersInGroup", _tsOption))
            {
                return Provider.CountUsersInGroup(group);
            }
        }

        #region ASP.NET 2.0 GROUP PROPERTIES
		/// <summary>
		/// These settings read _config directly and skip LoadProviders, so they return values even
		/// when enabled is false.
		/// </summary>
		public static bool CacheGroupsInCookie
		{
			get { return _config.CacheGroupsInCookie; }
		}

		public static string CookieName
		{
			get { return _config.CookieName; }
		}

		public static string CookiePath
		{
			get { return _config.CookiePath; }
		}

		public static CookieProtection CookieProtectionValue
		{
			// Returns the value parsed by the section's enum converter, which defaults to All.
			get { return _config.CookieProtection; }
		}

		public static bool CookieRequireSSL
		{
			get { return _config.CookieRequireSSL; }
		}

		public static bool CookieSlidingExpiration
		{
			get { return _config.CookieSlidingExpiration; }
		}

		public static int CookieTimeout
		{
			// Converts the configured TimeSpan to whole minutes, dropping any fraction. The
			// 30-minute default gives 30, and 90 seconds would give 1.
			get { return (int)_config.CookieTimeout.TotalMinutes; }
		}

		public static bool CreatePersistentCookie
		{
			get { return _config.CreatePersistentCookie; }
		}

		public static string Domain
		{
			get { return _config.Domain; }
		}

		public static bool Enabled
		{
			// Also read by CheckEnabled, so this one setting gates provider loading.
			get { return _config.Enabled; }
		}

		public static int MaxCachedResults
		{
			// Passed through as configured; the section enforces no range on it.
			get { return _config.MaxCachedResults; }
		}
        #endregion

        // make sure the data provider features are enabled by the configuration file
        // load the data providers specified in the configuration file
        private static void LoadProviders()
        {
            // Fast path without the lock once a load has succeeded.
            if (_providers == null)
            {
                lock (_lock)
                {
                    // Checked again under the lock because another thread may have finished
                    // loading while this one waited. CheckEnabled then runs before any provider is
                    // built, so while enabled is false every access throws there and _providers
                    // stays null.
                    if (_providers == null)
                    {
                        // make sure the data provider has been enabled in the configuration file
                        CheckEnabled();

                        // The collection is filled and checked in a local first, and _providers is
                        // assigned only once it is complete, so other threads never see a partial
                        // collection and a failed check runs again on the next call.
                        WELROZOProviderCollection<GroupProvider> providers = new WELROZOProviderCollection<GroupProvider>();
                        // Builds every provider listed under providers, requiring each one to be a
                        // GroupProvider.
                        ProvidersHelper.InstantiateProviders(_config.Providers, providers, typeof(GroupProvider));
                        // A defaultProvider name with no matching entry fails the whole load, even
                        // if other providers were built.
                        if (providers[_config.DefaultProvider] == null)
                            throw new ProviderException(
                            string.Format(ProviderErrors.ERR_DEFAULT_PROVIDER_UNAVAILABLE, "Group"));
                        _providers = providers;
                    }
                }
            }
        }

        // make sure the data provider features are supported
        private static void CheckEnabled()
        {
            // Enabled comes from the section's enabled attribute, which defaults to false.
            if (!Enabled)
                throw new ProviderException(
                    string.Format(ProviderErrors.ERR_PROVIDER_NOT_ENABLED, "Groups"));
        }
    }
}
