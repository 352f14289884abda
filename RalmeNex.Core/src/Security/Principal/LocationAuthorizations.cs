/*
 * Holds a principal's authorizations per location, keyed by each entry's Location number. It
 * answers where a role or task is granted, which groups and accounts apply, and whether an account
 * is reachable. Most queries take a nullable location id: null searches every location, and a
 * value looks only at the first entry with that Location. The work for each location is passed on
 * to that entry's GroupAuthorizations and AccessibleAccounts.
 */
using System;
using System.Security.Principal;
using System.Collections.Generic;
using RalmeNex.Providers;

namespace RalmeNex.Security.Principal
{
    [Serializable]
    class LocationAuthorizations : List<LocationAuthorization>
    {
        public LocationAuthorizations(IList<LocationAuthorization> list)
            : base(list)
        {
        }

        public LocationAuthorizations()
            : base()
        {
        }

        /// <summary>
        /// Returns ids of locations where some group grants the named role, in list order;
        /// WhereCanPerformTask does the same for Task entries.
        /// </summary>
        public List<int> WhereInRole(string role)
        {
            List<int> returnlist = new List<int>();
            returnlist = this.FindByNameAndAccess(role, AccessTypes.Role);
            return returnlist;
        }

        public List<int> WhereCanPerformTask(string task)
        {
            List<int> returnlist = new List<int>();
            returnlist = this.FindByNameAndAccess(task, AccessTypes.Task);
            return returnlist;
        }

        public List<GroupInfo> GroupsAtLocation(int? locationid)
        {
            // With no location, groups from every location are merged, and Contains drops a group
            // already seen under GroupInfo's Equals, so each appears once.
            if (!locationid.HasValue)
            {
                List<GroupInfo> gis = new List<GroupInfo>();
                // The predicate returns false every time, so FindAll only drives the loop and its
                // result is thrown away.
                this.FindAll(delegate (LocationAuthorization la)
                {
                    foreach (GroupInfo gi in la.GroupAuthorizations.GetGroupInfos())
                    {
                        if (!gis.Contains(gi))
                        {
                            gis.Add(gi);
                        }
                    }
                    return false;
                });
                return gis;
            }
            else
            {
                // An unknown location yields an empty list rather than null, so callers can
                // iterate the result directly.
                LocationAuthorization temp = this.FindByLocation(locationid.Value);
                if (temp != null)
                {
                    return temp.GroupAuthorizations.GetGroupInfos();
                }
                else
                {
                    return new List<GroupInfo>();
                }
            }
        }

        public List<int> FindByNameAndAccess(string name, AccessTypes access)
        {
            // A name rejected by Utilities.IsNullOrEmpty returns an empty list without visiting
            // any entry.
            if (Utilities.IsNullOrEmpty(name)) return new List<int>(); // no need to perform an extensive search
            GroupAuthorizations gas = null;
            LocationAuthorizations las = new LocationAuthorizations(FindAll(
                delegate(LocationAuthorization la)
                {
                    // Entries with a null or empty group list are skipped. gas is overwritten for
                    // each location, and only its count decides whether that location is kept.
                    if ((la.GroupAuthorizations == null) || (la.GroupAuthorizations.Count == 0)) { return false; }
                    gas = la.GroupAuthorizations.FindByNameAndAccess(name, access);
                    return (gas.Count > 0) ? true : false;
                }));
            // For example, entries at locations 3 and 7 where only 7 has a group matching the name
            // give [7].
            return las.GetLocationIDs();
        }

        public LocationAuthorization FindByLocation(int location)
        {
            // Returns the first entry whose Location matches, or null, so a later entry with the
            // same Location is never reached.
            int index = FindIndex(delegate(LocationAuthorization la)
            {
                if (la.Location == location) { return true; }
                return false;
            });
            return (index == -1) ? null : this[index];
        }

        public List<int> GetLocationIDs()
        {
            List<int> temp = new List<int>();
            FindAll(delegate(LocationAuthorization match) { temp.Add(match.Location); return false; });
            return temp;
        }

        public List<int> AccountsAtLocation(int? locationid)
        {
            List<int> accouts = new List<int>();
            List<int> tempAcct = null;

            // With no location, accounts from every location are merged without duplicates;
            // locations giving [1,2] and [2,5] yield [1,2,5].
            if (!locationid.HasValue)
            {
                this.FindAll(delegate(LocationAuthorization la)
                {
                    tempAcct = la.AccessibleAccounts();
                    foreach (int i in tempAcct)
                    {
                        if (!accouts.Contains(i))
                        {
                            accouts.Add(i);
                        }
                    }
                    return false;
                });
            }
            else
            {
                // With a location, the first matching entry's AccessibleAccounts result is
                // returned as is. If no entry has that Location, the empty list created above is
                // returned.
                this.Find(delegate(LocationAuthorization la)
                {
                    if (la.Location == locationid)
                    {
                        accouts = la.AccessibleAccounts();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                });
            }
            return accouts;
        }

        public bool CanAccessAcount(int accountid, int? locationid)
        {
            // With no location, any entry that grants the account is enough. With one, only that
            // location counts, and an unknown location gives false.
            if (!locationid.HasValue)
            {
                int index = this.FindIndex(delegate(LocationAuthorization la) { return la.CanAccessAcount(accountid); });
                return (index == -1) ? false : true;
            }
            else
            {
                LocationAuthorization la = this.FindByLocation(locationid.Value);
                if (la != null)
                {
                    return la.CanAccessAcount(accountid);
                }
                else
                {
                    return false;
                }
            }
        }

        public string[] GetTaskCapabilities()
        {
            List<string> tasks = new List<string>();
            // Merges allowed task names across every group at every location, each name once in
            // first-seen order.
            this.ForEach(delegate(LocationAuthorization locAuth) 
            { locAuth.GroupAuthorizations.ForEach(delegate(GroupAuthorization grpAuth)
                { foreach (ISecurityAccess access in grpAuth.SecurityAccess) 
                // need to find out if Task is allowed access and not already added etc.)
                    if (access.AccessType == AccessTypes.Task && access.Access == AuthorizationAccess.Allowed)
                        {
                            if(!tasks.Contains(access.Name))
                                tasks.Add(access.Name);
                        }
                }); 
            });
            return tasks.ToArray();
        }
    }
}
