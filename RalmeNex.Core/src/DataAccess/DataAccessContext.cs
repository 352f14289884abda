using System;

namespace RalmeNex.DataAccess
{
    /// <summary>
    /// Delivers context to any DAL.
    /// </summary>
    [Serializable()]
    public class DataAccessContext
    {
        /// <summary>
        /// Applicable to datastores that use connections internal to DataAccessGenericBase,
        /// you'll want to know if you have created the connection, or if it been created
        /// in your DataAccessComponent's implementation of OnInitializeStore().
        /// </summary>
        public bool ICreatedDataStore
        {
            get { return _ICreatedDataStore; }
            set { _ICreatedDataStore = value; }
        }
        bool _ICreatedDataStore = false;
        /// <summary>
        /// Each CRUD call passes one fresh context to both OnInitializeStore and OnReleaseStore, so
        /// these flags tell release only what that same call created or opened.
        /// </summary>
        public bool IOpenedDataStore
        {
            get { return _IOpenedDataStore; }
            set { _IOpenedDataStore = value; }
        }
        private bool _IOpenedDataStore = false;
    }
}
