/*
 * Static helpers for authentication and for finding principals. Credentials are checked through
 * the ASP.NET Membership provider, and user names are turned into the name@domain form. Windows
 * identities come from the HTTP request or the process, or are built from that form. Principals
 * are fetched, searched and invalidated through the central cache manager's PrincipalCache, keyed
 * by PrincipalCache.CreateKey on an identity, and GetCurrentPrincipal reuses a principal already
 * on the thread before falling back to that cache.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Security;
using RalmeNex.Diagnostics;
using RalmeNex.Providers;
using NetSqlAzMan;
using NetSqlAzMan.Interfaces;

namespace RalmeNex.Security
{
    public static class AuthNZ
    {
        public static bool IsValidUser(string username, string password) {
            return Membership.ValidateUser(username, password);
        } // IsValidUser

        /// <summary>
        /// Returns a name that already contains "@" unchanged; "CORP\jdoe" becomes "jdoe@CORP", and
        /// a bare "jdoe" gets the process's Environment.UserDomainName appended. A null name throws
        /// at the Contains call.
        /// </summary>
        public static string GetUserPrincipalName(string userName) {
            string retVal = userName;
            if (userName.Contains("@")) {
                return userName;
            }
            else {
                int idx = retVal.IndexOf('\\');
                // Requiring idx > 0 keeps a leading backslash from counting as a domain separator,
                // so "\jdoe" falls to the else branch and keeps its backslash.
                if (idx > 0) {
                    string domain = retVal.Substring(0, idx);
                    string name = retVal.Substring(idx + 1);
                    retVal = name + "@" + domain;
                }
                else {
                    retVal = userName + "@" + Environment.UserDomainName;
                }

                return retVal;
            }
        }

        /// <summary>
        /// Name matches are case-insensitive. The request's Windows identity is taken first, then
        /// the process identity, and a new identity is built from the name@domain form only when
        /// neither has the requested name.
        /// </summary>
        public static WindowsIdentity GetWindowsIdentity(string username) {
            WindowsIdentity windowsIdentity = null;
            HttpContext context = HttpContext.Current;
            if (context != null
                && context.User != null
                && context.User.Identity is WindowsIdentity && string.Compare(username, context.User.Identity.Name, true) == 0) {
                // This prevents a 403 exception when connected to SQL Server.
                windowsIdentity = (WindowsIdentity)HttpContext.Current.User.Identity;
            }
            else if (WindowsIdentity.GetCurrent().Name.Equals(username, StringComparison.OrdinalIgnoreCase)) {
                windowsIdentity = WindowsIdentity.GetCurrent();
            }

            if (windowsIdentity == null) {
                windowsIdentity = new WindowsIdentity(GetUserPrincipalName(username));
            }

            return windowsIdentity;
        } // GetWindowsIdentity

        /// <summary>
        /// Wraps the name in a GenericIdentity so the lookup goes through the same keyed path as
        /// the identity overloads.
        /// </summary>
        public static IJSDPrincipal GetPrincipal(string userName) {
            return GetPrincipal(new GenericIdentity(userName));
        } // GetPrincipal

        public static IJSDPrincipal GetPrincipal(string userName, bool forceReload) {
            return GetPrincipal(new GenericIdentity(userName), forceReload);
        } // GetPrincipal

        /// <summary>
        /// Gets the principal for the specified identity.
        /// </summary>
        public static IJSDPrincipal GetPrincipal(IIdentity identity) {
            // Passes false for the reload flag, while the overload below forwards the caller's
            // choice.
            return CentralCacheManager.GetCentralCacheManager().PrincipalCache.Get(PrincipalCache.CreateKey(identity), false);
        } // GetPrincipal

        /// <summary>
        /// Gets the principal for the specified identity.
        /// </summary>
        public static IJSDPrincipal GetPrincipal(IIdentity identity, bool forceReload) {
            return CentralCacheManager.GetCentralCacheManager().PrincipalCache.Get(PrincipalCache.CreateKey(identity), forceReload);
        } // GetPrincipal

        /// <summary>
        /// Searches the cache with Find and a filter holding this one user name, instead of calling
        /// Get with a key.
        /// </summary>
        public static IJSDPrincipal PeekPrincipal(string username) {
            IJSDPrincipal retVal = null;
            PrincipalCacheFilters filters = new PrincipalCacheFilters();
            filters.UserNames.Add(username);
            retVal = CentralCacheManager.GetCentralCacheManager().PrincipalCache.Find(filters.MatchesUsers);
            return retVal;
        } // PeekPrincipal

        internal static IJSDPrincipal GetPrincipalInternal(IIdentity identity) {
            return Providers.Groups.GetPrincipalInternal(identity);
        } // GetPrincipal

        public static IJSDPrincipal GetCurrentPrincipal() {
            // This will keep us from taking multiple hits to the DB...
            IJSDPrincipal retVal = Thread.CurrentPrincipal as IJSDPrincipal;
            if (retVal != null) {
                return retVal;
            }
            else {
                // Uses the process Windows identity, not the HTTP request user, copying its name
                // and authentication type into a GenericIdentity, the same identity type the
                // string overloads pass to the cache.
                IIdentity id = WindowsIdentity.GetCurrent();
                GenericIdentity gid = new GenericIdentity(id.Name, id.AuthenticationType);

                return GetPrincipal(gid);
            }
        } // GetCurrentPrincipal

        public static string GetCurrentUserName() {
            string userDomain = null;
            try {
                userDomain = Environment.UserDomainName;
            }
            catch(Exception) {}
            string userName = Environment.UserName;
            return string.Format("{0}{1}{2}", Utilities.IsNullOrEmpty(userDomain) ? string.Empty : userDomain, 
                                              Utilities.IsNullOrEmpty(userDomain) ? string.Empty : @"\", 
                                              userName);
        } // GetCurrentUserName

        /// <summary>
        /// Gets the current principal name.
        /// </summary>
        /// <param name="applicationUserOnly">If true only gets name of an application user -- not the windows user.</param>
        /// <returns>Current principal name or null.</returns>
        public static string GetCurrentPrincipalName(bool applicationUserOnly) {
            string name = null;

            IJSDPrincipal currentPrincipal = null;
            // Any exception from the principal lookup is swallowed and treated as no principal.
            try {
                currentPrincipal = GetCurrentPrincipal();
            }
            catch (Exception) {}
            // With no application principal, the process Windows user name is returned only when
            // applicationUserOnly is false; otherwise the result stays null.
            if (currentPrincipal == null && !applicationUserOnly) {
                IIdentity windowsIdentity = WindowsIdentity.GetCurrent();
                name = windowsIdentity.Name;
            }
            else if (currentPrincipal != null) {
                name = currentPrincipal.Identity.Name;
            }

            return name;
        } // GetCurrentPrincipalName

        /// <summary>
        /// Calls InvalidateEntries with no filter; the overload below passes a predicate that picks
        /// which cached principals to invalidate, and InvalidatePrincipal targets a single one.
        /// </summary>
        public static void InvalidatePrincipals() {
            CentralCacheManager.GetCentralCacheManager().PrincipalCache.InvalidateEntries();
        } // InvalidatePrincipals

        public static void InvalidatePrincipals(Predicate<IJSDPrincipal> principal) {
            CentralCacheManager.GetCentralCacheManager().PrincipalCache.InvalidateEntries(principal);
        } // InvalidatePrincipals

        public static void InvalidatePrincipal(IJSDPrincipal principal) {
            CentralCacheManager.GetCentralCacheManager().PrincipalCache.InvalidateEntry(principal);
        } // InvalidatePrincipal
    } // class AuthNZ
} // namespace RalmeNex.Security
