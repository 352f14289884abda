/*
 * Extends the AccountManagement UserPrincipal so directory user objects load as this type and
 * expose an extra multi-valued attribute. FindByIdentity returns instances of this subclass.
 * AdvancedSearchFilter hands out a PersonSearchFilter bound to the principal. JaguarSecurity reads
 * and writes the extension attribute through ExtensionGet and ExtensionSet.
 */
using System.DirectoryServices.AccountManagement;
using System.Collections.Generic;

namespace RalmeNex.Security.Principal
{
    /// <summary>
    /// These attributes map this class to directory objects of class user named with a CN prefix.
    /// </summary>
    [DirectoryObjectClass("user")]
    [DirectoryRdnPrefix("CN")]
    public class WELROZOUserPrincipal : UserPrincipal
    {
        // Implement the constructor using the base class constructor. 
        public WELROZOUserPrincipal(PrincipalContext context)
            : base(context)
        {
        }

        // Implement the constructor with initialization parameters.     
        public WELROZOUserPrincipal(PrincipalContext context,
                                   string samAccountName,
                                   string password,
                                   bool enabled)
            : base(context, samAccountName, password, enabled)
        {
        }

        // Implement the overloaded search method FindByIdentity. 
        public static new WELROZOUserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            // FindByIdentityWithType builds the result as this subclass, and the cast gives null
            // when no object matches.
            return (WELROZOUserPrincipal)FindByIdentityWithType(context,
                                   typeof(WELROZOUserPrincipal), identityValue);
        }

        // Implement the overloaded search method FindByIdentity. 
        public static new WELROZOUserPrincipal FindByIdentity(PrincipalContext context,
                                                          IdentityType identityType,
                                                          string identityValue)
        {
            return (WELROZOUserPrincipal)FindByIdentityWithType(context,
                                   typeof(WELROZOUserPrincipal), identityType, identityValue);
        }

        private PersonSearchFilter searchFilter;
        public new PersonSearchFilter AdvancedSearchFilter
        {
            get
            {
                // The filter is created on first access and then reused, so repeated filter calls
                // on one principal add to the same filter.
                if (searchFilter == null)
                    searchFilter = new PersonSearchFilter(this);
                return searchFilter;
            }
        }

        [DirectoryProperty("jaguarSecurity")]
        public List<string> JaguarSecurity
        {
            get
            {
                // A fresh list is built on every read, so editing the returned list changes
                // nothing. To change the attribute, assign a list through the setter.
                List<string> returnList = new List<string>();
                object[] tempObjects = this.ExtensionGet("jaguarSecurity");
                if ((tempObjects != null) && (tempObjects.Length != 0))
                {
                    for (int i = 0; i < tempObjects.Length; i++)
                    {
                        returnList.Add((string)tempObjects[i]);
                    }
                }
                return returnList;
            }
            set
            {
                ExtensionSet("jaguarSecurity", value);
            }
        }
    }

    public class PersonSearchFilter : AdvancedFilters
    {
        public PersonSearchFilter(UserPrincipal p) : base(p) { }
        public void SAMAccountName(string value, MatchType type)
        {
            // Adds a condition on the sAMAccountName attribute with the given match type, for
            // searches that use this principal as the query example.
            AdvancedFilterSet("sAMAccountName", value, typeof(string), type);
        }
    }
}
