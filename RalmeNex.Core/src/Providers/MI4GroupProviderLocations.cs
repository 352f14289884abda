using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Data;
using System.Data.Common;
using System.Security.Principal;
using System.Text;
using System.Transactions;
using System.Web.Configuration;
using System.Web.Security;
using RalmeNex.GlobalResources;
using RalmeNex.Security;
using RalmeNex.Security.Principal;

namespace RalmeNex.Providers
{
  public class MI4GroupProviderLocations : GroupProvider
  {
    private static string _NOT_IMPLEMENTED_ = "MI4 doesn't use Groups, this method call is a NOOP.";

    private string _connectionString = null;

    private string _application = null;

    protected override SystemConfigurationMode SupportedModeType
    {
      get { return SystemConfigurationMode.MI4; }
    }

    public override string ApplicationName
    {
      get { return _application; }
    }

    public override NetSqlAzManConnection AzManConnection { get { throw new Exception("The method or operation is not implemented."); } }

    /// <summary>
    /// Ensures that the specified username is in the supplied group.
    /// </summary>
    /// <param name="username">
    /// A <see cref="System.String"/> representing the username to add to the group.
    /// </param>
    /// <param name="group">
    /// The <see cref="GroupInfo"/> to which <paramref name="username"/> does/should exist.
    /// </param>
    /// <exception cref="ProviderException">
    /// <para>
    /// <list type="bullet">
    ///   <item>
    ///     <description>
    ///     If the specified provider instance has not been initialized via the
    ///     <see cref="Initialize"/> method.
    ///     </description>
    ///   </item>
    /// </list>
    /// </para>
    /// </exception>
    /// <exception cref="Exception">
    /// Thrown in every call to this method, as it is not supported by this provider.
    /// </exception>
    public override void AddUserToGroup(string username, GroupInfo group)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Add the specified, associated Usernames to the specified, associated Groups.
    /// </summary>
    /// <param name="usernames">
    /// <para>
    /// Collection of usernames to add.
    /// </para>
    /// </param>
    /// <param name="groups">
    /// <para>
    /// Collection of groups.
    /// </para>
    /// </param>
    /// <exception cref="ProviderException">
    /// <para>
    /// <list type="bullet">
    ///   <item>
    ///     <description>
    ///     If the specified provider instance has not been initialized via the
    ///     <see cref="Initialize"/> method.
    ///     </description>
    ///   </item>
    /// </list>
    /// </para>
    /// </exception>
    public override void AddUsersToGroups(string[] usernames, GroupInfo[] groups)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);


      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Creates a new Group in the data store.
    /// </summary>
    /// <param name="group">
    /// A <see cref="GroupInfo"/> with the username and description to use in
    /// creation of the new group.
    /// </param>
    /// <remarks>
    /// <para>
    /// MI4 doesn't use Groups, so nothing is created; the call is only logged.
    /// </para>
    /// </remarks>
    public override void CreateGroup(GroupInfo group)
    {
      if (Log.IsDebugEnabled)
      {
        Log.Debug(GlobalResources.Logging.LOG_METHOD_START);
      }
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      if (Log.IsDebugEnabled)
      {
        Log.Debug(_NOT_IMPLEMENTED_);
      }
    }

