using System;
using System.Data.Common;

namespace RalmeNex.DataAccess
{
    /// <summary>
    /// Additional functionality on DataReaders. 
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Convenience method to see if column values exist in a datareader.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static bool HasColumn(this DbDataReader reader, string columnName)
        {
            // Scans every column on each call. The ordinal ignore-case match means "id" finds
            // "ID"; a reader with no fields returns false.
            for (var i = 0; i < reader.FieldCount; i++)
            {
                if (reader.GetName(i).Equals(columnName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
