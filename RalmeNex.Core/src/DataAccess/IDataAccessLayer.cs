/*
 * Per-type data access contract for T, which must implement IJSDClass and IJSDState and have a
 * parameterless constructor. Each write operation, including virtual delete and restore, has a
 * single-item and a List overload. Reads go through Load, with or without a filter string.
 * SingleItemFilter returns a string for a set of key strings, and UseTransactions is a settable
 * flag on the layer.
 */
using System.Collections.Generic;
using System.Data.Common;
using RalmeNex.Configuration.Typed;
using RalmeNex.DataAccess;

namespace RalmeNex.DataAccess
{
    public interface IDataAccessLayer<T> where T : IJSDClass, IJSDState, new()
    {
        #region [ Access Methods ]

        T Insert(T item);
        List<T> Insert(List<T> items);
        List<T> Load();
        List<T> Load(string filter);
        void Update(T item);
        void Update(List<T> items);
        void Delete(T item);
        void Delete(List<T> items);
        void VirtualDelete(T item);
        void VirtualDelete(List<T> items);
        void VirtualRestore(T item);
        void VirtualRestore(List<T> items);

        #endregion

        #region [ Helper Methods ]   

        string SingleItemFilter(string[] keys);

        bool UseTransactions
        {
            get;
            set;
        }
        #endregion
    }
}
