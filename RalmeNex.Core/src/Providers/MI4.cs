/*
 * Turns .NET values into command parameters and copies database columns into the named attributes
 * of a WELROZOClassBase object. AddParameter first sets the parameter value, then picks a DbType
 * and size from the short name of the value's runtime type, and then appends the parameter to the
 * command. The Set* helpers come in two matching sets: one reads the current row of a DbDataReader
 * and the other reads a DataRow. Each helper looks up the column and the attribute by the same
 * field name and writes a typed value, handing CastDBNullTo a fixed fallback. SetAttribute swaps
 * in a new attribute state and keeps dates as UniversalDateTime.
 */
using System;
using System.Data.Common;
using System.Data;
using System.Configuration.Provider;
using System.Security.Principal;
using log4net;

namespace RalmeNex.Providers
{
    /// <summary>
    /// Support common MI4 functions.
    /// </summary>
    public static class MI4
    {
        public static readonly string DefaultItemTypeName = "SYSTEM_DEFAULT_TYPE";
        
        /// <summary>
        /// Used only by AddParameter, to log parameters whose type falls through to the default
        /// case.
        /// </summary>
        private static ILog _log = LogManager.GetLogger(typeof(MI4));

        /// <summary>
        /// The value is set before the type, and the type is chosen from the original paramValue.
        /// So a null argument becomes a DBNull value typed AnsiString with no Size set, and a
        /// UniversalDateTime is sent as its SqlValue.
        /// </summary>
        public static void AddParameter(DbCommand cmd, string paramName, object paramValue)
        {
            var p = cmd.CreateParameter();

            p.ParameterName = paramName;
            if (paramValue is UniversalDateTime)
            {
                p.Value = ((UniversalDateTime)paramValue).SqlValue;
            }
            else
                p.Value = paramValue == null ? DBNull.Value : paramValue;

            if (paramValue == null)
            {
                p.DbType = DbType.AnsiString;
            }
            else
            {
                // Matching uses the short type name only. So any type called BatchStatus, from any
                // namespace, is sent as Int16.
                var typeName = paramValue.GetType().Name;

                switch (typeName)
                {
                    // Reached when the caller passes DBNull.Value itself rather than null. Unlike
                    // the null path, it also fixes Size at 256.
                    case "DBNull":
                        p.DbType = DbType.AnsiString;
                        p.Size = 256;
                        break;
                    case "String":
                        var str = (string)paramValue;
                        p.DbType = DbType.AnsiString;

                        // Strings are sized in two steps: up to 256 characters gets 256, and
                        // anything longer gets 1024, or the string's own length when that is larger.
                        // For example, a 300-character string is sent with Size 1024.
                        if (str.Length > 256)
                        {
                            p.Size = Math.Max(str.Length, 1024);
                        }
                        else
                        {
                            p.Size = 256;
                        }
                        break;
                    case "Int32":
                        p.DbType = DbType.Int32;
                        break;
                    case "Int16":
                    case "BatchStatus":
                        p.DbType = DbType.Int16;
                        break;
                    case "SqlDateTime":
                        p.DbType = DbType.DateTime;
                        break;
                    case "Boolean":
                        p.DbType = DbType.Boolean;
                        break;
                    case "Decimal":
                        p.DbType = DbType.Decimal;
                        break;
                    case "UniversalDateTime":
                        p.DbType = DbType.DateTime;
                        break;
                    // Other types, such as Int64, Guid or a plain DateTime, keep whatever DbType
                    // the parameter already has after Value was set. The outcome is only written
                    // to the debug log.
                    default:
                        _log.DebugFormat("Param {0} Object type: [{1}] set to dbtype [{2}]",
                                         paramName, paramValue == null ? "null" : paramValue.GetType().Name,
                                         p.DbType.ToString());
                        break;
                }
            }
            cmd.Parameters.Add(p);
        }

        /// <summary>
        /// Any non-zero Int16 becomes true and zero becomes false, with 0 as the fallback handed to
        /// CastDBNullTo. For example, a stored 2 sets the attribute to true.
        /// </summary>
        public static void SetBoolFromInt16(DbDataReader reader, string field, WELROZOClassBase obj)
        {
            obj.GetAttributes()[field].Value = Utilities.CastDBNullTo<Int16>(reader[field], 0) == 0 ? false : true;
        }
        
        public static void SetBool(DbDataReader reader, string field, WELROZOClassBase obj)
        {
            obj.GetAttributes()[field].Value = Utilities.CastDBNullTo<bool>(reader[field], false);
        }

        /// <summary>
        /// Always stores a UniversalDateTime: UniversalDateTime.Null for DBNull, otherwise a
        /// wrapper around the column value. The column value must be a DateTime, or the cast throws
        /// InvalidCastException.
        /// </summary>
        public static void SetDateTime(DbDataReader reader, string field, WELROZOClassBase obj)
        {
            WELROZOAttributeState attr = obj.GetAttributes()[field];
            object dbObj = reader[field];
            if (dbObj == System.DBNull.Value)
                attr.Value = UniversalDateTime.Null;
            else
                attr.Value = new UniversalDateTime((DateTime)dbObj);
        }