    /// <summary>
    /// Deletes a specified group (if it exists) from the datastore. 
    /// </summary>
    /// <param name="group">
    /// <para>
    /// A <see cref="T:RalmeNex.Security.GroupInfo"/> specifying the
    /// Name of the group to delete.
    /// </para>
    /// </param>
    /// <param name="throwOnPopulatedGroup">
    /// <para>
    /// <see langword="true"/> to throw an exception if the group is populated with users.
    /// </para>
    /// </param>
    /// <exception cref="ProviderException">
    /// <para>
    /// <list type="bullet">
    ///   <item>
    ///     <description>
    ///     If the specified provider instance has not been initialized via the
    ///     <see cref="Initialize"/> method.
    ///     </description>
    ///   </item>
    /// </list>
    /// </para>
    /// </exception>
    public override bool DeleteGroup(GroupInfo group, bool throwOnPopulatedGroup)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Gets a collection of users in the specified group based on the 
    /// specified user match string that are a member of the specified group.
    /// </summary>
    /// <param name="group">
    /// <para>
    /// The <see cref="GroupInfo"/> to limit users to search for.
    /// </para>
    /// </param>
    /// <param name="usernameToMatch">
    /// <para>
    /// The username to use to match wildcard users.
    /// </para>
    /// </param>
    /// <exception cref="ProviderException">
    /// <para>
    /// <list type="bullet">
    ///   <item>
    ///     <description>
    ///     If the specified provider instance has not been initialized via the
    ///     <see cref="Initialize"/> method.
    ///     </description>
    ///   </item>
    /// </list>
    /// </para>
    /// </exception>
    public override string[] FindUsersInGroup(GroupInfo group, string usernameToMatch)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Gets an array of all of the <see cref="GroupInfo">groups</see> in the data source. 
    /// </summary>
    /// <returns>
    /// <para>
    /// A <see cref="T:RalmeNex.Security.GroupInfo"/>[] containing all of the groups in
    /// the data source. If no groups exist, this method returns an empty array.
    /// </para>
    /// </returns>
    /// <exception cref="ProviderException">
    /// <para>
    /// <list type="bullet">
    ///   <item>
    ///     <description>
    ///     If the specified provider instance has not been initialized via the
    ///     <see cref="Initialize"/> method.
    ///     </description>
    ///   </item>
    /// </list>
    /// </para>
    /// </exception>
    public override GroupInfo[] GetAllGroups()
    {
      if (Log.IsDebugEnabled)
      {
        Log.Debug(GlobalResources.Logging.LOG_METHOD_START);
      }
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      List<GroupInfo> givens = new List<GroupInfo>();

      using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Suppress))
      {
        bool opened = false;
        DbConnection store = DataConnection;
        try
        {
          opened = OpenConnection(store);
          using (DbCommand rtncmd = store.CreateCommand())
          {
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT * FROM Groups with (NOLOCK)");

            rtncmd.CommandType = CommandType.Text;
            rtncmd.CommandText = sb.ToString();

            using (DbDataReader dr = rtncmd.ExecuteReader())
            {
              if (dr.HasRows)
              {
                while (dr.Read())
                {
                  givens.Add(hydrateGroupInfo(dr));
                }
              }
            }
          }
          scope.Complete();
        }
        finally
        {
          if (opened) CloseConnection(store);
        }
      }
      if (Log.IsDebugEnabled)
      {
        Log.Debug(GlobalResources.Logging.LOG_METHOD_STOP);
      }
      return givens.ToArray();
    }

    /// <summary>
    /// Retrieves a collection of groups to which the specified user belongs.
    /// </summary>
    /// <param name="username">
    /// The username for which to retrieve the groups.
    /// </param>
    public override GroupInfo[] GetGroupsForUser(string username)
    {
      if (Log.IsDebugEnabled)
      {
        Log.Debug(GlobalResources.Logging.LOG_METHOD_START);
      }
      CheckInitialized();

      List<GroupInfo> givens = new List<GroupInfo>();
      using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Suppress))
      {
        bool opened = false;
        DbConnection store = DataConnection;
        try
        {
          opened = OpenConnection(store);
          using (DbCommand rtncmd = store.CreateCommand())
          {
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT g.* FROM Users u, Groups g with (NOLOCK) ");
            sb.Append("where u.UserName = @name");

            rtncmd.CommandType = CommandType.Text;
            rtncmd.CommandText = sb.ToString();

            MI4.AddParameter(rtncmd, "@name", username);

            using (DbDataReader dr = rtncmd.ExecuteReader())
            {
              if (dr.HasRows)
              {
                while (dr.Read())
                {
                  givens.Add(hydrateGroupInfo(dr));
                }
              }
            }
          }
          scope.Complete();
        }
        finally
        {
          if (opened) CloseConnection(store);
        }
      }
      if (Log.IsDebugEnabled)
      {
        Log.Debug(GlobalResources.Logging.LOG_METHOD_STOP);
      }
      return givens.ToArray();
    }

    /// <summary>
    /// Retrieves a collection of groups to which the current user belongs.
    /// </summary>
    public override GroupInfo[] GetGroupsForCurrentUser()
    {
      if (Log.IsDebugEnabled)
      {
        Log.Debug(GlobalResources.Logging.LOG_METHOD_START);
      }
      CheckInitialized();
      IJSDPrincipal p = AuthNZ.GetCurrentPrincipal();
      if (!(p != null && p.Identity != null && p.Identity.IsAuthenticated
        && p.Identity.Name != String.Empty))
      {
        Log.Error(CommonErrors.SEC_NO_CURRENT_PRINCIPLE);
        return new GroupInfo[0];
      }
      try
      {
        return GetGroupsForUser(p.Identity.Name);
      }
      catch (Exception e)
      {
        throw new Exception(String.Format(
          "Unable to get groups for current user: [{0}].",
          p.Identity.Name), e);
      }
    }

    /// <summary>
    /// Retrieves a collection of users from the specified group only.
    /// </summary>
    /// <param name="group">
    /// The <see cref="GroupInfo"/> from which to retrieve the users.
    /// </param>
    public override string[] GetUsersInGroup(GroupInfo group)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    public override bool IsUserInGroup(string username, GroupInfo group)
    {
      if (Log.IsDebugEnabled)
      {
        Log.Debug(GlobalResources.Logging.LOG_METHOD_START);
      }
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      if (Log.IsDebugEnabled)
      {
        Log.Debug(_NOT_IMPLEMENTED_);
      }
      return true;
    }

    /// <summary>
    /// Removes a specific user from a specific group.
    /// </summary>
    /// <param name="username">
    /// <para>
    /// The username of the user to remove from the group.
    /// </para>
    /// </param>
    /// <param name="group">
    /// <para>
    /// The specific group from which to remove the user.
    /// </para>
    /// </param>
    /// <exception cref="ProviderException">
    /// <para>
    /// <list type="bullet">
    ///   <item>
    ///     <description>
    ///     If the specified provider instance has not been initialized via the
    ///     <see cref="Initialize"/> method.
    ///     </description>
    ///   </item>
    /// </list>
    /// </para>
    /// </exception>
    public override void RemoveUserFromGroup(string username, GroupInfo group)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Removes a specific user from all <see cref="GroupInfo">groups</see>.
    /// </summary>
    /// <param name="username">
    /// A <see cref="System.String"/> value representing the username to be removed from
    /// all groups.
    /// </param>
    /// <exception cref="ProviderException">
    /// <para>
    /// <list type="bullet">
    ///   <item>
    ///     <description>
    ///     If the specified provider instance has not been initialized via the
    ///     <see cref="Initialize"/> method.
    ///     </description>
    ///   </item>
    /// </list>
    /// </para>
    /// </exception>
    public override void RemoveUserFromAllGroups(string username)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Removes all specified users from all specified groups.
    /// </summary>
    /// <param name="usernames">
    /// <para>
    /// An array of usernames to remove.
    /// </para>
    /// </param>
    /// <param name="groups">
    /// <para>
    /// An array of groups from which to remove the usernames.
    /// </para>
    /// </param>
    /// <exception cref="ProviderException">
    /// <para>
    /// <list type="bullet">
    ///   <item>
    ///     <description>
    ///     If the specified provider instance has not been initialized via the
    ///     <see cref="Initialize"/> method.
    ///     </description>
    ///   </item>
    /// </list>
    /// </para>
    /// </exception>
    public override void RemoveUsersFromGroups(string[] usernames, GroupInfo[] groups)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Provider specific implementation to determine if a group exists or not.
    /// </summary>
    /// <param name="group">
    /// The <see cref="GroupInfo"/> to check existance of in this provider.
    /// </param>
    public override bool GroupExists(GroupInfo group)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// No groups, no primary group.
    /// </summary>
    /// <param name="username">
    /// Ignored.
    /// </param>
    public override GroupInfo GetPrimaryGroupForUser(string username)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// No NTLM.  No primary group.
    /// </summary>
    /// <param name="username">
    /// Ignored.
    /// </param>
    public override bool SetPrimaryGroupForUser(string username, GroupInfo group)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Adds the specified <paramref name="group"/> to the specified
    /// <paramref name="role">role</paramref>.
    /// </summary>
    /// <param name="group">
    /// The <see cref="GroupInfo"/> to add to the role.
    /// </param>
    /// <param name="role">
    /// A <see cref="System.String"/> representing the role to call.
    /// </param>
    public override void AddGroupToRole(GroupInfo group, string role)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Removes the specified <paramref name="group"/> from the specified
    /// <paramref name="role">role</paramref>.
    /// </summary>
    /// <param name="group">
    /// The <see cref="GroupInfo"/> to remove to the role.
    /// </param>
    /// <param name="role">
    /// A <see cref="System.String"/> representing the role to call.
    /// </param>
    public override void RemoveGroupFromRole(GroupInfo group, string role)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Determines whether or not the specified <paramref name="group"/> is
    /// within the specified <paramref name="role"/>.
    /// </summary>
    /// <param name="group">
    /// The <see cref="GroupInfo"/> to check for existance in the specified
    /// role.
    /// </param>
    /// <param name="role">
    /// A <see cref="System.String"/> containing the role to check.
    /// </param>
    public override bool IsGroupInRole(GroupInfo group, string role)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Updates the <see cref="GroupInfo.Description"/> of the group with the
    /// specified <see cref="GroupInfo.Name"/>.
    /// </summary>
    /// <param name="group">
    /// The <see cref="GroupInfo"/> with a <see cref="GroupInfo.Name"/> to identify
    /// the group to update and the new Description, altered by the caller on
    /// the instance.
    /// </param>
    public override void UpdateGroupDescription(GroupInfo group)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Renames the current "group" to the specified name.
    /// </summary>
    /// <param name="group">
    /// <para>
    /// The <see cref="GroupInfo"/> to rename.
    /// </para>
    /// </param>
    /// <param name="newname">
    /// <para>
    /// The name to rename the group to.
    /// </para>
    /// </param>
    public override void RenameGroup(GroupInfo group, string newname)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Gets a collection of users in the specified Groups excluding the
    /// specified Users collection.
    /// </summary>
    /// <param name="excludedGroups">
    /// <para>
    /// The <see cref="GroupInfo"/> to exclude in with member users..
    /// </para>
    /// </param>
    /// <param name="excludedUsers">
    /// <para>
    /// The users to exclude from the user collection.
    /// </para>
    /// </param>
    public override MembershipUserCollection GetUsersInGroup(GroupInfo group,
                                                        IEnumerable<GroupInfo>
                                                          excludedGroups,
                                                        IEnumerable<string>
                                                          excludedUsers)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Gets a collection of users in the specified Groups excluding the
    /// specified Users collection.
    /// </summary>
    /// <param name="groups">
    /// <para>
    /// Collection of <see cref="GroupInfo"/>.s to search for associated members..
    /// </para>
    /// </param>
    /// <param name="excludedUsers">
    /// <para>
    /// The users to exclude from the user collection.
    /// </para>
    /// </param>
    public override MembershipUserCollection GetUsersInGroups(IEnumerable<GroupInfo>
                                                         groups,
                                                       IEnumerable<string>
                                                         excludedUsers)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Initialize the provider.
    /// </summary>
    /// <param name="name">
    /// The friendly name of the provider.
    /// </param>
    /// <param name="config">
    /// A collection of the name/value pairs representing 
    /// the provider-specific attributes specified in the configuration for this 
    /// provider.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <para>
    /// <list type="bullet">
    ///   <item>
    ///     <description>
    ///     If the <paramref name="config"/> is <see langword="null"/>.
    ///     </description>
    ///   </item>
    /// </list>
    /// </para>
    /// </exception>
    /// <exception cref="ProviderException">
    /// <para>
    /// <list type="bullet">
    ///   <item>
    ///     <description>
    ///     If the applicationName is not specified in the configuration.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///     If the connectionStringName not specified in the configuration.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///     If the named connection name is not found or its connection string is empty.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///     If there are unrecognized config attributes.
    ///     </description>
    ///   </item>
    /// </list>
    /// </para>
    /// </exception>
    public override void Initialize(string name, NameValueCollection config)
    {
      if (config == null)
        throw new ArgumentNullException("config");

      if (string.IsNullOrEmpty(name))
      {
        name = "MI4GroupProviderLocations";
      }
      if (string.IsNullOrEmpty(config["description"]))
      {
        config.Remove("description");
        config.Add("description", "MI4 Group Provider Locations");
      }
      _application = config["applicationName"];
      if (string.IsNullOrEmpty(_application))
      {
        throw new ProviderException(string.Format(
                                      ProviderErrors.
                                        ERR_REQUIRED_CONFIG_PARAM_MISSING,
                                      "applicationName", name));
      }
      config.Remove("applicationName");

      const string connectionStringName = "connectionStringName";
      var connName = config[connectionStringName];
      if (string.IsNullOrEmpty(connName))
      {
        throw new ProviderException(string.Format(
                                      ProviderErrors.
                                        ERR_REQUIRED_CONFIG_PARAM_MISSING,
                                      connectionStringName, name));
      }
      config.Remove(connectionStringName);

      if (WebConfigurationManager.ConnectionStrings[connName] == null)
      {
        throw new ProviderException(string.Format(
          CommonErrors.ERR_CONNECTION_STRING_NOT_FOUND,
          connName));
      }
      _connectionString = WebConfigurationManager.
        ConnectionStrings[connName].ConnectionString;
      if (string.IsNullOrEmpty(_connectionString))
      {
        throw new ProviderException(string.Format(
          CommonErrors.ERR_CONNECTION_STRING_EMPTY,
          connName));
      }

      base.Initialize(name, config);

      if (config.Count > 0)
      {
        string attribUnrecognized = config.GetKey(0);
        if (!string.IsNullOrEmpty(attribUnrecognized))
        {
          throw new ProviderException(string.Format(
            ProviderErrors.ERR_UNRECOGNIZED_PROVIDER_ATTRIBUTE,
            attribUnrecognized, name));
        }
      }
    }

    public override string Name
    {
      get { return "MI4GroupProviderLocations"; }
    }

    public override string Description
    {
      get { return "MI4 Group Provider Locations"; }
    }

    internal override IJSDPrincipal GetPrincipalInternal(IIdentity identity)
    {
      List<GroupAuthorization> authorizations = new List<GroupAuthorization>();
      List<Int32> idList = new List<Int32>();
      using (DbConnection conn = ProvidersCommon.GetDataConnection(ModeConfig))
      {
        conn.Open();
        using (DbCommand cmd = conn.CreateCommand())
        {
          cmd.CommandType = CommandType.Text;
          cmd.CommandText = "SELECT id from Locations";
          using (DbDataReader dr = cmd.ExecuteReader())
          {
            while (dr.Read())
            {
              idList.Add(Convert.ToInt32(dr[0]));
            }
          }
        }
      }

      string[] roles = Roles.GetRolesForUser(identity.Name);
      List<SecurityAccess> authors = new List<SecurityAccess>();
      foreach (string role in roles)
      {
        authors.Add(new SecurityAccess(role, role, AccessTypes.Role, AuthorizationAccess.Allowed));
      }
      authorizations.Add(new GroupAuthorization(new GroupInfo("TheMI4Group", "The only group we need in MI4 web apps now", false), authors));
      IJSDPrincipal rtnobj = new WELROZOGenericPrincipal(identity, roles, authorizations, PrincipalSources.Database);
      ((WELROZOGenericPrincipal)rtnobj).AccessibleLocationIds = idList.ToArray();
      return rtnobj;
    }

    public override int CountUsersInGroup(GroupInfo group)
    {
      if (!IsInitialized)
        throw new ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

      throw new Exception("The method or operation is not implemented.");
    }

    class User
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

    #region SQL Helpers
    private void insert(GroupInfo gi, DbConnection store)
    {
      using (DbCommand addcmd = store.CreateCommand())
      {
        StringBuilder sb = new StringBuilder();
        sb.Append("INSERT INTO Groups (");
        sb.Append("GroupName,Description,SuperGroup) VALUES (");
        sb.Append("@GroupName,@Description,@SuperGroup)");

        addcmd.CommandType = CommandType.Text;
        addcmd.CommandText = sb.ToString();

        MI4.AddParameter(addcmd, "@GroupName", gi.Name);
        MI4.AddParameter(addcmd, "@Description", gi.Description);
        MI4.AddParameter(addcmd, "@SuperGroup", false);

        addcmd.ExecuteNonQuery();
      }
    }

    private void delete(GroupInfo gi, DbConnection store)
    {
      using (DbCommand delcmd = store.CreateCommand())
      {
        delcmd.CommandType = CommandType.Text;
        delcmd.CommandText = "DELETE FROM Groups WHERE GroupName = @group";

        MI4.AddParameter(delcmd, "@group", gi.Name);

        delcmd.ExecuteNonQuery();
      }
    }

    private void update(GroupInfo gi, DbConnection store)
    {
      using (DbCommand upcmd = store.CreateCommand())
      {
        StringBuilder sb = new StringBuilder();
        sb.Append("UPDATE Groups SET ");
        sb.Append("Description = @Description");

        // where
        sb.Append(" WHERE GroupName=@GroupName");

        upcmd.CommandType = CommandType.Text;
        upcmd.CommandText = sb.ToString();

        MI4.AddParameter(upcmd, "@GroupName", gi.Name);
        MI4.AddParameter(upcmd, "@Description", gi.Description);

        upcmd.ExecuteNonQuery();
      }
    }

    private GroupInfo hydrateGroupInfo(DbDataReader reader)
    {
      string name = reader.GetString(reader.GetOrdinal("GroupName"));
      string descr = reader.GetString(reader.GetOrdinal("Description"));
      GroupInfo rtn = new GroupInfo(name, descr, false);
      return rtn;
    }
    #endregion

  }
}
