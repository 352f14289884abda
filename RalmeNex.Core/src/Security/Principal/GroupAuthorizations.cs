/*
 * Wraps a list of group authorizations with lookups by group, by name and access type, and by
 * account, plus a merge of allowed task names. LocationAuthorizations calls these methods once for
 * each location it holds.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using RalmeNex.Providers;

namespace RalmeNex.Security.Principal
{
    [Serializable]
    class GroupAuthorizations : List<GroupAuthorization>
    {
        public GroupAuthorizations(IList<GroupAuthorization> list)
            : base(list)
        {
        }

        public GroupAuthorizations()
            : base()
        {
        }

        public GroupAuthorizations(GroupAuthorization groupAuth)
        {
            this.Add(groupAuth);
        }

        /// <summary>
        /// Returns the first entry whose GroupName equals the given GroupInfo under GroupInfo's own
        /// Equals, or null when none does.
        /// </summary>
        public GroupAuthorization FindByGroupInfo(GroupInfo groupInfo)
        {
            int index = FindIndex(delegate(GroupAuthorization match) 
            { if (match.GroupName.Equals(groupInfo)) 
                { return true; } 
                return false; 
            });
            return (index == -1) ? null : this[index];
        }

        public List<GroupInfo> GetGroupInfos()
        {
            List<GroupInfo> gis = new List<GroupInfo>();
            // FindAll serves only as a loop here: the predicate always returns false, so its
            // result is discarded and each GroupName is collected in list order, duplicates kept.
            this.FindAll(delegate(GroupAuthorization match) { gis.Add(match.GroupName); return false; });
            return gis;
        }

        public GroupAuthorizations FindByNameAndAccess(string name, AccessTypes access)
        {
            // The matching entries go into a new collection, which is empty rather than null when
            // nothing matches.
            return new GroupAuthorizations(this.FindAll(delegate(GroupAuthorization ga) { return ga.CheckAccess(name, access); }));
        }

        public bool CanAccessAcount(int accountid)
        {
            int index = this.FindIndex(delegate(GroupAuthorization ga) { return ga.CanAccessAcount(accountid); });
            return (index == -1) ? false : true;
        }
        
        public string[] GetTaskCapabilities()
        {
            List<string> tasks = new List<string>();
            this.ForEach(delegate(GroupAuthorization grpAuth )
            {
                // Only Task entries marked Allowed count, and Contains keeps each name once in
                // first-seen order, so a task granted by two groups appears once.
                foreach (ISecurityAccess access in grpAuth.SecurityAccess)
                    // need to find out if Task is allowed access and not already added etc.)
                    if (access.AccessType == AccessTypes.Task && access.Access == AuthorizationAccess.Allowed)
                    {
                        if (!tasks.Contains(access.Name))
                            tasks.Add(access.Name);
                    }
            });
            return tasks.ToArray();
        }
    }
}
