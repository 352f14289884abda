/*
 * Carries a principal's name and authentication type along with lists describing its group
 * memberships and the accounts, locations, tasks and roles it can reach, with no logic of its own.
 * Because the class is Serializable, binary serialization of an instance also needs each list's
 * element type to be serializable.
 */
using System;
using System.Security.Principal;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Security.Authentication;
using RalmeNex.Diagnostics;
using RalmeNex.Providers;


namespace RalmeNex.Security.Principal
{
    /// <summary>
    /// An implementation of the IJSDPrincipalDescriptor interface.
    /// </summary>
    [Serializable]
    public class WELROZOGenericPrincipalDescriptor : IJSDPrincipalDescriptor
    {
        #region constructor(s)

        /// <summary>Default constructor.</summary>
        /// <param name="name">The name of the principal.</param>
        /// <param name="authType">The authentication type.</param>
        public WELROZOGenericPrincipalDescriptor(string name, string authType)
        {
            // Every list starts empty, never null, so code filling or reading the descriptor can
            // call Add or iterate at once.
            this.Name = name;
            this.AuthType = authType;
            this.GroupMemberships = new List<GroupInfo>();
            this.AccessibleAccounts = new List<AccountAccessDescriptor>();
            this.AccessibleLocations = new List<LocationAccessDescriptor>();
            this.TaskCapabilities = new List<TaskCapabilityDescriptor>();
            this.RoleCapabilities = new List<RoleCapabilityDescriptor>();
        }

        #endregion constructor(s)

        #region public properties

        public string Name { get; private set; }

        public string AuthType { get; private set; }

        /// <summary>
        /// The private setters fix which list object each property holds after construction, but
        /// any caller can still change the list's contents.
        /// </summary>
        public List<GroupInfo> GroupMemberships { get; private set; }

        public List<AccountAccessDescriptor> AccessibleAccounts { get; private set; }

        public List<LocationAccessDescriptor> AccessibleLocations { get; private set; }

        public List<TaskCapabilityDescriptor> TaskCapabilities { get; private set; }

        public List<RoleCapabilityDescriptor> RoleCapabilities { get; private set; }

        #endregion public properties

    } //end class WELROZOGenericPrincipalDescriptor
}
