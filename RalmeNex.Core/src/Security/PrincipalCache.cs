/*
 * Caches principals keyed by identity name and builds them on demand in OnGet. Once
 * AddExternalIdentity has wired a handler, identities whose AuthenticationType is "cookie" get a
 * generic principal with no roles or group authorizations; all others are built by
 * AuthNZ.GetPrincipalInternal. The constructor reads the age interval from application settings.
 * PrincipalCacheFilters separately tests principals against lists of group and user names and
 * counts the hits.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using RalmeNex.Security.Principal;
using log4net;
using RalmeNex.Diagnostics;
namespace RalmeNex.Security
{
    [Serializable]
    public class PrincipalCache : SparseCache<IJSDPrincipal, PrincipalCache.IdentityKey>
    {
        public static IdentityKey CreateKey(IIdentity identity)
        {
            return new IdentityKey(identity);
        }

        /* Normally this delegate would not be needed, however in the case where
         * a cache refresh occurs AFTER a ProviderKey has been thrown away and
         * recreated, we need to refresh the cache as if is contained a now very
         * stale principal. Therefore, where the Get method of the cache can serve
         * as a mechanism to refresh and object based on a key (which may be new),
         * it does not have the provider information needed to repull the IIdentity info
         * if it were to build a KeyValuePair<IdentityKey, IJSDPrincipal>. As a result
         * we need to store the IIdentity reference out-of-band so the Get method can
         * also correctly refresh the cache.
         * 
         * Serialization cannot occur when using a delegate...
         */
        [NonSerialized]
        private OnGetHandler OnExternalGet;
        public static readonly string PrincipalCacheAgeSettingName = "jaguar.principalcache.ageinterval";

        /// <summary>
        /// A missing or unparsable setting leaves AgeInterval unassigned and logs a warning; a
        /// value such as "00:30:00" parses to a thirty-minute interval.
        /// </summary>
        public PrincipalCache()
        {
            TimeSpan ageInterval = TimeSpan.Zero;
            string principalAge = System.Configuration.ConfigurationManager.AppSettings[PrincipalCacheAgeSettingName];
            if (TimeSpan.TryParse(principalAge, out ageInterval))
                AgeInterval = ageInterval;
            else
                Log.WarnFormat("Invalid value for 'jaguar.principalcache.ageinterval' setting: [{0}]; defaulting to 0 (never)", principalAge);
        }

        public override CacheName Name
        {
            get { return CacheName.Principal; }
        }

        protected override IJSDPrincipal OnGet(IdentityKey key)
        {
            
            // The handler is used only for cookie identities, compared ignoring case, so Windows
            // or other identities still go to AuthNZ even after AddExternalIdentity has run.
            if (OnExternalGet != null && key.Data.AuthenticationType.Equals("cookie", StringComparison.OrdinalIgnoreCase))
            {
                if (Log.IsDebugEnabled)
                    Log.Debug("OnExternalGet is wired up, calling out to get an exteranl principal.");
                return OnExternalGet(key);
            } else
                return AuthNZ.GetPrincipalInternal(key.Data);
        }

        protected override string OnGetKeyDescriptor(IdentityKey key)
        {
            if (key == null)
                return "[null]";
            else
                return key.Data.Name;
        }

        protected override string OnGetItemDescriptor(IJSDPrincipal item)
        {
            if (item == null || item.Identity == null)
                return "[null]";
            else
                return item.Identity.Name;
        }

        /// <summary>
        /// The handler is attached only while the field is null, so repeated calls do not add
        /// duplicate subscriptions. Because the field is not serialized, a deserialized cache has
        /// no handler until this method runs again. Get's result is discarded; the call is made for
        /// the caching it triggers.
        /// </summary>
        public void AddExternalIdentity(IIdentity identity)
        {
            IdentityKey key = new IdentityKey(identity);

            if (OnExternalGet == null)
                OnExternalGet += new OnGetHandler(principal_onexternal);
            Get(key);
            
        }

        IJSDPrincipal principal_onexternal(IdentityKey key)
        {
            if (Log.IsDebugEnabled)
                Log.DebugFormat("Injecting WELROZOGenericPrincipal for [{0}] type: [{1}]", key.Data.Name, key.Data.AuthenticationType);
            // Empty role and group-authorization lists are passed, and the source is Cookie when
            // AuthenticationType is "cookie" in any case, otherwise Windows.
            return new Security.Principal.WELROZOGenericPrincipal(key.Data, new List<String>().ToArray(), new List<GroupAuthorization>(), key.Data.AuthenticationType.Equals("cookie", StringComparison.OrdinalIgnoreCase) ? PrincipalSources.Cookie : PrincipalSources.Windows);
        }

        [Serializable]
        public class IdentityKey
        {
            private IIdentity _data;

            public IdentityKey(IIdentity data)
            {
                _data = data ?? throw new ArgumentNullException("data");
            }

            public IIdentity Data
            {
                get { return _data; }
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;

                IdentityKey other = obj as IdentityKey;
                if (other == null)
                    return false;

                // Only the identity name is compared, ignoring case and authentication type, so
                // "DOMAIN\bob" and "domain\Bob" map to the same key.
                return this.Data.Name.Equals(other.Data.Name, StringComparison.OrdinalIgnoreCase);
            }

            public override int GetHashCode()
            {
                int result;
                // Lower-casing before hashing gives names that differ only in case, as in the
                // Equals example, the same hash.
                int strHash = _data.Name.ToLower().GetHashCode();
                result = strHash;
                return result;
            }
        }


        private delegate IJSDPrincipal OnGetHandler(IdentityKey key);
    }


    [Serializable]
    public class PrincipalCacheFilters
    {
        private static ILog _log = LogManager.GetLogger(typeof(PrincipalCacheFilters));

        private int _matchCount = 0;

        public PrincipalCacheFilters()
        {
            // Both lists start empty, so a new filter matches nothing until names are added.
            GroupNames = new List<String>();
            UserNames = new List<String>();
        }

        public bool MatchesGroups(IJSDPrincipal principal)
        {
            bool hit = false;
            // hit is never reset once true, so _matchCount rises for the first matching group and
            // for every group after it. With groups A, B and C and a match only on B, the count
            // rises by 2, and every group is still queried.
            foreach (string groupName in GroupNames)
            {
                hit |= principal.IsInGroup(groupName);
                if (hit)
                    _matchCount++;
            }

            return hit;
        }

        public bool MatchesUsers(IJSDPrincipal principal)
        {
            bool hit = false;
            // The loop stops at the first name that matches ignoring case, so each call adds at
            // most one to _matchCount.
            foreach (string username in UserNames)
            {
                bool match = principal.Identity.Name.Equals(username, StringComparison.OrdinalIgnoreCase);

                if (_log.IsDebugEnabled)
                    _log.DebugFormat("Filter {2} for [{0}] against principal [{1}]", username, principal.Identity.Name, match ? "hits" : "does not hit");

                hit |= match;
                if (hit)
                {
                    _matchCount++;
                    break;
                }
            }

            return hit;
        }

        public List<String> GroupNames { get; set; }
        public List<String> UserNames { get; set; }

        /// <summary>
        /// The count accumulates over every MatchesGroups and MatchesUsers call on this instance
        /// and nothing in this class resets it.
        /// </summary>
        public int MatchCount { get { return _matchCount; } }
    }
}
