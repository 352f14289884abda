/*
 * Supplies DbConnection objects for separate stores (data, images, configuration, security, online
 * store and audit), each taking a useCache flag, with ClearConnectionCache alongside them.
 */
using System.Data.Common;
using RalmeNex.Configuration.Typed;
using RalmeNex.DataAccess;

namespace RalmeNex.DataAccess
{
    public interface IDataConnectionFactory
    {
        DbConnection GetDataConnection(bool useCache);
        DbConnection GetImagesConnection(bool useCache);
        DbConnection GetConfigurationConnection(bool useCache);
        DbConnection GetSecurityConnection(bool useCache);
        DbConnection GetOnlineStoreConnection(bool useCache);
        DbConnection GetAuditConnection(bool useCache);

        void ClearConnectionCache();
    }
}
