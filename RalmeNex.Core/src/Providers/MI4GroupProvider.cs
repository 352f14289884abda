/*
 * Serves group look-ups for the MI4 system mode, in which groups are not maintained. Initialize
 * must run first: it reads the application name and connection string from config. It rejects
 * missing values and leftover attributes. Most operations then check initialization and throw
 * ProviderException if it hasn't happened. Only GetAllGroups and GetGroupsForUser query the
 * database, and GetGroupsForCurrentUser reaches it through GetGroupsForUser; each turns rows into
 * GroupInfo objects through hydrateGroupInfo. CreateGroup and IsUserInGroup only log, and the
 * remaining group operations throw a not-implemented Exception.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Security.Principal;
using System.Configuration.Provider;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Transactions;
using System.Web.Configuration;
using System.Web.Security;
using RalmeNex;
using RalmeNex.Configuration;
using RalmeNex.Security;
using RalmeNex.Security.Principal;
using RalmeNex.GlobalResources;

namespace RalmeNex.Providers
{
    /// <summary>
    /// Reports SystemConfigurationMode.MI4 to the GroupProvider base and fills the provider
    /// contract with the behaviour below, most of it refusal after the initialization check.
    /// </summary>
    public class MI4GroupProvider : GroupProvider
    {
        /// <summary>
        /// Filled by Initialize from the named entry in the web configuration's connectionStrings
        /// section; Initialize throws on a missing or empty value, so after it succeeds this is
        /// neither null nor empty.
        /// </summary>
        private string _connectionString = null;
        /// <summary>
        /// Set only by Initialize from the applicationName attribute, so ApplicationName returns
        /// null on a provider that hasn't been initialized.
        /// </summary>
        private string _application = null;
        
        /// <summary>
        /// Debug text logged by the methods that accept a call but do no work, CreateGroup and
        /// IsUserInGroup.
        /// </summary>
        private static string _NOT_IMPLEMENTED_ = "MI4 doesn't use Groups, this method call is a NOOP.";

        #region Protected
        /// <summary>
        /// Tells the base class which system configuration mode this provider serves.
        /// </summary>
        protected override SystemConfigurationMode SupportedModeType
        {
            get { return SystemConfigurationMode.MI4; }
        }
        #endregion
    
        #region Properties
        public override string ApplicationName
        {
            get { return _application; }
        }
        
        public override NetSqlAzManConnection AzManConnection
        {
            // Every read of this property throws a plain Exception, whether or not the provider is
            // initialized.
            get { throw new Exception("The method or operation is not implemented."); } 
        }
        #endregion

        #region Public Methods
        public override void AddUserToGroup(string username, GroupInfo group)
        {
            // Initialization is checked before the not-implemented throw, so an uninitialized
            // provider reports ProviderException rather than the generic Exception; the other
            // throwing methods follow the same order.
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        public override void AddUsersToGroups(string[] usernames, GroupInfo[] groups)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Accepts the call and returns without writing anything; the group argument is never read,
        /// so even null passes.
        /// </summary>
        public override void CreateGroup(GroupInfo group)
        {
            if (Log.IsDebugEnabled) { Log.Debug(GlobalResources.Logging.LOG_METHOD_START); }
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            if (Log.IsDebugEnabled) { Log.Debug(_NOT_IMPLEMENTED_); }
        }

        public override bool DeleteGroup(GroupInfo group, bool throwOnPopulatedGroup)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        public override string[] FindUsersInGroup(GroupInfo group, string usernameToMatch)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        public override GroupInfo[] GetAllGroups()
        {
            if (Log.IsDebugEnabled) { Log.Debug(GlobalResources.Logging.LOG_METHOD_START); }
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
                
            List<GroupInfo> groupList = new List<GroupInfo>();
            // Suppress runs the read outside any ambient transaction, so the query neither enlists
            // in nor is rolled back with a caller's transaction.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Suppress)) {
                bool openned = false;
                // DataConnection comes from the base class; the flag from OpenConnection decides
                // whether finally closes it, so a connection OpenConnection reports as not opened
                // here is left as it was.
                DbConnection cn = this.DataConnection;
                try {
                    openned = this.OpenConnection(cn);
                    using (DbCommand cmd = cn.CreateCommand()) {
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();
                        // Returns every row of Groups; NOLOCK reads without taking shared locks,
                        // so uncommitted changes by other transactions can show up.
                        sb.Append("SELECT * FROM Groups with (NOLOCK)");
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = sb.ToString();
                        
                        using (DbDataReader reader = cmd.ExecuteReader()) {
                            // An empty table leaves groupList empty, and the method returns a
                            // zero-length array, never null.
                            if (reader.HasRows) {
                                while (reader.Read()) {
                                    groupList.Add(hydrateGroupInfo(reader));
                                }
                            }
                        }
                    }
                    // Reached only when the query and hydration succeed; an exception skips it and
                    // propagates after finally has closed the connection.
                    scope.Complete();
                }
                finally { if (openned) { this.CloseConnection(cn); } }
            }
            if (Log.IsDebugEnabled) { Log.Debug(GlobalResources.Logging.LOG_METHOD_STOP); }
            return groupList.ToArray();
        }

        public override GroupInfo[] GetGroupsForUser(string username)
        {
            if (Log.IsDebugEnabled) { Log.Debug(GlobalResources.Logging.LOG_METHOD_START); }
            CheckInitialized();
            
            List<GroupInfo> groupList = new List<GroupInfo>();
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Suppress)) {
                bool openned = false;
                DbConnection cn = this.DataConnection;
                try {
                    openned = this.OpenConnection(cn);
                    using (DbCommand cmd = cn.CreateCommand()) {
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();
                        // Users and Groups are both in FROM with a filter on Users only, so each
                        // Groups row is returned once for every Users row whose UserName equals
                        // @name; no matching user gives an empty array.
                        sb.Append("SELECT g.* FROM Users u, Groups g with (NOLOCK) ");
                        sb.Append("where u.UserName = @name");
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = sb.ToString();
                        MI4.AddParameter(cmd, "@name", username);
                        
                        using (DbDataReader reader = cmd.ExecuteReader()) {
                            if (reader.HasRows) {
                                while (reader.Read()) {
                                    groupList.Add(hydrateGroupInfo(reader));
                                }
                            }
                        }
                    }
                    scope.Complete();
                }
                finally { if (openned) { this.CloseConnection(cn); } }
            }
            if (Log.IsDebugEnabled) { Log.Debug(GlobalResources.Logging.LOG_METHOD_STOP); }
            return groupList.ToArray();
        }

        public override GroupInfo[] GetGroupsForCurrentUser()
        {
            if (Log.IsDebugEnabled) { Log.Debug(GlobalResources.Logging.LOG_METHOD_START); }
            // Uses CheckInitialized rather than the IsInitialized test, and it runs before the
            // principal is looked up.
            CheckInitialized();

            string username;
            // Only an authenticated identity whose Name differs from the empty string is used;
            // anything else takes the error branch.
            IJSDPrincipal principal = AuthNZ.GetCurrentPrincipal();
            if (principal != null && principal.Identity != null && principal.Identity.IsAuthenticated && principal.Identity.Name != string.Empty)
            {
                username = principal.Identity.Name;
            }
            else 
            {
                // A missing or unauthenticated principal is logged as an error and answered with
                // an empty array instead of an exception, so the caller sees the same result as
                // for a user with no groups.
                Log.Error(CommonErrors.SEC_NO_CURRENT_PRINCIPLE);
                return new GroupInfo[] { };
            }

            // Any failure from GetGroupsForUser is rethrown wrapped, with the username in the
            // message and the original exception kept as InnerException.
            try { return GetGroupsForUser(username); }
            catch (Exception e) { throw new Exception(string.Format("Unable to get groups for current user: [{0}].", username), e); }
        }

        public override string[] GetUsersInGroup(GroupInfo group)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        public override bool IsUserInGroup(string username, GroupInfo group)
        {
            if (Log.IsDebugEnabled) { Log.Debug(GlobalResources.Logging.LOG_METHOD_START); }
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            if (Log.IsDebugEnabled) { Log.Debug(_NOT_IMPLEMENTED_); }
            // Answers true for every username and group, including null arguments, without
            // querying anything, once the provider is initialized.
            return true;
        }

        public override void RemoveUserFromGroup(string username, GroupInfo group)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        public override void RemoveUserFromAllGroups(string username)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        public override void RemoveUsersFromGroups(string[] usernames, GroupInfo[] groups)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        public override bool GroupExists(GroupInfo group)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        public override GroupInfo GetPrimaryGroupForUser(string username)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        public override bool SetPrimaryGroupForUser(string username, GroupInfo group)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        public override void AddGroupToRole(GroupInfo group, string role)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        public override void RemoveGroupFromRole(GroupInfo group, string role)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        public override bool IsGroupInRole(GroupInfo group, string role)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }
        
        public override void UpdateGroupDescription(GroupInfo group)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        public override void RenameGroup(GroupInfo group, string newname)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        public override MembershipUserCollection GetUsersInGroup(GroupInfo group, IEnumerable<GroupInfo> excludedGroups, IEnumerable<string> excludedUsers)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        public override MembershipUserCollection GetUsersInGroups(IEnumerable<GroupInfo> groups, IEnumerable<string> excludedUsers)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Order matters: recognized keys are read, checked and removed before base.Initialize, and
        /// the leftover check runs after it.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        { 
            if (config == null)
                throw new ArgumentNullException("config");

            // A null or empty name falls back to the fixed provider name; the Name property
            // returns that fixed string whatever name was passed.
            if (string.IsNullOrEmpty(name))
            {
                name = "MI4GroupProvider";
            }

            // Remove before Add keeps a single description key when one exists with an empty
            // value; Add alone would append a second value under the same key.
            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", "MI4 Group Provider");
            }

            _application = config["applicationName"];
            if (string.IsNullOrEmpty(_application))
            {
                throw new ProviderException(string.Format(ProviderErrors.ERR_REQUIRED_CONFIG_PARAM_MISSING, "applicationName", name));
            }
            // Each recognized key is removed once read, so whatever remains after base.Initialize
            // counts as unrecognized.
            config.Remove("applicationName");

            string connectionStringName = config["connectionStringName"];
            if (string.IsNullOrEmpty(connectionStringName))
            {
                throw new ProviderException(string.Format(ProviderErrors.ERR_REQUIRED_CONFIG_PARAM_MISSING, "connectionStringName", name));
            }
            config.Remove("connectionStringName");

            // Example: connectionStringName "Main" with no connectionStrings entry named Main
            // throws the not-found error; an entry named Main with an empty connection string
            // throws the empty-string error below.
            if (WebConfigurationManager.ConnectionStrings[connectionStringName] == null)
            {
                throw new ProviderException(string.Format(CommonErrors.ERR_CONNECTION_STRING_NOT_FOUND, connectionStringName));
            }
            _connectionString = WebConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString;

            if (string.IsNullOrEmpty(_connectionString))
            {
                throw new ProviderException(string.Format(CommonErrors.ERR_CONNECTION_STRING_EMPTY, connectionStringName));
            }

            // The base receives config without applicationName and connectionStringName, but with
            // the description set above.
            base.Initialize(name, config);
            // Only the first remaining key is reported; leftover keys foo and bar give an error
            // naming foo alone.
            if (config.Count > 0)
            {
                string attribUnrecognized = config.GetKey(0);
                if (!string.IsNullOrEmpty(attribUnrecognized))
                {
                    throw new ProviderException(string.Format(ProviderErrors.ERR_UNRECOGNIZED_PROVIDER_ATTRIBUTE, attribUnrecognized, name));
                }
            }
        }

        /// <summary>
        /// Fixed values that ignore the name passed to Initialize and any description taken from
        /// config.
        /// </summary>
        public override string Name { get { return "MI4GroupProvider"; } }
        public override string Description { get { return "MI4 Group Provider"; } }
        #endregion

        #region Internal
        internal override IJSDPrincipal GetPrincipalInternal(IIdentity identity)
        {
            // Builds the principal from the identity alone, with a null second argument, an empty
            // GroupAuthorization list and PrincipalSources.Database as its source; no query runs.
            return new Security.Principal.WELROZOGenericPrincipal(identity, null, new List<GroupAuthorization>(), PrincipalSources.Database);            
        }

        public override int CountUsersInGroup(GroupInfo group)
        {
            if (!IsInitialized)
                throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion

        #region Private
        /// <summary>
        /// Mutable holder for a user name, a description and a group name, all plain strings with
        /// no checks in the setters.
        /// </summary>
        private class User
        {
            private string _userName;
            private string _description;
            private string _group;

            public string UserName
            {
                get { return _userName; }
                set { _userName = value; }
            }
            public string Description
            {
                get { return _description; }
                set { _description = value; }
            }
            public string Group
            {
                get { return _group; }
                set { _group = value; }
            }
        }

        /// <summary>
        /// Adds one Groups row from gi.Name and gi.Description with SuperGroup bound to false; it
        /// runs on the connection passed in, which must already be open, and opens no transaction
        /// of its own.
        /// </summary>
        private void insert(GroupInfo gi, DbConnection store)
        {
            using (DbCommand cmd = store.CreateCommand())
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("INSERT INTO Groups (");
                sb.Append("GroupName,Description,SuperGroup) VALUES (");
                sb.Append("@GroupName,@Description,@SuperGroup)");
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = sb.ToString();

                MI4.AddParameter(cmd, "@GroupName", gi.Name);
                MI4.AddParameter(cmd, "@Description", gi.Description);
                MI4.AddParameter(cmd, "@SuperGroup", false);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes every row whose GroupName equals gi.Name; no other field of gi is read, and no
        /// match leaves the table unchanged.
        /// </summary>
        private void delete(GroupInfo gi, DbConnection store)
        {
            using (DbCommand cmd = store.CreateCommand())
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "DELETE FROM Groups WHERE GroupName = @group";
                MI4.AddParameter(cmd, "@group", gi.Name);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Changes only Description, matching on GroupName, so the name itself is never altered
        /// here; no matching row leaves the table unchanged.
        /// </summary>
        private void update(GroupInfo gi, DbConnection store)
        {
            using (DbCommand cmd = store.CreateCommand())
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("UPDATE Groups SET ");
                sb.Append("Description = @Description");
                sb.Append(" WHERE GroupName=@GroupName");

                cmd.CommandType = CommandType.Text;
                cmd.CommandText = sb.ToString();
                MI4.AddParameter(cmd, "@GroupName", gi.Name);
                MI4.AddParameter(cmd, "@Description", gi.Description);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads GroupName and Description by column name, so the column order of SELECT * or g.*
        /// doesn't matter; the third GroupInfo argument is always false.
        /// </summary>
        private GroupInfo hydrateGroupInfo(DbDataReader reader)
        {
            string name = reader.GetString(reader.GetOrdinal("GroupName")); 
            string description = reader.GetString(reader.GetOrdinal("Description")); 
            GroupInfo gi = new GroupInfo(name, description, false);
            return gi;
        }
        #endregion
    }
}
