/*
 * Wraps a NetSqlAzMan connection: the constructor checks that the connection string, store name
 * and application name are all non-empty, opens SqlAzManStorage on the connection string, then
 * resolves the named store and the named application within it through indexers. The three
 * resolved objects are exposed read-only, so one instance stays bound to a single application.
 */
using System;
using NetSqlAzMan;
using NetSqlAzMan.Interfaces;

namespace RalmeNex.Providers
{
    public class NetSqlAzManConnection
    {
        IAzManStorage _storage = null;
        IAzManStore _store = null;
        IAzManApplication _application = null;

        public NetSqlAzManConnection(string connectionstring, string store, string application)
        {
            if (Utilities.IsNullOrEmpty(connectionstring))
            { throw new ArgumentNullException("connectionstring"); }
            if (Utilities.IsNullOrEmpty(store))
            { throw new ArgumentNullException("store"); }
            if (Utilities.IsNullOrEmpty(application))
            { throw new ArgumentNullException("application"); }

            this._storage = new SqlAzManStorage(connectionstring);
            this._store = this._storage[store];
            this._application = this._store[application];
        }

        public IAzManStorage Storage
        {
            get { return _storage; }
        }

        public IAzManStore Store
        {
            get { return _store; }
        }

        public IAzManApplication Application
        {
            get { return _application; }
        }
    }
}
