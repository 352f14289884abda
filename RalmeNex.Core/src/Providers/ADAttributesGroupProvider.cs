/*
 * Builds a principal for a Windows user from group names stored in Active Directory user
 * attributes, matched against NetSqlAzMan store and application groups. GetPrincipalInternal
 * checks the AzMan connection and resolves the Windows identity. It gets the user's groups through
 * Groups.GetGroupsForUser, then walks each application role the user is not denied, gathering
 * claims for the groups that authorize it. GetGroupsForUser loads the user's AD principal, reads
 * its JaguarSecurity list and matches store and application groups by name or description. Both
 * paths open the storage connection and close it in a finally block.
 */
using RalmeNex.GlobalResources;
using RalmeNex.Diagnostics.Timing;
using RalmeNex.Configuration;
using RalmeNex.Security;
using RalmeNex.Security.Principal;
using log4net;
using NetSqlAzMan.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace RalmeNex.Providers
{
    public class ADAttributesGroupProvider : NetSqlAzManGroupProvider
    {
        public override string Name
        {
            get { return "ADAttributesGroupProvider"; }
        }

        public override string Description
        {
            get { return "Group Provider for using Active Directory Attributes to hold Group information"; }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null identity, NotSupportedException when there is no
        /// AzMan connection, and InvalidOperationException when storage, stores, store or
        /// application are missing. Any principal it returns has source WindowsADAttributes, since
        /// that assignment precedes every later step.
        /// </summary>
        internal override IJSDPrincipal GetPrincipalInternal(IIdentity identity)
        {
            List<string> claims = new List<string>();
            List<GroupAuthorization> groupauths = new List<GroupAuthorization>();
            PrincipalSources source = PrincipalSources.Windows;

            // The scope's marks split the timing into user lookup, group loading and the
            // storage-backed role walk.
            using (var tscope = TimingScope.Create("ADAttributesGroupProvider GetPrincipal"))
            {
                if (identity == null)
                    throw new ArgumentNullException("identity");

                var foo = Groups.AzManConnection;
                if (foo == null)
                    throw new NotSupportedException();

                NetSqlAzMan.Interfaces.IAzManStorage storage = foo.Storage;
                // Storage is checked first, then that it holds at least one store, and only then
                // the connection's own store.
                if (storage == null)
                    throw new InvalidOperationException(AuthNZMsgs.ERR_NONEXISTENT_AUTHZ_STORAGE);
                else if (storage.Stores.Count < 1)
                    throw new InvalidOperationException(AuthNZMsgs.ERR_NONEXISTENT_AUTHZ_STORE);

                NetSqlAzMan.Interfaces.IAzManStore store = foo.Store;
                if (store == null)
                    throw new InvalidOperationException(AuthNZMsgs.ERR_NONEXISTENT_AUTHZ_STORE);

                NetSqlAzMan.Interfaces.IAzManApplication application = foo.Application;
                if (application == null)
                    throw new InvalidOperationException(string.Format(AuthNZMsgs.ERR_NONEXISTENT_AUTHZ_APPLICATION, foo.Application.Name, store.Name));

                WindowsIdentity winId = null;
                // The resolved identity's Name, not identity.Name, drives both the group lookup
                // and every CheckAccess call below.
                winId = AuthNZ.GetWindowsIdentity(identity.Name);

                source = PrincipalSources.WindowsADAttributes;

                tscope.SetMark("Go User");
                GroupInfo gInfo = null;

                List<GroupInfo> gInfos = new List<GroupInfo>();
                gInfos.AddRange(Groups.GetGroupsForUser(winId.Name));

                GroupAuthorization gauth = null;
                List<ISecurityAccess> results = new List<ISecurityAccess>();
                // Each of the user's groups gets a GroupAuthorization before any role is read, so
                // groups that grant no role still reach the principal.
                foreach (var g in gInfos)
                {
                    groupauths.Add(new GroupAuthorization(g, null));
                }
                tscope.SetMark("Group Authorizations loaded");

                try
                {
                    // CheckAccess needs the open connection; the finally block closes it even when
                    // a role or group lookup throws.
                    storage.OpenConnection();
                    tscope.SetMark("Storage Opened");
                    foreach (var app_i in application.GetItems(NetSqlAzMan.Interfaces.ItemType.Role))
                    {
                        gInfo = null;
                        gauth = null;
                        AuthorizationType attype = AuthorizationType.Deny;
                        // Access is checked at the current time, and any result other than Deny,
                        // Neutral included, lets the role's authorizations be read.
                        attype = storage.CheckAccess(store.Name, application.Name, app_i.Name, winId, DateTime.Now, false, out _);
                        if (attype != AuthorizationType.Deny)
                        {
                            foreach (var app_a in app_i.GetAuthorizations())
                            {
                                gInfo = null;
                                gauth = null;
                                // Only authorizations whose SID is defined in the application or
                                // store yield a group; the store flag is false for application
                                // groups and true for store groups. Database, LDAP and Local SIDs
                                // are skipped.
                                switch (app_a.SidWhereDefined)
                                {
                                    case WhereDefined.Application:
                                        gInfo = new GroupInfo(application.GetApplicationGroup(app_a.SID).Name, null, false);
                                        break;
                                    case WhereDefined.Database:
                                        break;
                                    case WhereDefined.LDAP:
                                        break;
                                    case WhereDefined.Local:
                                        break;
                                    case WhereDefined.Store:
                                        gInfo = new GroupInfo(store.GetStoreGroup(app_a.SID).Name, null, true);
                                        break;
                                }//switch

                                if (gInfo != null)
                                {
                                    // Only groups the user actually belongs to, by GroupInfo
                                    // equality, contribute claims.
                                    if (gInfos.Contains(gInfo))
                                    {
                                        //did we create this already?
                                        foreach (var ga in groupauths)
                                        {
                                            // Reuses the authorization created earlier for this
                                            // group so each group keeps a single
                                            // GroupAuthorization.
                                            if (ga.GroupName.Equals(gInfo))
                                            {
                                                gauth = ga;
                                                break;
                                            }
                                        }
                                        // Creates and records an authorization only when no
                                        // existing one matched.
                                        if (gauth == null)
                                        {
                                            gauth = new GroupAuthorization(gInfo, null);
                                            groupauths.Add(gauth);
                                        }
                                        // The shared claims list filled here becomes the
                                        // principal's claims array.
                                        GetGroupAuths(gauth, app_i, results, claims);
                                    }//if contains
                                }//if gInfo
                            }//foreach IAzManAuthorization
                        }//if not Access to task Deny
                    }//foreach application items
                }
                finally
                {
                    storage.CloseConnection();
                }
            }//timing

            IJSDPrincipal principal = new WELROZOGenericPrincipal(identity,
                                                            claims.ToArray(),
                                                            groupauths,
                                                            source);
            return principal;
        }
        /// <summary>
        /// Requires an initialized provider (ProviderException otherwise), rejects a null or empty
        /// userName with ArgumentNullException, and throws UnknownUserException when no AD
        /// principal is found.
        /// </summary>
        public override GroupInfo[] GetGroupsForUser(string userName)
        {
            //check for provider being initialized
            if (!IsInitialized)
                throw new System.Configuration.Provider.ProviderException(ProviderErrors.ERR_PROVIDER_NOT_INITIALIZED);

            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("Supplied username [{0}]",
                    userName);
            }

            GroupInfo gi = null;
            List<GroupInfo> groups = new List<GroupInfo>();

            //Check arguments 
            if (Utilities.IsNullOrEmpty(userName))
            {
                throw new ArgumentNullException("userName");
            }

            // The storage connection is opened before the AD lookup and closed in finally,
            // including on the early returns below.
            NetSqlAzManConnection connection = AzManConnection;
            try
            {
                connection.Storage.OpenConnection();

                WELROZOUserPrincipal foo = getWELROZOUserPrincipal(userName);

                if (foo == null)
                {
                    throw new UnknownUserException(string.Format(AuthNZMsgs.ERR_UNKNOWN_USER, userName));
                }

                // Get the list of groups for the passed in user from AD
                List<string> groupnames = foo.JaguarSecurity;

                //split the returned names from the description - while NSAM allows duplicate names, AD does not
                //so we will have unique names, and likely, unique descriptions, but not as a matched pair
                //so, we will need to check for both and add only the matching pair to avoid dups
                bool foundIt = false;
                // A store group matches when its name is in the AD list, ignoring case, or else
                // when its description is. For example, with AD list ["Auditors"], a group named
                // G1 described "Auditors" matches by description. A group named and described
                // "Auditors" is added once, because foundIt skips the description check.
                foreach (var g in connection.Store.GetStoreGroups())
                {
                    foundIt = false;
                    if (((IList<string>)groupnames).Contains(g.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        foundIt = true;
                        gi = new GroupInfo(g.Name, g.Description, true);
                        // Membership of the root group returns every group from _GetAllGroups and
                        // drops whatever was collected so far.
                        if (gi.Equals(Constants.RootGroup))
                        {
                            return _GetAllGroups(connection);
                        }
                        groups.Add(gi);
                    }
                    if (!foundIt && ((IList<string>)groupnames).Contains(g.Description, StringComparer.OrdinalIgnoreCase))
                    {
                        gi = new GroupInfo(g.Name, g.Description, true);
                        if (gi.Equals(Constants.RootGroup))
                        {
                            return _GetAllGroups(connection);
                        }
                        groups.Add(gi);
                    }
                }

                // Application groups use the same name-then-description matching with the store
                // flag false. Matching the super group returns all application groups instead.
                foreach (var g in connection.Application.GetApplicationGroups())
                {
                    foundIt = false;
                    if (((IList<string>)groupnames).Contains(g.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        foundIt = true;
                        gi = new GroupInfo(g.Name, g.Description, false);
                        if (gi.Equals(Constants.SuperGroup))
                        {
                            return _GetAllApplicationGroups(connection);
                        }
                        groups.Add(gi);
                    }
                    if (!foundIt && ((IList<string>)groupnames).Contains(g.Description, StringComparer.OrdinalIgnoreCase))
                    {
                        gi = new GroupInfo(g.Name, g.Description, false);
                        if (gi.Equals(Constants.SuperGroup))
                        {
                            return _GetAllApplicationGroups(connection);
                        }
                        groups.Add(gi);
                    }
                }
            }
            finally
            {
                connection.Storage.CloseConnection();
            }
            return groups.ToArray();
        }//GetGroupsForUser

        private WELROZOUserPrincipal getWELROZOUserPrincipal(string userName)
        {
            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("Supplied username [{0}]",
                    userName);
            }

            //Allow for supported username formats.
            string foo = userName;
            // Splitting on both separators lets one token check cover down-level and UPN names.
            string[] tokens = foo.Split(new string[] { @"\", "@" }, StringSplitOptions.None);
            bool upnForm = foo.Contains("@");

            // Any count other than two, such as a bare "user1" or "a\b\c", falls back to the name
            // of the resolved Windows identity.
            if (tokens.Count() != 2)
            {
                //Is windows identity
                System.Security.Principal.WindowsIdentity winId = null;
                winId = AuthNZ.GetWindowsIdentity(userName);

                tokens = winId.Name.Split(new string[] { @"\", "@" }, StringSplitOptions.None);
                upnForm = winId.Name.Contains("@");
                // If the Windows identity's name still does not split into exactly two parts, no
                // domain can be chosen, so the method throws.
                if (tokens.Count() != 2)
                    throw new System.DirectoryServices.AccountManagement.PrincipalOperationException(
                        string.Format("Active Directory could not be determined for user [{0}] or windows identity [{1}]",
                                        foo, winId.Name));
            }

            // The domain context is built from the domain token, and the lookup then uses the full
            // user name as supplied.
            System.DirectoryServices.AccountManagement.PrincipalContext ctx = new
                    System.DirectoryServices.AccountManagement.PrincipalContext(
                                System.DirectoryServices.AccountManagement.ContextType.Domain,
                                upnForm ? tokens[1] : tokens[0]);

            // The lookup uses the name as supplied, not the resolved Windows name. A null result
            // makes GetGroupsForUser throw UnknownUserException.
            WELROZOUserPrincipal userPrincipal =
                                       WELROZOUserPrincipal.FindByIdentity(ctx, userName);
            return userPrincipal;
        }
    }
}
