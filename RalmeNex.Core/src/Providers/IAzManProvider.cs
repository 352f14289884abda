/*
 * Exposes an application name and a NetSqlAzManConnection.
 */
namespace RalmeNex.Providers
{
    public interface IAzManProvider
    {
        string ApplicationName
        {
            get;
        }
        NetSqlAzManConnection AzManConnection
        {
            get;
        }
    }
}
