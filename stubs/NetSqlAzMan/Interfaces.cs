// Stand-in for the NetSqlAzMan authorization store API (NetSqlAzMan.Interfaces), written from the
// calls that RalmeNex.Core makes: storage, stores, applications, groups, role items and their
// authorizations.
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace NetSqlAzMan.Interfaces
{
    public enum ItemType { Role, Task, Operation }

    /// <summary>Where the SID of an authorization is defined.</summary>
    public enum WhereDefined { Store, Application, LDAP, Local, Database }

    public enum AuthorizationType { Neutral, Allow, Deny, AllowWithDelegation }

    public interface IAzManSid
    {
        string StringValue { get; }
    }

    public interface IAzManStorage
    {
        IDictionary<string, IAzManStore> Stores { get; }
        IAzManStore this[string storeName] { get; }
        void OpenConnection();
        void CloseConnection();

        /// <summary>
        /// Deny when an authorization that applies to the identity denies the item, Allow (or
        /// AllowWithDelegation) when one allows it, else Neutral.
        /// </summary>
        AuthorizationType CheckAccess(string storeName, string applicationName, string itemName,
            WindowsIdentity windowsIdentity, DateTime validFor, bool operationsOnly,
            out List<KeyValuePair<string, string>> attributes, params KeyValuePair<string, object>[] contextParameters);
    }

    public interface IAzManStore
    {
        string Name { get; }
        IAzManApplication this[string applicationName] { get; }
        IAzManStoreGroup[] GetStoreGroups();
        IAzManStoreGroup GetStoreGroup(IAzManSid sid);
    }

    public interface IAzManApplication
    {
        string Name { get; }
        IAzManItem[] GetItems(ItemType itemType);
        IAzManApplicationGroup[] GetApplicationGroups();
        IAzManApplicationGroup GetApplicationGroup(IAzManSid sid);
    }

    /// <summary>A named group of users, held by a store or an application.</summary>
    public interface IAzManGroup
    {
        IAzManSid SID { get; }
        string Name { get; }
        string Description { get; }

        /// <summary>True when a member is the user of that name or SID.</summary>
        bool IsMember(string userName, IEnumerable<string> sids);
    }

    public interface IAzManStoreGroup : IAzManGroup { }

    public interface IAzManApplicationGroup : IAzManGroup { }

    public interface IAzManAttribute
    {
        string Key { get; }
        string Value { get; }
    }

    public interface IAzManItem
    {
        string Name { get; }
        string Description { get; }
        ItemType ItemType { get; }
        IDictionary<string, IAzManAttribute> Attributes { get; }
        IAzManAuthorization[] GetAuthorizations();
    }

    public interface IAzManAuthorization
    {
        IAzManSid SID { get; }
        WhereDefined SidWhereDefined { get; }
        AuthorizationType AuthorizationType { get; }
    }
}
