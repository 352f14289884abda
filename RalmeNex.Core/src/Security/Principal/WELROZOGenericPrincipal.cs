/*
 * Builds a principal whose role, task, operation, group and account checks are answered from group
 * authorizations, optionally narrowed to one location. The constructor copies the given group
 * authorizations, then uses ServiceLocator.SecurityInfo to add the accounts each group may reach.
 * It also builds a per-location index of groups and back-fills each location's accounts. After
 * that, queries only read the group collection (_groupAuths) and the location index
 * (_locationAuths). The descriptor, the user and domain name parts, and the Windows identity are
 * computed on first access and cached. The descriptor and the Windows identity are not serialized
 * and are rebuilt on demand after deserialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Diagnostics.CodeAnalysis;
using RalmeNex.Providers;
using System.Diagnostics;
using RalmeNex.Diagnostics;

namespace RalmeNex.Security.Principal {
    /// <summary>
    /// The fields marked NonSerialized are null after deserialization; only _descriptor and _wid
    /// are rebuilt later, because _securityInfo is read only inside the constructor.
    /// </summary>
    [Serializable]
    public class WELROZOGenericPrincipal : GenericPrincipal, IJSDPrincipal, ICachedItemComparer<IJSDPrincipal> {
        //Members specific for WELROZO
        List<int> _accessibleLocationIds = new List<int>();
        /// <summary>
        /// Assigned once by the constructor from the group authorizations; Groups, IsInGroup and
        /// GetNonRoleBasedGroups read it.
        /// </summary>
        List<GroupInfo> _groups = null;
        GroupAuthorizations _groupAuths = new GroupAuthorizations();
        /// <summary>
        /// Index keyed by location id: each entry holds the group authorizations that reach that
        /// location and the allowed account accesses back-filled for it in the constructor.
        /// </summary>
        LocationAuthorizations _locationAuths = new LocationAuthorizations();
        /// <summary>
        /// Null means "not parsed yet". A name with no domain part leaves _domainName null, so each
        /// read of Domain parses the name again.
        /// </summary>
        string _userName = null;
        string _domainName = null;
        PrincipalSources _source = PrincipalSources.Unknown;

        [NonSerialized]
        ISecurityInfo _securityInfo = null;
        /// <summary>
        /// Cache for Descriptor; after deserialization it is null and getDescriptor rebuilds it
        /// from the serialized authorization collections.
        /// </summary>
        [NonSerialized]
        WELROZOGenericPrincipalDescriptor _descriptor = null;
        [NonSerialized]
        WindowsIdentity _wid = null;
        /// <summary>
        /// Guards the one-time creation of _wid in the WindowsIdentity getter.
        /// </summary>
        object _widLock  = new object();

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="identity">The principal's IIdentity</param>
            /// <param name="roles"></param>
            /// <param name="groupAuths"></param>

        public WELROZOGenericPrincipal(IIdentity identity, string[] roles, IEnumerable<GroupAuthorization> groupAuths, PrincipalSources source)
                : base(identity, roles)  {
            // The timing scope wraps the whole build, including the three SecurityInfo lookups, so
            // the measured time covers them.
            using (Diagnostics.Timing.TimingScope.Create("WELROZOGenericPrincipal Creation")) {
                if (groupAuths == null) {
                    throw new ArgumentNullException("groupAuths");
                }
                _source = source;
                _groupAuths.AddRange(groupAuths);
                // If no security service is registered, or no groups come out of the
                // authorizations, the block below is skipped. The principal then has no locations
                // and no back-filled accounts, so every location-specific check returns false.
                _securityInfo = ServiceLocator.SecurityInfo;
                _groups = _groupAuths.GetGroupInfos();

                if (_groups.Count > 0 && _securityInfo != null) {
                    // Each account id returned for a group becomes an Allowed Account access on
                    // that group's authorization, keyed by the int id and named by its decimal
                    // text; for example, id 42 becomes SecurityAccess(42, "42", Account, Allowed).
                    // An Int32 key is what SecurityAccess requires for Account.
                    Dictionary<GroupInfo, int[]> accountsbygroup = _securityInfo.GetAccountIDsForGroups(_groups.ToArray());

                    foreach (GroupInfo key in accountsbygroup.Keys) {
                        GroupAuthorization gauth = _groupAuths.FindByGroupInfo(key);
                        foreach (int id in accountsbygroup[key]) {
                            gauth.SecurityAccess.Add(new SecurityAccess(id,id.ToString(),AccessTypes.Account, AuthorizationAccess.Allowed));
                        }
                    }
    
                    LocationAuthorization lauth = null;
                    // Inverts the group-to-location map into _locationAuths. Example: if groups A
                    // and B both list location 7, the first pass creates one LocationAuthorization
                    // for 7 holding A, the second adds B to it, and 7 appears once in
                    // _accessibleLocationIds.
                    Dictionary<GroupInfo, int[]> locationsbygroup = _securityInfo.GetLocationIDsForGroups(_groups.ToArray());
                    // Create Location Authorization objects from each GroupAuthorization
                    foreach (GroupInfo key in locationsbygroup.Keys) {
                        foreach (int id in locationsbygroup[key]) {
                            // A location shared by several groups is recorded only once.
                            if (!_accessibleLocationIds.Contains(id)) {
                                _accessibleLocationIds.Add(id);
                            }
                            lauth = _locationAuths.FindByLocation(id);
                            if (lauth != null) {
                                lauth.GroupAuthorizations.Add(_groupAuths.FindByGroupInfo(key));
                            } else {
                                _locationAuths.Add(new LocationAuthorization(id,
                                        new GroupAuthorizations(_groupAuths.FindByGroupInfo(key)),null));
                            }
                        }
                    }

                    // Only locations reached through some group are queried for accounts.
                    int[] ids = _locationAuths.GetLocationIDs().ToArray();
                    Dictionary<int, int[]> accountsbylocation = _securityInfo.GetAccountIDsForLocations(ids);
                     // Back fill accounts by location into location authorization
                    SecurityAccess secacc = null;
                    // Account ids returned for a location that has no entry in _locationAuths are
                    // dropped by the null check below.
                    foreach (int ekey in accountsbylocation.Keys) {
                        lauth = _locationAuths.FindByLocation(ekey);
                        foreach (int valkey in accountsbylocation[ekey]) {
                            secacc = new SecurityAccess(valkey, valkey.ToString(), AccessTypes.Account, AuthorizationAccess.Allowed);
                            if (lauth != null) {
                                lauth.AccountSecurityAccess.Add(secacc);
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// The getter returns a copy, so callers cannot change the list. The internal setter
        /// replaces only this list; _locationAuths, which the location checks use, is unchanged.
        /// </summary>
        public int[] AccessibleLocationIds {
            get { return _accessibleLocationIds.ToArray(); }
            internal set { _accessibleLocationIds = new List<int>(value); }
        }
        
        /// <summary>
        /// The one-argument check searches every group's role accesses, with no location filter.
        /// </summary>
        public override bool IsInRole([SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "role")]string role) {
            return IsInRole(role, null);
        }

        public override string ToString() {
            return string.Format("{0} Authenticated {1} ",
                this.Identity == null ? "No Itentity" : this.Identity.Name,
                this.Identity == null ? "False" : this.Identity.IsAuthenticated.ToString());
        }

        /// <summary>
        /// Built on first access and then cached; getDescriptor also stores the result in
        /// _descriptor.
        /// </summary>
        public IJSDPrincipalDescriptor Descriptor {
            get { if (_descriptor == null) _descriptor = getDescriptor(); return _descriptor; }
        }

        #endregion

        #region IsInRole Members

        /// <summary>
        /// Is the invokable principal in a role given a location
        /// </summary>
        /// <param name="role"></param>
        /// <param name="locationid"></param>
        /// <returns></returns>
        public bool IsInRole(string role, int? locationid) {
            // A null or empty role is rejected before any lookup.
            if (Utilities.IsNullOrEmpty(role)) {
                return false;
            }
            // With no location, any group authorization granting the role is enough. With a
            // location, only the groups the constructor linked to that location count, and an
            // unknown location falls through to false.
            if (locationid == null) {
                 // No location given, check all groups
                return (_groupAuths.FindByNameAndAccess(role, AccessTypes.Role).Count > 0);
            } else {
                // Check the groups authorized at the location
                LocationAuthorization lauth = _locationAuths.FindByLocation((int)locationid);
                if (lauth != null) {
                    return (lauth.GroupAuthorizations.FindByNameAndAccess(role, AccessTypes.Role).Count != 0);
                }
            }
            return false;
        }

        #endregion

        #region CanPerformTask and CanPerformOperation Members

        /// <summary>
        /// Is the invokable principal authorized to perform a task based upon a given location
        /// </summary>
        /// <param name="role"></param>
        /// <returns></returns>
        public bool CanPerformTask(string task, int? locationid) {
            // Same lookup as IsInRole, but it matches Task accesses.
            if (Utilities.IsNullOrEmpty(task)) {
                return false;
            }
            if (locationid == null) {
                // No location given, check all groups
                return (_groupAuths.FindByNameAndAccess(task, AccessTypes.Task).Count > 0);
            } else {
                // Check the groups authorized at the location
                LocationAuthorization lauth = _locationAuths.FindByLocation((int)locationid);
                if (lauth != null) {
                    return (lauth.GroupAuthorizations.FindByNameAndAccess(task, AccessTypes.Task).Count != 0);
                }
            }
            return false;

        }

        /// <summary>
        /// Is the principal authorized to perform an operation based up a given locationd
        /// </summary>
        /// <param name="role"></param>
        /// <returns></returns>
        public bool CanPerformOperation(string operation, int? locationid) {
            // Same lookup as IsInRole, but it matches Operation accesses.
            if (Utilities.IsNullOrEmpty(operation)) {
                return false;
            }
            if (locationid == null) {
                // No location given, check all groups
                return (_groupAuths.FindByNameAndAccess(operation, AccessTypes.Operation).Count > 0);
            } else {
                // Check the groups authorized at the location
                LocationAuthorization lauth = _locationAuths.FindByLocation((int)locationid);
                if (lauth != null) {
                    return (lauth.GroupAuthorizations.FindByNameAndAccess(operation, AccessTypes.Operation).Count != 0);
                }
            }
            return false;
        }
        #endregion

        #region WhereInRole and CanPerformTask Members

        /// <summary>
        /// Where is the invokable principal in a role
        /// </summary>
        /// <param name="role"></param>
        /// <returns>List of Location IDs</returns>
        public  List<int> WhereInRole(string role){
            // Returns the ids of the locations whose linked groups grant the role; only locations
            // built in the constructor can appear.
            return _locationAuths.FindByNameAndAccess(role, AccessTypes.Role);
        }

        /// <summary>
        /// Where is the principal authorized to perform a task
        /// </summary>
        /// <param name="role"></param>
        /// <returns></returns>
        public List<int> WhereCanPerformTask(string task) {
            return _locationAuths.FindByNameAndAccess(task, AccessTypes.Task);
        }

        #endregion

        /// <summary>
        /// Groups to which the principal has authorization
        /// </summary>
        public GroupInfo[] Groups {
            // Returns a copy, so callers cannot change the principal's group list.
            get { return _groups.ToArray(); }
        }

        /// <summary>
        /// The user name without the domain for the principal
        /// </summary>
        public string ShortName {
            get {
                // Parsing fills both _userName and _domainName at once, so ShortName and Domain
                // share one parse.
                if (_userName == null) parseUserName();
                return _userName;
            }
        }

        /// <summary>
        /// The Domain name for the principal
        /// </summary>
        public string Domain {
            get {
                if (_domainName == null) parseUserName();
                return _domainName;
            }
        }

        private void parseUserName() {
            if (this.Identity != null && !Utilities.IsNullOrEmpty(this.Identity.Name)) {
                string[] parts;
                if (this.Identity.Name.Contains(@"\")) {
                    parts = this.Identity.Name.Split(new string[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 1) {
                        _userName = parts[1]; _domainName = parts[0]; 
                    } else {
                        _userName = parts[0];
                    }
                } else {
                    parts = this.Identity.Name.Split(new string[] { "@" }, StringSplitOptions.RemoveEmptyEntries);
                    _userName = parts[0];
                    if (parts.Length > 1) {
                        _domainName = parts[1];
                    }
                }
            }
        }

        /// <summary>
        /// Groups to which the principal has authorization at a given location
        /// </summary>
        /// <returns>List of GroupInfo</returns>
        public List<GroupInfo> GroupsAtLocation(int? locationid) {
            // A null location returns every group from the authorizations. An unknown location
            // returns a new empty list rather than null.
            if (locationid == null) {
                return _groupAuths.GetGroupInfos();
            } else {
                LocationAuthorization loc = _locationAuths.FindByLocation((int)locationid);
                if (loc != null) {
                    return loc.GroupAuthorizations.GetGroupInfos();
                }
            }
            return new List<GroupInfo>();
        }

        /// <summary>
        /// Accounts a principal can access aggregated across groups memberships given a location
        /// </summary>
        /// <param name="locationid">optional. The location being queried</param>
        /// <returns>list of account ids</returns>
        public List<int> AccountsAtLocation(int? locationid) {
            // Both the null-location case and the aggregation across groups are handled by the
            // location collection.
            return _locationAuths.AccountsAtLocation(locationid);
        }

        /// <summary>
        /// Can the principal access a given account id at a location
        /// </summary>
        /// <param name="accountid">The account id (ex: AccountId of Account)</param>
        /// <param name="locationid">optional. The location to be checked</param>
        /// <returns>bool</returns>
        public bool CanAccessAcount(int accountid, int? locationid) {
            // Access needs both checks: the location index must allow the account at the location,
            // and some group authorization must allow it.
            return (_locationAuths.CanAccessAcount(accountid, locationid) && _groupAuths.CanAccessAcount(accountid));
        }


        /// <summary>
        /// Is the invokable principal in a group 
        /// </summary>
        /// <param name="role"></param>
        /// <returns></returns>
        public bool IsInGroup(string groupName)  {
            // Matches by group name, using string.Equals, which is ordinal and case-sensitive.
            return _groups.Exists(delegate(GroupInfo info) { 
                return info.Name.Equals(groupName);
            });
        }

        /// <summary>
        /// Matches with GroupInfo.Equals rather than by name.
        /// </summary>
        public bool IsInGroup(GroupInfo group) {
            return _groups.Exists(delegate(GroupInfo info) {
                return info.Equals(group);
            });
        }


        /// <summary>
        /// Returns GroupInfo for each group that is not based upon role membership  
        /// </summary>
        /// <returns>Array of GroupInfo</returns>
        public GroupInfo[] GetNonRoleBasedGroups() {
            // Collects each group that appears among any location's group authorizations. A group
            // linked to several locations is added once per occurrence, so the array can hold
            // repeats.
            List<GroupInfo> grps = new List<GroupInfo>();
            foreach (GroupInfo grp in _groups) {
                foreach (var lauth in _locationAuths) {
                    lauth.GroupAuthorizations.ForEach(ga => {
                        if (ga.GroupName.Equals(grp)) grps.Add(grp);
                     });
                }
            }
            return grps.ToArray();
        }

        /// <summary>
        /// Task names from the groups come first. Names from the location index are appended only
        /// when not already present.
        /// </summary>
        public string[] GetTaskCapabilities() {
            List<string> tasks = new List<string>();
            tasks.AddRange(_groupAuths.GetTaskCapabilities());
            foreach (var task in _locationAuths.GetTaskCapabilities()) {
                if(!tasks.Contains(task)) tasks.Add(task);
            }
            return tasks.ToArray<string>();
        }

        public bool IsMatch(IJSDPrincipal compareTo    ) {
            // Two principals match when their identity names are equal ignoring case; roles and
            // authorizations are not compared.
            return this.Identity.Name.Equals(compareTo.Identity.Name,StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first pass walks each location and records its groups and allowed accounts. The
        /// second pass walks all group authorizations, including groups tied to no location, and
        /// records memberships and account, role and task capabilities. Group memberships are kept
        /// unique by group name across both passes.
        /// </summary>
        private WELROZOGenericPrincipalDescriptor getDescriptor() {
            if (_descriptor == null) {
                _descriptor = new WELROZOGenericPrincipalDescriptor(this.Identity.Name, this.Identity.AuthenticationType);

                foreach (var lauth in _locationAuths) {
                    LocationAccessDescriptor lad = null;
                    _descriptor.AccessibleLocations.Find(delegate(LocationAccessDescriptor obj) { 
                        return obj.LocationId == lauth.Location;
                    }); 
                        
                    if (lad == null) {
                        lad = new LocationAccessDescriptor(lauth.Location);
                        _descriptor.AccessibleLocations.Add(lad);
                    }

                    foreach (var gauth in lauth.GroupAuthorizations) {
                            // Groups are compared by name, so two GroupInfo objects with the same
                            // name count once per location.
                            GroupInfo grpinfo = lad.Groups.Find(group => group.Name == gauth.GroupName.Name);
                            if (grpinfo == null) {
                                lad.Groups.Add(gauth.GroupName);
                            }

                            GroupInfo gaginfo = _descriptor.GroupMemberships.Find(parm => gauth.GroupName.Name == parm.Name);
                            if (gaginfo == null) {
                                _descriptor.GroupMemberships.Add(gauth.GroupName);
                            }
                    }

                    foreach (ISecurityAccess secAcc in lauth.AccountSecurityAccess) {
                        // Only Allowed Account accesses become account descriptors. Each account
                        // descriptor gathers the distinct location ids it was found at.
                        if (secAcc.AccessType == AccessTypes.Account &&
                                secAcc.Access == AuthorizationAccess.Allowed) {
                            AccountAccessDescriptor aad = _descriptor.AccessibleAccounts.Find(
                              delegate(AccountAccessDescriptor d) {
                                  return (secAcc.AccessType == AccessTypes.Account &&
                                      secAcc.Access == AuthorizationAccess.Allowed &&
                                      (int)(secAcc.Key) == (d.AccountId));
                               });

                            if (aad == null) {
                                aad = new AccountAccessDescriptor((int)secAcc.Key);
                                _descriptor.AccessibleAccounts.Add(aad);
                            }
                            Debug.Assert(aad != null);
                            // A location is added to an account once, even if several groups
                            // back-filled the same account there.
                            if (!aad.LocationIds.Contains(lauth.Location)) {
                                aad.LocationIds.Add(lauth.Location);
                            }

                        }

                    }

                }

                // This pass also covers groups that reach no location, so their memberships and
                // capabilities still appear.
                foreach (var ga in _groupAuths) {
                    GroupInfo gaginfo = _descriptor.GroupMemberships.Find(parm => ga.GroupName.Name == parm.Name);
                    if (gaginfo == null) {
                        _descriptor.GroupMemberships.Add(ga.GroupName);
                    }

                    foreach (SecurityAccess sa in ga.SecurityAccess) {
                        // Every access that is not Denied is described. Access types other than
                        // Account, Role and Task are ignored by the switch.
                        if (sa.Access != AuthorizationAccess.Denied) {
                            switch (sa.AccessType) {
                                case AccessTypes.Account:
                                    // The cast to int relies on SecurityAccess accepting only
                                    // Int32 keys for Account accesses.
                                    AccountAccessDescriptor aad = _descriptor.AccessibleAccounts.Find(a => (int)(sa.Key) == a.AccountId);                                        
                                    if (aad == null) {
                                        aad = new AccountAccessDescriptor((int)sa.Key);
                                        _descriptor.AccessibleAccounts.Add(aad);
                                    }
                                    // An account reached through the same group more than once
                                    // lists that group once.
                                    if (!aad.Groups.Contains(ga.GroupName)) aad.Groups.Add(ga.GroupName);
                                    break;
                                case AccessTypes.Role:
                                    // Role and task keys are strings, as SecurityAccess enforces
                                    // for those access types.
                                    RoleCapabilityDescriptor rcd = _descriptor.RoleCapabilities.Find(r => (string)(sa.Key) == r.RoleName);
                                    if (rcd == null) {
                                        rcd = new RoleCapabilityDescriptor((string)sa.Key);
                                        _descriptor.RoleCapabilities.Add(rcd);
                                    }
                                    if (!rcd.FromGroups.Contains(ga.GroupName)) rcd.FromGroups.Add(ga.GroupName);
                                    break;
                                case AccessTypes.Task:
                                    TaskCapabilityDescriptor tcd = _descriptor.TaskCapabilities.Find(t => (string)(sa.Key) == t.TaskName);
                                    if (tcd == null) {
                                        tcd = new TaskCapabilityDescriptor((string)sa.Key);
                                        _descriptor.TaskCapabilities.Add(tcd);
                                    }
                                    break;
                            }

                        }
                    }
                }
            }
            return _descriptor;
        }

        public PrincipalSources Source {
            get { return _source; }
        }

        public WindowsIdentity WindowsIdentity {
            get {
                // Only Windows-sourced principals get an identity; for any other source the getter
                // returns null.
                if (this.Source == PrincipalSources.Windows) {
                    if (_wid == null) {
                        lock (_widLock) {
                            // The second null check inside the lock means concurrent first callers
                            // create only one WindowsIdentity.
                            if (_wid == null) {
                                _wid = new WindowsIdentity(this.Identity.Name);
                            }
                        }
                    }
                }
                return _wid;
            }
        }
    }
}