        public static void SetInt32(DbDataReader reader, string field, WELROZOClassBase obj)
        {
            obj.GetAttributes()[field].Value = Utilities.CastDBNullTo<Int32>(reader[field], 0);
        }

        public static void SetInt16(DbDataReader reader, string field, WELROZOClassBase obj)
        {
            obj.GetAttributes()[field].Value = Utilities.CastDBNullTo<Int16>(reader[field], 0);
        }

        /// <summary>
        /// null is the fallback here, where the numeric and bool readers pass 0, 0.0M or false.
        /// </summary>
        public static void SetString(DbDataReader reader, string field, WELROZOClassBase obj)
        {
            obj.GetAttributes()[field].Value = Utilities.CastDBNullTo<string>(reader[field], null);
        }

        public static void SetDecimal(DbDataReader reader, string field, WELROZOClassBase obj)
        {
            obj.GetAttributes()[field].Value = Utilities.CastDBNullTo<decimal>(reader[field], 0.0M);
        }

        /// <summary>
        /// DataRow counterpart of the reader overload above, with the same non-zero-is-true rule.
        /// The other DataRow overloads below mirror their DbDataReader twins in the same way.
        /// </summary>
        public static void SetBoolFromInt16(DataRow reader, string field, WELROZOClassBase obj)
        {
            obj.GetAttributes()[field].Value = Utilities.CastDBNullTo<Int16>(reader[field], 0) == 0 ? false : true;
        }

        public static void SetBool(DataRow reader, string field, WELROZOClassBase obj)
        {
            obj.GetAttributes()[field].Value = Utilities.CastDBNullTo<bool>(reader[field], false);
        }

        public static void SetDateTime(DataRow reader, string field, WELROZOClassBase obj)
        {
            var attr = obj.GetAttributes()[field];
            var dbObj = reader[field];
            if (dbObj == System.DBNull.Value)
                attr.Value = UniversalDateTime.Null;
            else
                attr.Value = new UniversalDateTime((DateTime)dbObj);
        }

        public static void SetInt32(DataRow reader, string field, WELROZOClassBase obj)
        {
            obj.GetAttributes()[field].Value = Utilities.CastDBNullTo<Int32>(reader[field], 0);
        }

        public static void SetInt16(DataRow reader, string field, WELROZOClassBase obj)
        {
            obj.GetAttributes()[field].Value = Utilities.CastDBNullTo<Int16>(reader[field], 0);
        }

        public static void SetString(DataRow reader, string field, WELROZOClassBase obj)
        {
            obj.GetAttributes()[field].Value = Utilities.CastDBNullTo<string>(reader[field], null);
        }

        public static void SetDecimal(DataRow reader, string field, WELROZOClassBase obj)
        {
            obj.GetAttributes()[field].Value = Utilities.CastDBNullTo<decimal>(reader[field], 0.0M);
        }

        /// <summary>
        /// Replaces the entry keyed by attr.Name with a new WELROZOAttributeState that keeps
        /// attr.IsAuditable; attr itself is not changed. The date branch is taken when the new
        /// value is a DateTime or when the attribute currently holds a UniversalDateTime.
        /// </summary>
        public static void SetAttribute(WELROZOAttributeStates attributes, WELROZOAttributeState attr, object value)
        {
            if (value is DateTime || (attr.Value != null && attr.Value.GetType().Equals(typeof(UniversalDateTime))))
            {
                // Example: clearing an attribute that holds a UniversalDateTime with DBNull or
                // null stores UniversalDateTime.Null, not a plain null.
                if ((value == System.DBNull.Value) || (value == null))
                    attributes[attr.Name] = new WELROZOAttributeState(attr.Name,
                                                                  UniversalDateTime.Null,
                                                                  attr.IsAuditable);
                else
                {
                    // A DateTime is wrapped in a UniversalDateTime. Any other non-null value, such
                    // as a UniversalDateTime passed in directly, is stored as it is.
                    if (value is DateTime)
                        attributes[attr.Name] = new WELROZOAttributeState(attr.Name,
                                                                      new UniversalDateTime((DateTime)value),
                                                                      attr.IsAuditable);
                    else
                        attributes[attr.Name] = new WELROZOAttributeState(attr.Name, value, attr.IsAuditable);
                }
            }
            else
            {
                // For non-date values only DBNull is turned into null; every other value, null
                // included, is stored unchanged.
                attributes[attr.Name] = new WELROZOAttributeState(attr.Name, 
                                                              value == System.DBNull.Value ?
                                                                null : value, attr.IsAuditable);
            }
        }
    }
}
