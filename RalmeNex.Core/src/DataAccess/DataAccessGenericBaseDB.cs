/*
 * Maps objects of type T to rows of one SQL Server table and back. The connection is either
 * supplied or built from a connection string. OnInitializeStore and OnReleaseStore share a
 * DataAccessContext that records whether the connection was created or opened here, so release
 * undoes only what initialisation did. Insert, update and delete read the table's column schema,
 * cached per table name in static fields, and pair each column with the item's attribute of the
 * same name to build parameterised SQL. Loading selects rows with an optional raw filter and
 * builds a new T from each row. Serializable exceptions carrying a store name close the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;
using System.Xml.Serialization;

using log4net;
using RalmeNex.Auditing;
using RalmeNex.Configuration;
using RalmeNex.Logic;
using RalmeNex.Providers;

namespace RalmeNex.DataAccess
{
   /// <summary>
   /// Every statement built here targets the table named by _TABLE_NAME. Column metadata comes from
   /// SchemaOnly/KeyInfo reads of that table, and values come from the item's
   /// WELROZOAttributeStates.
   /// </summary>
   [Serializable]
   public abstract class DataAccessGenericBaseDB<T> : DataAccessGenericBase<T, DbConnection> where T : IJSDState,IJSDClass,new()
   {
      #region Internal Members
      /// <summary>
      /// Stays empty when a DbConnection constructor is used. OnInitializeStore then throws
      /// StoreInitializationException if it must build a connection itself.
      /// </summary>
      private string _ConnectionString = String.Empty;
      /// <summary>
      /// Read by OnInitializeDefaultAuditor and exposed through Mode.
      /// </summary>
      private SystemModeConfigurationElement _mode = null;
      /// <summary>
      /// Set to Items by the overloads that take no store location.
      /// </summary>
      private SystemModeConfigurationElement.StoreLocations _storeLocation = SystemModeConfigurationElement.StoreLocations.Items;
      #endregion


      #region Constructors
      /// <summary>
      /// Reuses an existing connection. The connection string is left empty, so a later
      /// OnInitializeStore given a null store cannot rebuild one.
      /// </summary>
      protected DataAccessGenericBaseDB(DbConnection datastore, SystemModeConfigurationElement mode, SystemModeConfigurationElement.StoreLocations storeLocation)
         : base(datastore)
      {
         _mode = mode;
         _storeLocation = storeLocation;
      }

      protected DataAccessGenericBaseDB(DbConnection datastore, SystemModeConfigurationElement mode)
         : this(datastore, mode, SystemModeConfigurationElement.StoreLocations.Items)
      { }

      protected DataAccessGenericBaseDB(string connectionString, SystemModeConfigurationElement mode)
         : this(connectionString, mode, SystemModeConfigurationElement.StoreLocations.Items)
      { }

      /// <summary>
      /// Hands null to the base, then assigns DataStore a new SqlConnection that is not yet opened.
      /// The guard is an equality test against String.Empty, so only an empty string throws
      /// StoreInitializationException here.
      /// </summary>
      protected DataAccessGenericBaseDB(string connectionString, SystemModeConfigurationElement mode, SystemModeConfigurationElement.StoreLocations storeLocation)
         : base(null)
      {
         _ConnectionString = connectionString;
         _mode = mode;
         _storeLocation = storeLocation;

         if (ConnectionString == String.Empty)
            throw new StoreInitializationException();

         DataStore = new SqlConnection(ConnectionString);
      }
      #endregion

      #region Properties

      public string TableName
      {
         get { return _TABLE_NAME; }
      }

      public string ConnectionString
      {
         get { return _ConnectionString; }

         // Rejects null, empty and whitespace-only values: "   " trims to "" and raises
         // ArgumentNullException. The constructors write the field directly and skip this check.
         set
         {
            if (String.IsNullOrEmpty(value) || String.IsNullOrEmpty(value.Trim()))
            {
               throw new ArgumentNullException("ConnectionString");
            }

            _ConnectionString = value;
         }
      }

      public SystemModeConfigurationElement Mode
      {
         get { return _mode; }
      }
      #endregion

      #region Internal Methods
      /// <summary>
      /// Builds a SqlConnection only when given null, and opens it only when it is not already
      /// Open. Each action sets its flag on the context, and the shown code only ever sets these
      /// flags to true. OnReleaseStore relies on them to decide what to undo.
      /// </summary>
      protected override DbConnection OnInitializeStore(DbConnection store, DataAccessContext context)
      {
         if (store == null)
         {
            if (ConnectionString == String.Empty)
               throw new StoreInitializationException();

            store = new SqlConnection(ConnectionString);
            context.ICreatedDataStore = true;
         }

         // A connection the caller already opened is left unflagged, so OnReleaseStore will not
         // close it.
         if (store.State != ConnectionState.Open)
         {
            store.Open();
            context.IOpenedDataStore = true;
         }

         return store;
      }

      /// <summary>
      /// Closes only a connection this context opened, and disposes only one it created. The caller
      /// gets null back for a disposed connection and the same object otherwise. A null context
      /// logs ERR_DATAACCESS_NULLCONTEXT and returns the store untouched. A null store with a valid
      /// context does nothing.
      /// </summary>
      protected override DbConnection OnReleaseStore(DbConnection store, DataAccessContext context)
      {
         if (store != null && context != null)
         {
            if (context.IOpenedDataStore)
            {
               store.Close();
            }

            if (context.ICreatedDataStore)
            {
               store.Dispose();
               store = null;
            }
         }
         else if (context == null)
         {
            Log.ErrorFormat(Resources.ERR_DATAACCESS_NULLCONTEXT);
         }

         return store;
      }

      /// <summary>
      /// Static fields of a generic class exist once per constructed type, so each T has its own
      /// cache keyed by table name. The field is volatile so the unlocked null test sees a
      /// Hashtable assigned under the lock.
      /// </summary>
      static private volatile IDictionary _schemaTables = null;
      /// <summary>
      /// Serialises creation of the cache and every addition to it. Hashtable tolerates concurrent
      /// readers alongside this single writer.
      /// </summary>
      static private object _lock = new object();
      static private ILog _LogStatic = LogManager.GetLogger(typeof(DataAccessGenericBaseDB<T>));
      /// <summary>
      /// Returns the schema table of the given table, reading it from the data store the first time it is requested
      /// </summary>
      /// <remarks>Schema tables are cached by table name</remarks>
      static public DataTable GetSchemaTable(DbCommand cmd, string tableName)
      {
         // Double-checked: the first caller creates the table and loads the requested schema
         // inside one lock, and later misses take the else branch. The two branches issue
         // different text: the first includes a NOLOCK hint and the second does not.
         if (_schemaTables == null)
         {
            lock (_lock)
            {
               if (_schemaTables == null)
               {
                  _schemaTables = new Hashtable();
                  // Overwrites the caller's CommandText. Callers set their own text again
                  // afterwards. The table name goes into the SQL unbracketed.
                  cmd.CommandText = string.Format("SELECT * from {0} with (NOLOCK);", tableName);
                  DbDataReader reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo);
                  if (reader != null)
                  {
                     _schemaTables.Add(tableName, reader.GetSchemaTable());
                     reader.Close();
                  }

                  _LogStatic.InfoFormat("Added [{0}] table to cache", tableName);
               }
            }
         }
         else
         {
            // A miss after the cache exists rechecks the key under the lock. Two threads asking
            // for the same new table therefore add it once, since a second Hashtable.Add of one
            // key would throw.
            if (_schemaTables[tableName] == null)
            {
               lock (_lock)
               {
                  if (_schemaTables[tableName] == null)
                  {
                     cmd.CommandText = string.Format("SELECT * from {0};", tableName);
                     DbDataReader reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo);
                     if (reader != null)
                     {
                        _schemaTables.Add(tableName, reader.GetSchemaTable());
                        reader.Close();
                     }

                     _LogStatic.InfoFormat("Added [{0}] table to cache", tableName);
                  }
               }
            }
         }


         // Returns null for a table whose reader came back null, because nothing was added for it.
         return (DataTable)_schemaTables[tableName];
      }
      #endregion

      #region Functional Methods
      protected override T OnInsert(T item, DbConnection store)
      {
         DbCommand cmd = null;
         StringBuilder fields = new StringBuilder();
         StringBuilder values = new StringBuilder();
         string sql = null;
         object newId;
         int rows = 0;
         WELROZOAttributeState ignoreAttr = null;
         WELROZOAttributeStates attrs = null;
         SqlDataReader reader = null;
         string attrName = null;

         cmd = new SqlCommand();
         cmd.Connection = store;

         try
         {
            DataTable schema = GetSchemaTable(cmd, _TABLE_NAME);
            attrs = item.GetAttributes();
            foreach (DataRow sr in schema.Rows)
            {
               attrName = sr[SchemaTableColumn.ColumnName].ToString();
               if (attrs.ContainsKey(attrName))
               {
                  ignoreAttr = attrs[attrName];
                  if (ignoreAttr != null &&
                      !cmd.Parameters.Contains(String.Format("@{0}", ignoreAttr.Name)) &&
                     (item.KeyColumn == null || ignoreAttr.Name != item.KeyColumn))
                  {
                     // The comma ternaries add a separator only after the first entry, keeping the
                     // field and value lists aligned one-to-one.
                     fields.Append(String.Format("{0}[{1}]", (fields.Length > 0 ? "," : ""), ignoreAttr.Name));
                     values.Append(String.Format("{0}@{1}", (values.Length > 0 ? "," : ""), ignoreAttr.Name));
                     // The schema's DataType holds a .NET type name such as "System.String". The
                     // string overload of AddParameter turns its last segment into a DbType.
                     AddParameter(cmd, String.Format("@{0}", ignoreAttr.Name), ConvertAttributeToDataStoreValue(ignoreAttr), sr[SchemaTableColumn.DataType].ToString());
                  }
               }
            }
         }
         finally
         {
            if (reader != null)
            {
               reader.Close();
               reader.Dispose();
            }
         }
         sql = String.Format("insert into [{0}] ({1}) values ({2});", _TABLE_NAME, fields.ToString(), values.ToString());
         // The identity value generated in this scope is returned as the scalar. Without a
         // KeyColumn no select follows the insert.
         if (item.KeyColumn != null)
            sql += " SELECT CAST(scope_identity() AS int);";

         StringBuilder sb = Utilities.WrapWithDeadlockRetry(sql, false);
         cmd.CommandText = sb.ToString();
         newId = cmd.ExecuteScalar();
         item.SetID(newId);

         return item;
      }

      /// <summary>
      /// The filter is pasted raw after " where ", and a null or whitespace-only filter loads the
      /// whole table. Example: "Age &gt; 30" gives "select * from [T]  where Age &gt; 30". Items
      /// come back without Mode set, because the overload without a mode is used.
      /// </summary>
      protected override List<T> OnLoad(DbConnection store, string filter)
      {
         string sql = null;
         string sqlWHERE = null;
         List<T> items = null;

         if (!String.IsNullOrEmpty(filter) && !String.IsNullOrEmpty(filter.Trim()))
         {
            sqlWHERE = String.Format(" where {0}", filter);
         }

         sql = String.Format("select * from [{0}] {1}", _TABLE_NAME, sqlWHERE);
         using (DbCommand cmd = store.CreateCommand())
         {
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = sql;
            using (DbDataReader reader = cmd.ExecuteReader())
            {
               items = LoadItemsFromReader(reader);
            }
         }

         return items;
      }

      /// <summary>
      /// Same as the overload without a mode, but each item's Mode is set to the given mode.
      /// </summary>
      public List<T> LoadItemsFromReader(DbDataReader reader, SystemModeConfigurationElement mode)
      {
         return LoadItemsFromReader(reader, (ItemLoadedFromReaderHandler<T>)null, mode);
      }

      public List<T> LoadItemsFromReader(DbDataReader reader)
      {
         return LoadItemsFromReader(reader, (ItemLoadedFromReaderHandler<T>)null);
      }

      /// <summary>
      /// Each item is added before the callout runs. The reader is still on that row, so a handler
      /// can read extra columns. The reader is also the event sender.
      /// </summary>
      public List<T> LoadItemsFromReader(DbDataReader reader, ItemLoadedFromReaderHandler<T> callout)
      {
         List<T> list = new List<T>();
         T item;

         if (reader.HasRows)
         {
            while (reader.Read())
            {
               item = LoadItemFromReader(reader);
               list.Add(item);
               if (callout != null)
                  callout(reader, new ItemLoadedFromReaderEventArgs<T>(reader, item));
            }
         }

         return list;
      }

      /// <summary>
      /// Differs from the overload above only in passing mode to each LoadItemFromReader call.
      /// </summary>
      public List<T> LoadItemsFromReader(DbDataReader reader, ItemLoadedFromReaderHandler<T> callout, SystemModeConfigurationElement mode)
      {
         List<T> list = new List<T>();
         T item;

         if (reader.HasRows)
         {
            while (reader.Read())
            {
               item = LoadItemFromReader(reader, mode);
               list.Add(item);
               if (callout != null)
                  callout(reader, new ItemLoadedFromReaderEventArgs<T>(reader, item));
            }
         }

         return list;
      }

      public T LoadItemFromReader(DbDataReader reader, SystemModeConfigurationElement mode)
      {
         T item = LoadItemFromReader(reader);
         item.Mode = mode;
         return item;
      }

      /// <summary>
      /// Starts from a new T whose default attributes supply IsAuditable and hint whether a value
      /// is a date. Each name in AttributeNames is read from the column of the same name, and
      /// columns with no attribute are ignored. All states are collected into a fresh
      /// WELROZOAttributeStates and applied in one SetAttributes call.
      /// </summary>
      public T LoadItemFromReader(DbDataReader reader)
      {
         T item = new T();
         WELROZOAttributeStates attrs = new WELROZOAttributeStates();

         WELROZOAttributeState attr = null;
         foreach (string s in item.AttributeNames)
         {
            // The default attribute is consulted only for its IsAuditable flag and the runtime
            // type of its Value. The value itself comes from the reader.
            attr = item.GetAttributes()[s];
            object value = null;

            try
            {
               value = reader[s];
            }
            catch (Exception)
            {
               // A column missing from the result set becomes a plain Exception naming T and the
               // column. The reader's own exception is discarded.
               throw new Exception(string.Format(Resources.ERR_UNDEFINED_DATASTORE_COLUMN, typeof(T).Name, s));
            }

            // A date is detected either from the reader value or from a default Value of type
            // UniversalDateTime. So DBNull in such a column becomes UniversalDateTime.Null, while
            // DBNull elsewhere becomes plain null.
            if (value is DateTime || (attr.Value != null && attr.Value.GetType().Equals(typeof(UniversalDateTime))))
            {
               if (value == System.DBNull.Value)
               {
                  attrs[s] = new WELROZOAttributeState(s, UniversalDateTime.Null, attr.IsAuditable);
               }
               else
               {
                  // Throws InvalidCastException if a UniversalDateTime attribute meets a
                  // non-DateTime column value. SqlDateTime also throws for dates before 1753.
                  attrs[s] = new WELROZOAttributeState(s, new UniversalDateTime((SqlDateTime)(DateTime)value), attr.IsAuditable);
               }
            }
            else
            {
               attrs[s] = new WELROZOAttributeState(s, value == System.DBNull.Value ? null : value, attr.IsAuditable);
            }
         }

         item.SetAttributes(attrs);

         return item;
      }

      /// <summary>
      /// Virtual so derived stores can change how predicates become SQL. The base simply forwards
      /// to DBProvider.
      /// </summary>
      public virtual string TranslatePredicateSet(PredicateSet set, DbCommand cmd, string tableAlias, bool includeDeleted)
      {
         return DBProvider.TranslatePredicateSet(set, cmd, tableAlias, includeDeleted);
      }

      public DbType TranslateDataType(TypeOfData dataType)
      {
         return DBProvider.TranslateDataType(dataType);
      }

      public string TranslatePredicateOperator(PredicateOperators op)
      {
         return DBProvider.TranslatePredicateOperator(op);
      }

      /// <summary>
      /// The auditor is built from the mode captured at construction.
      /// </summary>
      protected override IAuditor<DbConnection> OnInitializeDefaultAuditor()
      {
         return Auditor<DbConnection>.CreateAuditor(_mode);
      }
      #endregion

      protected override void OnDelete(T item, DbConnection store)
      {
         DbCommand cmd = null;
         DbDataReader reader = null;
         StringBuilder whereClause = new StringBuilder();
         int rows = 0;
         WELROZOAttributeStates attrs = null;
         WELROZOAttributeState attr = null;
         string attrName = null;

         cmd = new SqlCommand();
         cmd.Connection = store;
         attrs = item.GetAttributes();

         try
         {
            DataTable schema = GetSchemaTable(cmd, _TABLE_NAME);
            foreach (DataRow sr in schema.Rows)
            {
               // IsKey is filled because GetSchemaTable read the table with
               // CommandBehavior.KeyInfo.
               if (Convert.ToBoolean(sr[SchemaTableColumn.IsKey]))
               {
                  attrName = sr[SchemaTableColumn.ColumnName].ToString();
                  attr = attrs[attrName];
                  whereClause.Append(String.Format("{0}[{1}]=@{1}", (whereClause.Length > 0 ? " AND " : ""), attr.Name));
                  AddParameter(cmd, String.Format("@{0}", attr.Name), ConvertAttributeToDataStoreValue(attr), sr[SchemaTableColumn.DataType].ToString());
               }
            }
         }
         finally
         {
            if (reader != null)
            {
               reader.Close();
               reader.Dispose();
            }
         }

         if (whereClause.Length == 0)
         {
            throw new InvalidOperationException(String.Format(Resources.ERR_UPDATE_NOKEYS, _TABLE_NAME));
         }

         StringBuilder sb = Utilities.WrapWithDeadlockRetry(string.Format("delete from [{0}] where {1};", _TABLE_NAME, whereClause.ToString()), false);
         cmd.CommandText = sb.ToString();
         rows = cmd.ExecuteNonQuery();
      }

      protected override void OnUpdate(T item, DbConnection store)
      {
         DbCommand cmd = null;
         DbDataReader reader = null;
         StringBuilder sb = new StringBuilder();
         StringBuilder whereClause = new StringBuilder();
         WELROZOAttributeState attr = null;
         WELROZOAttributeStates attrs = null;
         string attrName = null;

         cmd = new SqlCommand();
         cmd.Connection = store;
         attrs = item.GetAttributes();

         if (attrs.IsDirty)
         {
            try
            {
               DataTable schema = GetSchemaTable(cmd, _TABLE_NAME);
               foreach (DataRow sr in schema.Rows)
               {
                  attrName = sr[SchemaTableColumn.ColumnName].ToString();
                  if (attrs.ContainsKey(attrName))
                  {
                     attr = attrs[attrName];
                     // Testing for a key first keeps key columns out of SET even when they are
                     // dirty.
                     if (Convert.ToBoolean(sr[SchemaTableColumn.IsKey]))
                     {
                        whereClause.Append(String.Format("{0}[{1}]=@{1}", (whereClause.Length > 0 ? " AND " : ""), attrName));
                        AddParameter(cmd, String.Format("@{0}", attr.Name), ConvertAttributeToDataStoreValue(attr), sr[SchemaTableColumn.DataType].ToString());
                     }
                     else
                     {
                        // The Contains test stops a second parameter with the same name from being
                        // added.
                        if (attr != null && attr.IsDirty && !cmd.Parameters.Contains(String.Format("@{0}", attr.Name)))
                        {
                           sb.Append(String.Format("{0}[{1}]=@{1}", (sb.Length > 0 ? "," : ""), attr.Name));
                           AddParameter(cmd, String.Format("@{0}", attr.Name), ConvertAttributeToDataStoreValue(attr), sr[SchemaTableColumn.DataType].ToString());
                        }
                     }
                  }
               }
            }
            finally
            {
               if (reader != null)
               {
                  reader.Close();
                  reader.Dispose();
               }
            }

            // Without a key the update would touch every row, so it is refused with
            // ERR_UPDATE_NOKEYS.
            if (whereClause.Length == 0)
            {
               throw new InvalidOperationException(String.Format(Resources.ERR_UPDATE_NOKEYS, _TABLE_NAME));
            }

            StringBuilder sb1 = Utilities.WrapWithDeadlockRetry(string.Format("update [{0}] set {1} where {2};", _TABLE_NAME, sb.ToString(), whereClause.ToString()), false);
            cmd.CommandText = sb1.ToString();
            int rows = cmd.ExecuteNonQuery();
         }
         else
         {
            if (Log.IsInfoEnabled)
            {
               Log.Info(Resources.LOG_UPDATE_NOTDIRTY);
            }
         }
      }

      /// <summary>
      /// Writes the item's current Deleted value into the Deleted column of its row.
      /// </summary>
      protected override void OnVirtualDelete(T item, DbConnection store)
      {
         virtualMark(item, store, item.Deleted);
      }

      /// <summary>
      /// Writes UniversalDateTime.Null's SqlValue into the Deleted column.
      /// </summary>
      protected override void OnVirtualRestore(T item, DbConnection store)
      {
         virtualMark(item, store, UniversalDateTime.Null);
      }

      /// <summary>
      /// Checks run in order: null becomes DBNull, UniversalDateTime becomes its SqlValue and
      /// ImageData becomes its byte array. An sbyte is reinterpreted as a byte, so -1 becomes 255
      /// in the default unchecked context. Any other value passes through unchanged.
      /// </summary>
      protected override object ConvertAttributeToDataStoreValue(WELROZOAttributeState attr)
      {
         if (attr.Value == null)
            return Convert.DBNull;

         if (attr.Value is UniversalDateTime)
            return ((UniversalDateTime)attr.Value).SqlValue;

         if (attr.Value is ImageData)
            return ((ImageData)attr.Value).Bytes;

         if (attr.Value is sbyte)
         {
            sbyte sb = (sbyte)attr.Value;
            return (byte)sb;
         }

         return attr.Value;
      }

      #region Private Methods
      /// <summary>
      /// Reads the schema directly on each call rather than through the cache. Key parameters take
      /// raw attribute values, with a DbType derived from each value's runtime type. A null key
      /// value therefore throws NullReferenceException at GetType.
      /// </summary>
      private void virtualMark(T item, DbConnection store, UniversalDateTime deletetime)
      {
         DbCommand cmd = null;
         DbDataReader reader = null;
         StringBuilder whereClause = new StringBuilder();
         object rows;
         int result = 0;
         WELROZOAttributeStates attrs = null;
         string attrName = null;

         cmd = new SqlCommand();
         cmd.Connection = store;
         attrs = item.GetAttributes();

         try
         {
            cmd.CommandText = string.Format("SELECT * from {0};", _TABLE_NAME);
            reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo);
            DataTable schema = reader.GetSchemaTable();
            foreach (DataRow sr in schema.Rows)
            {
               if (Convert.ToBoolean(sr[SchemaTableColumn.IsKey]))
               {
                  attrName = sr[SchemaTableColumn.ColumnName].ToString();
                  whereClause.Append(String.Format("{0}[{1}]=@{1}", (whereClause.Length > 0 ? " AND " : ""), attrName));
                  // A value type name such as "System.Int32" becomes DbType.Int32 inside
                  // AddParameter.
                  AddParameter(cmd, String.Format("@{0}", attrName), attrs[attrName].Value, attrs[attrName].Value.GetType().ToString());
               }
            }
            // The reader is closed before the update runs, because a SqlConnection allows only one
            // open reader by default. The second Close in finally finds it already closed.
            reader.Close();
         }
         finally
         {
            if (reader != null)
            {
               reader.Close();
               reader.Dispose();
            }
         }

         if (whereClause.Length == 0)
         {
            throw new InvalidOperationException(String.Format(Resources.ERR_UPDATE_NOKEYS, _TABLE_NAME));
         }

         cmd.CommandText = String.Format("update [{0}] SET {1} = @timestamp where {2};", _TABLE_NAME, "Deleted", whereClause.ToString());
         // SqlValue's runtime type name is used for the DbType. For a SqlDateTime it ends in
         // "SqlDateTime", which the switch maps to DateTime.
         AddParameter(cmd, "@timestamp", deletetime.SqlValue, deletetime.SqlValue.GetType().ToString());
         rows = cmd.ExecuteScalar();
         result = rows != null ? (int)rows : 0;
      }

      /// <summary>
      /// Use this overload when the DbType is already known and no name parsing is wanted.
      /// </summary>
      protected void AddParameter(DbCommand cmd, string paramName, object paramValue, DbType type)
      {
         DbParameter param = cmd.CreateParameter();
         param.ParameterName = paramName;
         param.DbType = type;
         param.Value = paramValue;
         cmd.Parameters.Add(param);
      }

      /// <summary>
      /// Keeps the text after the last dot, or the whole string if there is none. Examples:
      /// "System.Int32" gives Int32, "System.Byte[]" gives Binary. Enum.Parse here is
      /// case-sensitive, so any other name must match a DbType member exactly or an
      /// ArgumentException is thrown.
      /// </summary>
      protected void AddParameter(DbCommand cmd, string paramName, object paramValue, string type)
      {
         if (Utilities.IsNullOrEmpty(type))
         {
            throw new ArgumentNullException("type");
         }

         DbParameter param = cmd.CreateParameter();
         param.ParameterName = paramName;

         string stype = type.Substring(type.LastIndexOf('.') + 1);
         DbType dbtype;

         // Upper-casing is used only for matching. Names that match no case keep their original
         // spelling for Enum.Parse.
         switch (stype.ToUpper())
         {
            case "BYTE[]":
               stype = "Binary";
               break;
            case "SQLDATETIME":
               stype = "DateTime";
               break;
         }

         dbtype = (DbType)Enum.Parse(typeof(DbType), stype);

         param.DbType = dbtype;
         param.Value = paramValue;
         cmd.Parameters.Add(param);
      }
      #endregion
   }

   /// <summary>
   /// Passed to ItemLoadedFromReaderHandler after each row. Reader is the live reader still
   /// positioned on that row, so it is valid only during the callback.
   /// </summary>
   public class ItemLoadedFromReaderEventArgs<T> : EventArgs where T : IJSDState,IJSDClass,new()
   {
      private DbDataReader _reader = null;
      private T _item = default(T);

      public ItemLoadedFromReaderEventArgs(DbDataReader reader, T item)
      {
         _reader = reader;
         _item = item;
      }

      public DbDataReader Reader
      {
         get { return _reader; }
      }

      public T Item
      {
         get { return _item; }
      }
   }

   /// <summary>
   /// The message is ERR_DELETE formatted with the reason and the store name. The store name
   /// survives serialization under the key "storename", which both GetObjectData and the protected
   /// constructor use.
   /// </summary>
   [Serializable]
   public class DeleteException : Exception, ISerializable
   {
      private string _STORE_NAME = "UNKNOWN";

      public DeleteException(string storeName) : base(string.Format(Resources.ERR_DELETE, Resources.ERR_UNSPECIFIED_ERROR, storeName))
      { _STORE_NAME = storeName; }
      public DeleteException(string storeName, string reason) : base(string.Format(Resources.ERR_DELETE, reason, storeName))
      { _STORE_NAME = storeName; }
      public DeleteException(string storeName, string reason, Exception inner) : base(string.Format(Resources.ERR_DELETE, reason, storeName), inner)
      { _STORE_NAME = storeName; }

      /// <summary>
      /// Reads back the "storename" value that GetObjectData wrote. The two keys must match, or
      /// GetString throws on deserialization.
      /// </summary>
      [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]       
      protected DeleteException(SerializationInfo info, StreamingContext context) : base(info, context) 
      { _STORE_NAME = info.GetString("storename"); }

      [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]       
      public override void GetObjectData(SerializationInfo info, StreamingContext context)
      {
         base.GetObjectData(info, context);
         info.AddValue("storename", _STORE_NAME);
      }
   }

   /// <summary>
   /// Like DeleteException, but uses ERR_INSERT and carries an extra Details string, serialized
   /// under "details".
   /// </summary>
   [Serializable]
   public class InsertException : Exception, ISerializable
   {
      private string _STORE_NAME = "UNKNOWN";
      private string _details = string.Empty;

      public InsertException(string storeName) : base(string.Format(Resources.ERR_INSERT, Resources.ERR_UNSPECIFIED_ERROR, storeName))
      { _STORE_NAME = storeName; }
      public InsertException(string storeName, string reason) : base(string.Format(Resources.ERR_INSERT, reason, storeName))
      { _STORE_NAME = storeName; }
      public InsertException(string storeName, string reason, Exception inner) : base(string.Format(Resources.ERR_INSERT, reason, storeName), inner)
      { _STORE_NAME = storeName; }
      /// <summary>
      /// Chains to the three-argument constructor, which sets the message and store name, then
      /// stores the details.
      /// </summary>
      public InsertException(string storeName, string reason, string details, Exception inner) : this(storeName, reason, inner)
      { _details = details; }

      [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]       
      protected InsertException(SerializationInfo info, StreamingContext context) : base(info, context)
      {
         _STORE_NAME = info.GetString("storename");
         _details = info.GetString("details");
      }

      public string Details
      {
         get { return _details; }
      }

      [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]       
      public override void GetObjectData(SerializationInfo info, StreamingContext context)
      {
         base.GetObjectData(info, context);
         info.AddValue("storename", _STORE_NAME);
         info.AddValue("details", _details);
      }
   }

   /// <summary>
   /// Same shape as DeleteException, with its message built from ERR_LOAD.
   /// </summary>
   [Serializable]
   public class LoadException : Exception, ISerializable
   {
      private string _STORE_NAME = "UNKNOWN";

      public LoadException(string storeName) : base(string.Format(Resources.ERR_LOAD, Resources.ERR_UNSPECIFIED_ERROR, storeName))
      { _STORE_NAME = storeName; }
      public LoadException(string storeName, string reason) : base(string.Format(Resources.ERR_LOAD, reason, storeName))
      { _STORE_NAME = storeName; }
      public LoadException(string storeName, string reason, Exception inner) : base(string.Format(Resources.ERR_LOAD, reason, storeName), inner)
      { _STORE_NAME = storeName; }

      [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]       
      protected LoadException(SerializationInfo info, StreamingContext context) : base(info, context) 
      { _STORE_NAME = info.GetString("storename"); }

      [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]       
      public override void GetObjectData(SerializationInfo info, StreamingContext context)
      {
         base.GetObjectData(info, context);
         info.AddValue("storename", _STORE_NAME);
      }
   }

   /// <summary>
   /// Uses ERR_UPDATE and carries Details, which are serialized under "details".
   /// </summary>
   [Serializable]
   public class UpdateException : Exception, ISerializable
   {
      private string _STORE_NAME = "UNKNOWN";
      private string _details = string.Empty;

      public UpdateException(string storeName) : base(string.Format(Resources.ERR_UPDATE, Resources.ERR_UNSPECIFIED_ERROR, storeName))
      { _STORE_NAME = storeName; }
      public UpdateException(string storeName, string reason) : base(string.Format(Resources.ERR_UPDATE, reason, storeName))
      { _STORE_NAME = storeName; }
      public UpdateException(string storeName, string reason, Exception inner) : base(string.Format(Resources.ERR_UPDATE, reason, storeName), inner)
      { _STORE_NAME = storeName; }
      public UpdateException(string storeName, string reason, string details, Exception inner) : this(storeName, reason, inner)
      { _details = details; }

      [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]       
      protected UpdateException(SerializationInfo info, StreamingContext context) : base(info, context) 
      { 
         _STORE_NAME = info.GetString("storename");
         _details = info.GetString("details");
      }

      public string Details
      {
         get { return _details; }
      }

      /// <summary>
      /// Puts Details on its own line ahead of the standard exception text. Empty details leave a
      /// blank first line.
      /// </summary>
      public override string ToString()
      {
         return string.Format("{0}{1}{2}", _details, Environment.NewLine, base.ToString());
      }

      [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]       
      public override void GetObjectData(SerializationInfo info, StreamingContext context)
      {
         base.GetObjectData(info, context);
         info.AddValue("storename", _STORE_NAME);
         info.AddValue("details", _details);
      }
   }

   /// <summary>
   /// Builds its message from Resources.ERR_LOAD, the same format LoadException uses.
   /// </summary>
   [Serializable]
   public class VirtualDeleteException : Exception, ISerializable
   {
      private string _STORE_NAME = "UNKNOWN";

      public VirtualDeleteException(string storeName) : base(string.Format(Resources.ERR_LOAD, Resources.ERR_UNSPECIFIED_ERROR, storeName))
      { _STORE_NAME = storeName; }
      public VirtualDeleteException(string storeName, string reason) : base(string.Format(Resources.ERR_LOAD, reason, storeName))
      { _STORE_NAME = storeName; }
      public VirtualDeleteException(string storeName, string reason, Exception inner) : base(string.Format(Resources.ERR_LOAD, reason, storeName), inner)
      { _STORE_NAME = storeName; }

      [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]       
      protected VirtualDeleteException(SerializationInfo info, StreamingContext context) : base(info, context) 
      { _STORE_NAME = info.GetString("storename"); }

      [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]       
      public override void GetObjectData(SerializationInfo info, StreamingContext context)
      {
         base.GetObjectData(info, context);
         info.AddValue("storename", _STORE_NAME);
      }
   }

   /// <summary>
   /// Also formats its message with Resources.ERR_LOAD. Only the exception type tells it apart from
   /// LoadException.
   /// </summary>
   [Serializable]
   public class VirtualRestoreException : Exception, ISerializable
   {
      private string _STORE_NAME = "UNKNOWN";

      public VirtualRestoreException(string storeName) : base(string.Format(Resources.ERR_LOAD, Resources.ERR_UNSPECIFIED_ERROR, storeName))
      { _STORE_NAME = storeName; }
      public VirtualRestoreException(string storeName, string reason) : base(string.Format(Resources.ERR_LOAD, reason, storeName))
      { _STORE_NAME = storeName; }
      public VirtualRestoreException(string storeName, string reason, Exception inner) : base(string.Format(Resources.ERR_LOAD, reason, storeName), inner)
      { _STORE_NAME = storeName; }

      [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]       
      protected VirtualRestoreException(SerializationInfo info, StreamingContext context) : base(info, context) 
      { _STORE_NAME = info.GetString("storename"); }

      [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]       
      public override void GetObjectData(SerializationInfo info, StreamingContext context)
      {
         base.GetObjectData(info, context);
         info.AddValue("storename", _STORE_NAME);
      }
   }
}
