// Stand-in for NetSqlAzMan's SqlAzManStorage (a SQL Server authorization store). The store is kept
// in a local XML file named by the connection string ("Data Source=<file>"; a relative path is taken
// from the program's folder):
//   <storage>
//     <store name="S">
//       <storeGroup name="Admins" description="..." sid="(optional; the name by default)">
//         <member name="DOMAIN\alice" /> <member sid="S-1-5-..." />
//       </storeGroup>
//       <application name="A">
//         <applicationGroup name="Tellers"> <member name="bob" /> </applicationGroup>
//         <item name="Supervisor" type="Role" description="...">
//           <attribute key="Category" value="..." />
//           <authorization sid="Admins" type="Allow" />  (a group's sid, or a user's name or SID)
//         </item>
//       </application>
//     </store>
//   </storage>
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Xml.Linq;
using NetSqlAzMan.Interfaces;

namespace NetSqlAzMan
{
    public class SqlAzManStorage : IAzManStorage
    {
        private readonly string _file;
        private Dictionary<string, IAzManStore> _stores;

        public SqlAzManStorage(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            _file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, (string)builder["Data Source"]);
            Load();
        }

        public IDictionary<string, IAzManStore> Stores { get { return _stores; } }

        public IAzManStore this[string storeName]
        {
            get { IAzManStore s; return _stores.TryGetValue(storeName, out s) ? s : null; }
        }

        /// <summary>Reads the file again, so changes made to it since are seen.</summary>
        public void OpenConnection() { Load(); }

        public void CloseConnection() { }

        /// <summary>
        /// validFor, operationsOnly and contextParameters are ignored in this stub, while
        /// NetSqlAzMan checks each authorization's validity dates against validFor.
        /// </summary>
        public AuthorizationType CheckAccess(string storeName, string applicationName, string itemName,
            WindowsIdentity windowsIdentity, DateTime validFor, bool operationsOnly,
            out List<KeyValuePair<string, string>> attributes, params KeyValuePair<string, object>[] contextParameters)
        {
            attributes = new List<KeyValuePair<string, string>>();
            IAzManStore store = this[storeName];
            IAzManApplication app = store == null ? null : store[applicationName];
            // Only the authorizations on the item itself count here, while NetSqlAzMan also lets
            // an item inherit them from the roles and tasks it is a member of.
            IAzManItem item = app == null ? null : app.GetItems(ItemType.Role).Concat(app.GetItems(ItemType.Task))
                .Concat(app.GetItems(ItemType.Operation)).FirstOrDefault(i => i.Name == itemName);
            if (item == null) return AuthorizationType.Neutral;

            List<string> sids = new List<string>();
            if (windowsIdentity.User != null) sids.Add(windowsIdentity.User.Value);
            if (windowsIdentity.Groups != null) sids.AddRange(windowsIdentity.Groups.Select(g => g.Value));
            AuthorizationType result = AuthorizationType.Neutral;
            foreach (Authorization a in item.GetAuthorizations())
            {
                if (!((Application)app).Applies(a, windowsIdentity.Name, sids)) continue;
                if (a.AuthorizationType == AuthorizationType.Deny) return AuthorizationType.Deny;
                if (a.AuthorizationType != AuthorizationType.Neutral) result = a.AuthorizationType;
            }
            if (result != AuthorizationType.Neutral)
                attributes.AddRange(item.Attributes.Values.Select(at => new KeyValuePair<string, string>(at.Key, at.Value)));
            return result;
        }

        private void Load()
        {
            XElement root = XDocument.Load(_file).Root;
            _stores = root.Elements("store").Select(s => (IAzManStore)new Store(s)).ToDictionary(s => s.Name);
        }

