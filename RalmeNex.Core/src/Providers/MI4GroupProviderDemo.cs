/*
 * Provides group lookups for the MI4 configuration mode, where group membership is not managed.
 * The only working reads list rows of the Groups table or build a user's principal from location
 * rows and role data. Most membership and group-editing methods check that the provider is
 * initialized and then throw, while CreateGroup and IsUserInGroup return quietly after debug
 * logging. Initialize must run first, because the other public methods refuse to work before
 * initialization. The group reads run outside any ambient transaction and turn each row into a
 * GroupInfo through hydrateGroupInfo, and GetGroupsForCurrentUser passes the current principal's
 * name on to GetGroupsForUser.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Collections.Specialized;
using System.Web.Security;
using log4net;
using System.Text;
using System.Data.Common;
using System.Transactions;
using RalmeNex.Security;
using GlobalResources = RalmeNex.GlobalResources;
using System.Data;
using System.Web.Configuration;
using System.Security.Principal;
using RalmeNex.Security.Principal;

namespace RalmeNex.Providers
{
    public class MI4GroupProviderDemo : GroupProvider
    {
        protected override SystemConfigurationMode SupportedModeType
        {
            get { return SystemConfigurationMode.MI4; }
        }

        /// <summary>
        /// Message logged by the methods that do nothing in MI4.
        /// </summary>
        private static string _NOT_IMPLEMENTED_ = "MI4 doesn't use Groups, this method call is a NOOP.";

        #region Private Members
        /// <summary>
        /// Holds the resolved connection string; Initialize throws rather than leave it null or
        /// empty.
        /// </summary>
        private string _connectionString = null;
        /// <summary>
        /// Set from the required applicationName setting in Initialize and returned by
        /// ApplicationName; it stays null until then.
        /// </summary>
        private string _application = null;

        private class User
        {
            private string _userName;
            public string UserName
            {
                get { return _userName; }
                set { _userName = value; }
            }

            private string _description;
            public string Description
            {
                get { return _description; }
                set { _description = value; }
            }

            private string _group;
            public string Group
            {
                get { return _group; }
                set { _group = value; }
            }
        }
        #endregion
        #region Overrides

        public override string ApplicationName
        {
            get { return _application; }
        }

        /// <summary>
        /// Throws whenever it is read, before and after initialization alike.
        /// </summary>
        public override NetSqlAzManConnection AzManConnection
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        /// <summary>
        /// Like the similar methods below, this throws ProviderException before initialization and
        /// a plain Exception afterwards, so every call fails.
        /// </summary>
        public override void AddUserToGroup(string username, GroupInfo group)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new Exception("The method or operation is not implemented.");
        }

        public override void AddUsersToGroups(string[] usernames, GroupInfo[] groups)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns without storing the group; the only effects are the initialization check and
        /// debug logging.
        /// </summary>
        public override void CreateGroup(GroupInfo group)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug(GlobalResources.Logging.LOG_METHOD_START);
            }

            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            if (Log.IsDebugEnabled)
            {
                Log.Debug(_NOT_IMPLEMENTED_);
            }
        }

        public override bool DeleteGroup(GroupInfo group, bool throwOnPopulatedGroup)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            
            throw new Exception("The method or operation is not implemented.");
        }

        public override string[] FindUsersInGroup(GroupInfo group, string usernameToMatch)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns every row of Groups as a GroupInfo, in the order the database yields them. An
        /// empty table gives an empty array, not null.
        /// </summary>
        public override GroupInfo[] GetAllGroups()
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug(GlobalResources.Logging.LOG_METHOD_START);
            }

            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            List<GroupInfo> retList = new List<GroupInfo>();
            
            // Suppress keeps this read out of any ambient transaction, so it neither enlists in
            // the caller's transaction nor depends on its outcome.
            using (TransactionScope tx = new TransactionScope(TransactionScopeOption.Suppress))
            {
                bool opened = false;
                // DataConnection and OpenConnection come from the base class. The finally block
                // closes the connection only when OpenConnection returned true, and otherwise
                // leaves it in the state it had.
                DbConnection conn = DataConnection;
                try
                {
                    // open connection
                    opened = OpenConnection(conn);
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sText = new StringBuilder();
                        // With NOLOCK, SQL Server reads without waiting on writers' locks, so
                        // uncommitted rows may be returned.
                        sText.Append("SELECT * FROM Groups with (NOLOCK)");

                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = sText.ToString();
                        using (DbDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.HasRows)
                            {
                                while (rdr.Read())
                                {
                                    retList.Add(hydrateGroupInfo(rdr));
                                }
                            }
                        }
                    }
                    // Complete is reached only when the read succeeds; an exception skips it, and
                    // the finally block still runs.
                    tx.Complete();
                }
                finally
                {
                    if (opened)
                        CloseConnection(conn);
                }
            }

            if (Log.IsDebugEnabled)
            {
                Log.Debug(GlobalResources.Logging.LOG_METHOD_STOP);
            }

            return retList.ToArray();
        }

        public override GroupInfo[] GetGroupsForUser(string username)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug(GlobalResources.Logging.LOG_METHOD_START);
            }

            CheckInitialized();
            List<GroupInfo> retList = new List<GroupInfo>();
            using (TransactionScope tx = new TransactionScope(TransactionScopeOption.Suppress))
            {
                bool opened = false;
                DbConnection conn = DataConnection;
                try
                {
                    // open connection
                    opened = OpenConnection(conn);
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sText = new StringBuilder();
                        sText.Append("SELECT g.* FROM Users u, Groups g with (NOLOCK) ");
                        sText.Append("where u.UserName = @name");
                        
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = sText.ToString();
                        // MI4.AddParameter sends the name as AnsiString with Size 256, or with the
                        // name's length when that exceeds 1024, and turns a null username into
                        // DBNull.
                        MI4.AddParameter(cmd, "@name", username);
                        using (DbDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.HasRows)
                            {
                                while (rdr.Read())
                                {
                                    retList.Add(hydrateGroupInfo(rdr));
                                }
                            }
                        }
                    }
                    tx.Complete();
                }
                finally
                {
                    if (opened)
                        CloseConnection(conn);
                }
            }

            if (Log.IsDebugEnabled)
            {
                Log.Debug(GlobalResources.Logging.LOG_METHOD_STOP);
            }

            return retList.ToArray();
        }
        
        /// <summary>
        /// Returns an empty array instead of throwing when there is no principal, when it is not
        /// authenticated, or when its name is empty. Each of these cases is logged as an error.
        /// </summary>
        public override GroupInfo[] GetGroupsForCurrentUser()
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug(GlobalResources.Logging.LOG_METHOD_START);
            }

            CheckInitialized();
            IJSDPrincipal principal = AuthNZ.GetCurrentPrincipal();

            // Short-circuit evaluation matters here: Identity.Name is read only once Identity is
            // known to be non-null and authenticated.
            if ((principal == null) ||
                (!(principal.Identity != null && principal.Identity.IsAuthenticated)) ||
                (principal.Identity.Name == string.Empty))
            {
                Log.Error(GlobalResources.CommonErrors.SEC_NO_CURRENT_PRINCIPLE);
                return new GroupInfo[] { };
            }
            // Any failure from GetGroupsForUser is rethrown as a plain Exception naming the user,
            // with the original exception as InnerException.
            try
            {
                return GetGroupsForUser(principal.Identity.Name);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Unable to get groups for current user: [{0}].",
                    principal.Identity.Name), e);
            }
        }

        public override string[] GetUsersInGroup(GroupInfo group)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns true for every username and group once initialized; neither argument is read.
        /// </summary>
        public override bool IsUserInGroup(string username, GroupInfo group)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug(GlobalResources.Logging.LOG_METHOD_START);
            }

            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            if (Log.IsDebugEnabled)
            {
                Log.Debug(_NOT_IMPLEMENTED_);
            }

            // MI4 never really tracks user groups, they are all very generic.
            return true;
        }

        public override void RemoveUserFromGroup(string username, GroupInfo group)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        public override void RemoveUserFromAllGroups(string username)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            
            throw new Exception("The method or operation is not implemented.");
        }

        public override void RemoveUsersFromGroups(string[] usernames, GroupInfo[] groups)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            
            throw new Exception("The method or operation is not implemented.");
        }

        public override bool GroupExists(GroupInfo group)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            
            throw new Exception("The method or operation is not implemented.");
        }

        public override GroupInfo GetPrimaryGroupForUser(string username)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            
            throw new Exception("The method or operation is not implemented.");
        }

        public override bool SetPrimaryGroupForUser(string username, GroupInfo group)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            
            throw new Exception("The method or operation is not implemented.");
        }

        public override void AddGroupToRole(GroupInfo group, string role)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            
            throw new Exception("The method or operation is not implemented.");
        }

        public override void RemoveGroupFromRole(GroupInfo group, string role)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            
            throw new Exception("The method or operation is not implemented.");
        }

        public override bool IsGroupInRole(GroupInfo group, string role)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new Exception("The method or operation is not implemented.");
        }

        public override void UpdateGroupDescription(GroupInfo group)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new Exception("The method or operation is not implemented.");
        }

        public override void RenameGroup(GroupInfo group, string newname)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new Exception("The method or operation is not implemented.");
        }

        public override MembershipUserCollection GetUsersInGroup(GroupInfo group, 
            IEnumerable<GroupInfo> excludedGroups, IEnumerable<string> excludedUsers)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new Exception("The method or operation is not implemented.");
        }

        public override MembershipUserCollection GetUsersInGroups(
            IEnumerable<GroupInfo> groups, IEnumerable<string> excludedUsers)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Reads the provider settings from config. The name defaults when it is empty;
        /// applicationName and connectionStringName are required, and any unrecognized
        /// attribute is rejected.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="config"></param>
        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
                throw new ArgumentNullException("config");

            // The defaulted name is used in the error messages below and passed to
            // base.Initialize.
            if (string.IsNullOrEmpty(name))
            {
                name = "MI4GroupProvider";
            }

            // all databsed based providers should provide for this one
            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", "MI4 Group Provider");
            }

            // set our instance variables
            _application = config["applicationName"];
            if (string.IsNullOrEmpty(_application))
            {
                throw new ProviderException(string.Format(
                    GlobalResources.ProviderErrors.ERR_REQUIRED_CONFIG_PARAM_MISSING, 
                    "applicationName", name));
            }
            // Each recognized key is removed once it is read. The leftover check at the end then
            // sees only keys that neither this method nor base.Initialize consumed.
            config.Remove("applicationName");

            // did the user provide the db we are supposed to inform
            string connection = config["connectionStringName"];
            if (string.IsNullOrEmpty(connection))
            {
                throw new ProviderException(string.Format(
                    GlobalResources.ProviderErrors.ERR_REQUIRED_CONFIG_PARAM_MISSING,
                    "connectionStringName", name));
            }
            config.Remove("connectionStringName");

            // Two separate failures are reported: a name missing from connectionStrings, and an
            // entry whose connection string is empty.
            if (WebConfigurationManager.ConnectionStrings[connection] == null)
            {
                throw new ProviderException(string.Format(
                    GlobalResources.CommonErrors.ERR_CONNECTION_STRING_NOT_FOUND, connection));
            }

            _connectionString = WebConfigurationManager.ConnectionStrings[connection].ConnectionString;
            if (string.IsNullOrEmpty(_connectionString))
            {
                throw new ProviderException(string.Format(
                    GlobalResources.CommonErrors.ERR_CONNECTION_STRING_EMPTY, connection));
            }
            
            // Initialize base provider class
            base.Initialize(name, config);

            // If there are any extra attributes the user provided, that isn't  base.Initialize()
            // then fail because we don't know how to process them.
            if (config.Count > 0)
            {
                // Only the first leftover key is reported. For example, a stray timeout attribute
                // fails with a message naming timeout and the provider name. A leftover whose key
                // is null or empty is let through.
                string extraAttributeName = config.GetKey(0);
                if (!string.IsNullOrEmpty(extraAttributeName))
                {
                    throw new ProviderException(
                        string.Format(
                        GlobalResources.ProviderErrors.ERR_UNRECOGNIZED_PROVIDER_ATTRIBUTE, extraAttributeName, name));
                }
            }
        }

        /// <summary>
        /// A fixed value, independent of the name passed to Initialize.
        /// </summary>
        public override string Name
        {
            get { return "MI4GroupProvider"; }
        }

        public override string Description
        {
            get { return "MI4 Group Provider"; }
        }

        /// <summary>
        /// Builds the principal from two sources: location IDs read from UserLocations for
        /// identity.Name, and the roles returned by the ASP.NET Roles API. It opens and disposes
        /// its own connection from ProvidersCommon.GetDataConnection(ModeConfig) instead of using
        /// DataConnection.
        /// </summary>
        internal override IJSDPrincipal GetPrincipalInternal(IIdentity identity)
        {
            List<GroupAuthorization> groups = new List<GroupAuthorization>();
            List<int> locationIds = new List<int>();

            using (DbConnection conn = ProvidersCommon.GetDataConnection(ModeConfig))
            {
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    // GROUP BY makes each LocationID appear once, even when the user has several
                    // rows for the same location.
                    cmd.CommandText = "SELECT LocationID FROM UserLocations WHERE UserName = @usr GROUP BY LocationID";

                    DbParameter param = cmd.CreateParameter();
                    param.DbType = DbType.AnsiString;
                    param.ParameterName = "@usr";
                    param.Value = identity.Name;

                    cmd.Parameters.Add(param);
                    using (DbDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // Convert.ToInt32 accepts any numeric column type, but a NULL
                            // LocationID makes it throw InvalidCastException.
                            locationIds.Add(Convert.ToInt32(rdr[0]));
                        }
                    }
                }
            }

            // we depend on the Roles class to provide the roles in the case of MI4.
            string[] roles = Roles.GetRolesForUser(identity.Name);

            List<SecurityAccess> authorizations = new List<SecurityAccess>();
            // Each role becomes an allowed, Role-type SecurityAccess whose two name arguments are
            // both the role name. With no roles the list stays empty, but the single fixed group
            // below is still added.
            foreach (string role in roles)
            {
                // Add appropriate role authorizations.
                authorizations.Add(new SecurityAccess(role, role,
                                                        AccessTypes.Role, AuthorizationAccess.Allowed));
            }
            // we are not getting ACLs from the db.  WE are using roles.
            groups.Add(new GroupAuthorization(new GroupInfo("TheMI4Group", "The only group we need in MI4 web apps now", false), 
                authorizations));
                                       
            // The roles reach the principal both directly and through the group's authorizations.
            // AccessibleLocationIds is set after construction and may be an empty array.
            WELROZOGenericPrincipal principal = new WELROZOGenericPrincipal(identity, roles, groups, PrincipalSources.Database);
            principal.AccessibleLocationIds = locationIds.ToArray();
            
            return principal;
        }

        public override int CountUsersInGroup(GroupInfo group)
        {
            if (!IsInitialized)
                throw new ProviderException(GlobalResources.ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            throw new Exception("The method or operation is not implemented.");
        }

        #endregion

        /// <summary>
        /// Looks up GroupName and Description by column name, so it works with both SELECT * and
        /// g.* regardless of column order. A NULL in either column makes GetString throw.
        /// </summary>
        private GroupInfo hydrateGroupInfo(DbDataReader reader)
        {
            string name = reader.GetString(reader.GetOrdinal("GroupName"));
            string descr = reader.GetString(reader.GetOrdinal("Description"));
            GroupInfo retObj = new GroupInfo(name, descr, false);

            return retObj;
        }
    }
}
