/*
 * Holds, for one location ID, its group authorizations and a list of per-account security access
 * entries, and answers whether an account may be accessed there. CanAccessAcount asks the group
 * authorizations first and only then looks for a matching allowing entry in the list.
 * AccessibleAccounts runs that same check for every entry's key.
 */
using System;
using System.Collections.Generic;

namespace RalmeNex.Security.Principal
{
	[Serializable]
    internal class LocationAuthorization
    {
        private int _locID = 0;
        private GroupAuthorizations _groupAuths = null;
        private List<ISecurityAccess> _securityAccess = null;

        /// <summary>
        /// Location must be greater than zero and groupAuths non-null. A null account list becomes
        /// an empty list, so the later FindIndex and FindAll calls need no null checks; a non-null
        /// list is stored as given, not copied.
        /// </summary>
        public LocationAuthorization(int location, GroupAuthorizations groupAuths, List<ISecurityAccess> accountSecurityAccess)
        {
            if (location <= 0)
                throw new ArgumentOutOfRangeException("location", "Value must be greater than 0");

            if (groupAuths == null)
                throw new ArgumentNullException("groupAuth");

            _groupAuths = groupAuths;

            if (accountSecurityAccess == null)
                _securityAccess = new List<ISecurityAccess>();
            else
                _securityAccess = accountSecurityAccess;

            _locID = location;
        }

        public GroupAuthorizations GroupAuthorizations { get { return _groupAuths; } }

        public List<ISecurityAccess> AccountSecurityAccess { get { return _securityAccess; } }

        public int Location { get { return _locID; } }

        public bool CanAccessAcount(int accountid)
        {
            //Group auth takes precedence over account auth because we deny is evil
            if (_groupAuths.CanAccessAcount(accountid))
                return true;
            //Otherwise reach into the account sec auths...
            else
            {
                // Matches only entries that are Account-typed, Allowed and whose Key equals
                // accountid, so entries of any other type or access value never grant access and
                // cannot undo a group grant.
                bool hit = _securityAccess.FindIndex(sa =>
                    {
                        if (sa.AccessType == AccessTypes.Account && sa.Access == AuthorizationAccess.Allowed &&
                            sa.Key.Equals(accountid))
                        {
                            return true;
                        }
                        else
                            return false;
                    }) == -1 ? false : true;

                return hit;
            }
        }


        /// <summary>
        /// Only keys in the account list are checked, so accounts reachable solely through group
        /// authorizations are not returned, and an account listed in several entries is added once
        /// per entry.
        /// </summary>
        public List<int> AccessibleAccounts()
        {
            List<int> accounts = new List<int>();
            //Every account in the account security list is checked through CanAccessAcount,
            //which fires off a predicate call for each entry.
            _securityAccess.FindAll(
                (ISecurityAccess sa) =>
                {
                    //This causes O(n^2) prediacte querying...
                    if (CanAccessAcount((int)sa.Key))
                    {
                        accounts.Add((int)sa.Key);
                    }
                    // Returning false keeps FindAll's own result empty; the list is filled as a
                    // side effect and FindAll's return value is discarded.
                    return false;
                }
                );

            return accounts;
        }
    }
}