        internal static string Attr(XElement e, string name)
        {
            XAttribute a = e.Attribute(name);
            return a == null ? null : a.Value;
        }
    }

    internal class Sid : IAzManSid
    {
        public Sid(string value) { StringValue = value; }
        public string StringValue { get; private set; }
    }

    internal class Group : IAzManStoreGroup, IAzManApplicationGroup
    {
        private readonly List<XElement> _members;

        public Group(XElement e)
        {
            Name = SqlAzManStorage.Attr(e, "name");
            Description = SqlAzManStorage.Attr(e, "description");
            SID = new Sid(SqlAzManStorage.Attr(e, "sid") ?? Name);
            _members = e.Elements("member").ToList();
        }

        public IAzManSid SID { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }

        public bool IsMember(string userName, IEnumerable<string> sids)
        {
            return _members.Any(m => string.Equals(SqlAzManStorage.Attr(m, "name"), userName, StringComparison.OrdinalIgnoreCase)
                || (SqlAzManStorage.Attr(m, "sid") != null && sids.Contains(SqlAzManStorage.Attr(m, "sid"))));
        }
    }

    internal class Store : IAzManStore
    {
        private readonly Dictionary<string, IAzManApplication> _apps;
        internal readonly List<Group> Groups;

        public Store(XElement e)
        {
            Name = SqlAzManStorage.Attr(e, "name");
            Groups = e.Elements("storeGroup").Select(g => new Group(g)).ToList();
            _apps = e.Elements("application").Select(a => (IAzManApplication)new Application(this, a)).ToDictionary(a => a.Name);
        }

        public string Name { get; private set; }

        public IAzManApplication this[string applicationName]
        {
            get { IAzManApplication a; return _apps.TryGetValue(applicationName, out a) ? a : null; }
        }

        public IAzManStoreGroup[] GetStoreGroups() { return Groups.ToArray(); }

        public IAzManStoreGroup GetStoreGroup(IAzManSid sid) { return Groups.FirstOrDefault(g => g.SID.StringValue == sid.StringValue); }
    }

    internal class Application : IAzManApplication
    {
        private readonly Store _store;
        private readonly List<Group> _groups;
        private readonly List<Item> _items;

        public Application(Store store, XElement e)
        {
            _store = store;
            Name = SqlAzManStorage.Attr(e, "name");
            _groups = e.Elements("applicationGroup").Select(g => new Group(g)).ToList();
            _items = e.Elements("item").Select(i => new Item(this, i)).ToList();
        }

        public string Name { get; private set; }

        public IAzManItem[] GetItems(ItemType itemType) { return _items.Where(i => i.ItemType == itemType).ToArray(); }

        public IAzManApplicationGroup[] GetApplicationGroups() { return _groups.ToArray(); }

        public IAzManApplicationGroup GetApplicationGroup(IAzManSid sid) { return _groups.FirstOrDefault(g => g.SID.StringValue == sid.StringValue); }

        /// <summary>A store or application group's SID names its group; any other SID is a user's.</summary>
        internal WhereDefined WhereDefined(string sid)
        {
            if (_store.Groups.Any(g => g.SID.StringValue == sid)) return Interfaces.WhereDefined.Store;
            if (_groups.Any(g => g.SID.StringValue == sid)) return Interfaces.WhereDefined.Application;
            return Interfaces.WhereDefined.Local;
        }

        /// <summary>True when the authorization's SID is the user, or a group the user is in.</summary>
        internal bool Applies(IAzManAuthorization a, string userName, IEnumerable<string> sids)
        {
            string sid = a.SID.StringValue;
            switch (a.SidWhereDefined)
            {
                case Interfaces.WhereDefined.Store: return GetGroup(_store.Groups, sid).IsMember(userName, sids);
                case Interfaces.WhereDefined.Application: return GetGroup(_groups, sid).IsMember(userName, sids);
                default: return string.Equals(sid, userName, StringComparison.OrdinalIgnoreCase) || sids.Contains(sid);
            }
        }

        private static Group GetGroup(List<Group> groups, string sid) { return groups.First(g => g.SID.StringValue == sid); }
    }

    internal class Attribute : IAzManAttribute
    {
        public Attribute(string key, string value) { Key = key; Value = value; }
        public string Key { get; private set; }
        public string Value { get; private set; }
    }

    internal class Item : IAzManItem
    {
        private readonly List<Authorization> _authorizations;

        public Item(Application app, XElement e)
        {
            Name = SqlAzManStorage.Attr(e, "name");
            Description = SqlAzManStorage.Attr(e, "description");
            ItemType = (ItemType)Enum.Parse(typeof(ItemType), SqlAzManStorage.Attr(e, "type") ?? "Role", true);
            Attributes = e.Elements("attribute").Select(a => (IAzManAttribute)new Attribute(SqlAzManStorage.Attr(a, "key"), SqlAzManStorage.Attr(a, "value")))
                .ToDictionary(a => a.Key);
            _authorizations = e.Elements("authorization").Select(a => new Authorization(app, a)).ToList();
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public ItemType ItemType { get; private set; }
        public IDictionary<string, IAzManAttribute> Attributes { get; private set; }
        public IAzManAuthorization[] GetAuthorizations() { return _authorizations.ToArray(); }
    }

    internal class Authorization : IAzManAuthorization
    {
        public Authorization(Application app, XElement e)
        {
            SID = new Sid(SqlAzManStorage.Attr(e, "sid"));
            SidWhereDefined = app.WhereDefined(SID.StringValue);
            AuthorizationType = (AuthorizationType)Enum.Parse(typeof(AuthorizationType), SqlAzManStorage.Attr(e, "type") ?? "Allow", true);
        }

        public IAzManSid SID { get; private set; }
        public WhereDefined SidWhereDefined { get; private set; }
        public AuthorizationType AuthorizationType { get; private set; }
    }
}
