/*
 * Gives provider subclasses their shared database plumbing. It resolves per-store connections from
 * the mode configuration, opens and closes a connection only when it did the opening, and builds
 * typed command parameters. It persists objects through a data-access layer by the operation each
 * object requests, turns predicate sets into SQL WHERE text, and loads items from data readers. It
 * also builds and writes audit entries. The base class's transaction flag is mapped to a
 * TransactionScopeOption through OnUseTransactions, and the auditor is created lazily on first
 * read unless a subclass assigns one before that.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Transactions;
using System.Threading;
#region welrozo
using RalmeNex.Auditing;
using RalmeNex.Diagnostics;
using RalmeNex.Logic;
using RalmeNex.DataAccess;
using RalmeNex.Security;
using Logging = RalmeNex.GlobalResources.Logging;
#endregion


namespace RalmeNex.Providers
{
    /// <summary>
    /// Abstract base that subclasses build on: its protected helpers cover connection handling,
    /// parameters, persistence and auditing, and its public static helpers can be used without an
    /// instance.
    /// </summary>
    public abstract class DBProvider : WELROZOProviderBase
    {
        #region Fields

        /// <summary>
        /// Starts as Suppress, so work runs outside any ambient transaction until OnUseTransactions
        /// switches it to Required.
        /// </summary>
        private TransactionScopeOption _transactionScopeOption = TransactionScopeOption.Suppress;
        private NameValueCollection _config = null;

        // the sub-type may instantiate and configure its prefered auditing provider instead
        private IAuditor<DbConnection> _auditor = null;

        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        protected DBProvider()
        {
        }

        #endregion

        #region Initialization and Configuration

        /// <summary>
        /// Initializes the DB Provider.
        /// </summary>
        /// <param name="name">Name of the DB provider.</param>
        /// <param name="config">Configuration required for the DB provider.</param>
        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);

            _config = config;
        }

        /// <summary>
        /// Reports the option chosen by SetTransactionScopeOption; a value assigned here is
        /// replaced the next time OnUseTransactions runs.
        /// </summary>
        protected TransactionScopeOption TransactionScopeOption { get { return _transactionScopeOption; } set { _transactionScopeOption = value; } }
        /// <summary>
        /// Looks up the data connection for the current mode configuration, and falls back to a
        /// lookup by the provider's supported mode type when that gives null. Each read repeats the
        /// lookup, so code that opens a connection and later closes it should keep the object it
        /// got rather than reading the property again.
        /// </summary>
        protected DbConnection DataConnection { get { DbConnection conn = ProvidersCommon.GetDataConnection(_modeConfig); if (conn == null) { conn = ProvidersCommon.GetDataConnection(this.SupportedModeType); } return conn; } }
        /// <summary>
        /// Resolves the images store connection from the mode configuration; a null result is
        /// possible, and OpenConnection rejects it with ArgumentNullException.
        /// </summary>
        protected DbConnection ImageConnection { get { DbConnection conn = ProvidersCommon.GetImagesConnection(_modeConfig); if (conn == null) { conn = ProvidersCommon.GetImagesConnection(_modeConfig); } return conn; } }
        /// <summary>
        /// Resolves the security store connection from the mode configuration; null is possible
        /// here as well.
        /// </summary>
        protected DbConnection SecurityConnection { get { DbConnection conn = ProvidersCommon.GetSecurityConnection(_modeConfig); if (conn == null) { conn = ProvidersCommon.GetSecurityConnection(_modeConfig); } return conn; } }
        /// <summary>
        /// Resolves the audit store connection from the mode configuration; the audit helpers below
        /// do not read it, since they pass OnGetAuditConnection's result to the auditor.
        /// </summary>
        protected DbConnection AuditConnection { get { DbConnection conn = ProvidersCommon.GetAuditConnection(_modeConfig); if (conn == null) { conn = ProvidersCommon.GetAuditConnection(_modeConfig); } return conn; } }
        /// <summary>
        /// Resolves the online store connection from the mode configuration; each read repeats the
        /// lookup.
        /// </summary>
        protected DbConnection OnlineStoreConnection
        {
            get
            {
                DbConnection conn = ProvidersCommon.GetOnlineStoreConnection(_modeConfig);
                if (conn == null)
                {
                    conn = ProvidersCommon.GetOnlineStoreConnection(_modeConfig);
                }
                return conn;
            }
        }
        /// <summary>
        /// Resolves the configuration store connection from the mode configuration; each read
        /// repeats the lookup.
        /// </summary>
        protected DbConnection ConfigurationConnection
        {
            get
            {
                DbConnection conn = ProvidersCommon.GetConfigurationConnection(_modeConfig);
                if (conn == null)
                {
                    conn = ProvidersCommon.GetConfigurationConnection(_modeConfig);
                }
                return conn;
            }
        }

        /// <summary>
        /// Returns the configured images connection when one exists and its connection string
        /// differs, ignoring case, from the given one; otherwise the caller's own connection object
        /// comes back, possibly already open. For example, passing the data connection while images
        /// live in another database yields the images connection. The given connection must be
        /// non-null whenever an images connection is configured, because its ConnectionString is
        /// read.
        /// </summary>
        protected DbConnection CheckImagesConnection(DbConnection connection)
        {
            DbConnection storeConnection = ProvidersCommon.GetImagesConnection(_modeConfig);
            if (storeConnection != null)
            {
                if (!connection.ConnectionString.Equals(storeConnection.ConnectionString, StringComparison.OrdinalIgnoreCase))
                    return storeConnection;

            }
            return connection;
        }

        /// <summary>
        /// Gets the connection string associated with the Administration target store
        /// </summary>
        protected DbConnection AdministrationConnection
        {
            // Unlike the other store properties there is no second lookup, so null goes straight
            // back to the caller.
            get { return ProvidersCommon.GetAdministrationConnection(_modeConfig); }
        }

        /// <summary>
        /// Returns true only when this call opened the connection, which tells the caller it owns
        /// the matching close. A connection in any other state, for example already Open, is left
        /// untouched and false is returned.
        /// </summary>
        protected bool OpenConnection(DbConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException("connection", Resources.ERR_PROVIDER_DBCONNECTION_NOTSET);

            if (connection.State == ConnectionState.Closed)
            {
                connection.Open();
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Input-direction shortcut; both public overloads forward to the static helper.
        /// </summary>
        protected void AddParameter(DbCommand cmd, string paramName, object paramValue, DbType type)
        {
            addParameter(cmd, paramName, paramValue, type, ParameterDirection.Input);
        }

        protected void AddParameter(DbCommand cmd, string paramName, object paramValue, DbType type, ParameterDirection direction)
        {
            addParameter(cmd, paramName, paramValue, type, direction);
        }

        /// <summary>
        /// Static so that the static clause builders below can add parameters too. Null becomes
        /// DBNull.Value because an ADO.NET parameter whose Value is null is not sent as SQL NULL.
        /// </summary>
        private static void addParameter(DbCommand cmd, string paramName, object paramValue, DbType type, ParameterDirection direction)
        {
            DbParameter _param = cmd.CreateParameter();
            _param.Direction  = direction;
            _param.ParameterName = paramName;
            _param.DbType = type;                
            _param.Value = (paramValue == null) ? DBNull.Value : paramValue;    
            cmd.Parameters.Add(_param);
        }

        /// <summary>
        /// Closes anything not already Closed. Pair it with OpenConnection's return value, so that
        /// a connection received already open is not closed by code that did not open it.
        /// </summary>
        protected void CloseConnection(DbConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException("connection", Resources.ERR_PROVIDER_DBCONNECTION_NOTSET);

            if (connection.State != ConnectionState.Closed)
                connection.Close();
        }

        /// <summary>
        /// Runs the operation the object itself requests against the DAL's DataStore connection.
        /// The connection is opened only if it was closed, and closed in the finally block only in
        /// that case, even when the DAL call throws. If DataStore is null, conn stays null,
        /// OpenConnection throws before any write, and the finally block does nothing because
        /// connOpenedByMe is still false.
        /// </summary>
        protected virtual void Persist<T>(T obj, DataAccessGenericBaseDB<T> dal) where T : WELROZOClassBase, new()
        {
            Log.Debug(Logging.LOG_METHOD_START);
            bool connOpenedByMe = false;
            DbConnection conn = null;
            try
            {
                if (dal.DataStore != null)
                    conn = dal.DataStore;

                // verify and open required connection
                connOpenedByMe = OpenConnection(conn);

                // perform the business logic
                PersistOperation ops = obj.RequiredPersistOperation;

                Log.DebugFormat(Logging.LOG_PERSISTANCE_OP, ops, obj.GetType(), obj.Key);

                // The DAL methods take SqlConnection, so a connection of another ADO.NET type
                // fails the cast with InvalidCastException; because this is inside the try, a
                // connection opened here is still closed.
                switch (ops)
                {
                    case PersistOperation.Insert:
                        dal.Insert(obj, (SqlConnection)conn);
                        break;
                    case PersistOperation.Delete:
                        // With VirtualDeletes on, Delete becomes a soft delete through
                        // VirtualDelete; Restore below always goes through VirtualRestore whatever
                        // that flag is.
                        if (VirtualDeletes)
                        {
                            dal.VirtualDelete(obj, (SqlConnection)conn);
                        }
                        else
                        {
                            dal.Delete(obj, (SqlConnection)conn);
                        }
                        break;
                    case PersistOperation.Update:
                        dal.Update(obj, (SqlConnection)conn);
                        break;
                    case PersistOperation.Restore:
                        dal.VirtualRestore(obj, (SqlConnection)conn);
                        break;
                    // Any other operation writes nothing, though the connection is still opened
                    // and closed around the switch.
                    default:
                        break;
                }
            }
            finally
            {
                if (connOpenedByMe)
                    CloseConnection(conn);
            }

            // Not reached when an exception escapes the try, so the stop entry appears only for
            // completed calls.
            Log.Debug(Logging.LOG_METHOD_STOP);
        }

        /// <summary>
        /// Walks the predicate set in order and emits SQL text. Connector expressions (AND, OR,
        /// open and close parenthesis) become keywords, and each comparison becomes a condition on
        /// the alias-prefixed variable name. When cmd is given, qualifier values go into parameters
        /// added to cmd; without it they are written into the text as given.
        /// </summary>
        public static string TranslatePredicateSet(PredicateSet set, DbCommand cmd, string tableAlias, bool includeDeleted)
        {
            // A null set yields an empty string even when includeDeleted is false, so no deleted
            // filter is produced in that case.
            if(set == null)
                return string.Empty;

            // Normalises the alias to end in a dot: "p" and "p." both become "p.", while null or
            // empty gives no prefix at all.
            if (string.IsNullOrEmpty(tableAlias))
                tableAlias = string.Empty;
            else if (!tableAlias.EndsWith("."))
                tableAlias = tableAlias + ".";

            StringBuilder sb = new StringBuilder();
            // Counts comparison expressions only (connectors do not advance it) and is appended to
            // parameter names, so the same variable used twice gets distinct parameters such as
            // Name0 and Name1.
            int i = 0;
            foreach (PredicateExpression expr in set)
            {
                if (expr.IsAnd)
                {
                    sb.Append(" AND ");
                }
                else if (expr.IsOr)
                {
                    sb.Append(" OR ");
                }
                else if (expr.IsBeginPrecedence)
                {
                    sb.AppendFormat(" ( ");
                }
                else if (expr.IsEndPrecedence)
                {
                    sb.AppendFormat(" ) ");
                }
                else
                {
                    string qual = expr.Qualifier;

                    if(cmd != null)
                    {
                        // For text columns IS NULL is widened to also match empty strings.
                        // Variable Name with alias "p." gives "(p.Name IS NULL OR p.Name = '') ",
                        // while Numeric and Currency columns get only "(p.Name IS NULL) ".
                        if (expr.Operator == PredicateOperators.IsEmpty)
                        {
                            sb.AppendFormat("({2}{0} {1}", expr.Variable, TranslatePredicateOperator(expr.Operator), tableAlias);
                            if (expr.VariableType == TypeOfData.Numeric || expr.VariableType == TypeOfData.Currency)
                            {
                                sb.Append(") ");
                            }
                            else
                            {
                                sb.AppendFormat(" OR {1}{0} = '') ", expr.Variable, tableAlias);
                            }
                        }
                        else if (expr.Operator == PredicateOperators.IsNotEmpty)
                        {
                            // Mirror of the IsEmpty case: text columns give "p.Name IS NOT NULL
                            // AND p.Name <> '' ", and Numeric and Currency columns give only the
                            // NOT NULL test.
                            sb.AppendFormat("{2}{0} {1} ", expr.Variable, TranslatePredicateOperator(expr.Operator), tableAlias);
                            if (expr.VariableType != TypeOfData.Numeric
                                && expr.VariableType != TypeOfData.Currency
                                )
                            {
                                sb.AppendFormat("AND {1}{0} <> '' ", expr.Variable, tableAlias);
                            }
                        }
                        else if (expr.Operator == PredicateOperators.IsOneOf || expr.Operator == PredicateOperators.IsNotOneOf)
                        {
                            // Splits the qualifier on commas and adds one parameter per item,
                            // named variable, expression index, underscore and item index.
                            // Qualifier "a,b" on Status at index 2 gives parameters Status2_0 and
                            // Status2_1 and the text "p.Status IN (@Status2_0,@Status2_1)". Items
                            // are not trimmed, so a space after a comma stays part of the value.
                            StringBuilder sbOneOf = new StringBuilder();
                            string[] qualOneOf = expr.Qualifier.Split(',');
                            for (int a = 0; a < qualOneOf.Length; a ++ )
                            {
                                DbParameter param = cmd.CreateParameter();
                                param.ParameterName = string.Format("{0}{1}_{2}", expr.Variable, i, a);
                                param.Value = qualOneOf[a];
                                param.DbType = TranslateDataType(expr.VariableType);
                                cmd.Parameters.Add(param);

                                if (sbOneOf.Length > 0)
                                {
                                    sbOneOf.AppendFormat(",@{0}", param.ParameterName);
                                }
                                else
                                {
                                    sbOneOf.AppendFormat("@{0}", param.ParameterName);
                                }
                            }
                            sb.AppendFormat("{2}{0} {1} ({3})", expr.Variable, TranslatePredicateOperator(expr.Operator), tableAlias, sbOneOf.ToString());
                            
                        }
                        else
                        {
                            // The text refers to @ plus variable plus index, and the parameter is
                            // created under that same name, so the index keeps repeated variables
                            // apart.
                            sb.AppendFormat("{2}{0} {1} @{0}{3}", expr.Variable, TranslatePredicateOperator(expr.Operator), tableAlias, i);
                            DbParameter _param = cmd.CreateParameter();
                            _param.ParameterName = string.Format("@{0}{1}", expr.Variable, i);

                            // The operator text is LIKE for these three, so the wildcard placement
                            // decides the match: qualifier "ab" becomes "ab%" for BeginsIn, "%ab"
                            // for EndsIn and "%ab%" for Like.
                            if( expr.Operator == PredicateOperators.BeginsIn )
                            {
                                _param.Value = string.Format("{0}%", expr.Qualifier);
                            }
                            else if (expr.Operator == PredicateOperators.EndsIn)
                            {
                                _param.Value = string.Format("%{0}", expr.Qualifier);
                            }
                            else if (expr.Operator == PredicateOperators.Like)
                            {
                                _param.Value = string.Format("%{0}%", expr.Qualifier);
                            }
                            else
                            {
                                _param.Value = expr.Qualifier;
                            }
                            // The parameter's DbType comes from TranslateDataType, so Numeric
                            // qualifiers are sent as Int32 and unknown types as AnsiString.
                            _param.DbType = TranslateDataType(expr.VariableType);
                            cmd.Parameters.Add(_param);
                        }
                                    
                    }
                    else
                    {
                        // Without a command every qualifier is written into the SQL text exactly
                        // as supplied, so the caller must pass it already in SQL form, such as a
                        // quoted string for = or a quoted comma list for IN. Here IsEmpty and
                        // IsNotEmpty always add the empty-string test, whatever the variable type.
                        if( expr.Operator == PredicateOperators.IsEmpty )
                        {
                            sb.AppendFormat("({2}{0} {1} OR {2}{0} = '') ", expr.Variable, TranslatePredicateOperator(expr.Operator), tableAlias);
                        }
                        else if (expr.Operator == PredicateOperators.IsNotEmpty)
                        {
                            sb.AppendFormat("{2}{0} {1} AND {2}{0} <> '' ", expr.Variable, TranslatePredicateOperator(expr.Operator), tableAlias);
                        }
                        else if (expr.Operator == PredicateOperators.IsOneOf || expr.Operator == PredicateOperators.IsNotOneOf)
                        {
                            // The qualifier is placed inside the parentheses unchanged, so "1,2,3"
                            // gives "p.Id IN (1,2,3)".
                            sb.AppendFormat("{2}{0} {1} ({3})", expr.Variable, TranslatePredicateOperator(expr.Operator), tableAlias, expr.Qualifier);                                    
                        }
                        else
                        {
                            if( expr.Operator == PredicateOperators.BeginsIn )
                            {
                                sb.AppendFormat("{2}{0} LIKE '{1}%'", expr.Variable, expr.Qualifier, tableAlias);
                            }
                            else if (expr.Operator == PredicateOperators.EndsIn)
                            {
                                sb.AppendFormat("{2}{0} LIKE '%{1}'", expr.Variable, expr.Qualifier, tableAlias);
                            }
                            else if (expr.Operator == PredicateOperators.Like)
                            {
                                sb.AppendFormat("{2}{0} LIKE '%{1}%'", expr.Variable, expr.Qualifier, tableAlias);
                            }
                            else
                            {
                                sb.AppendFormat("{2}{0} {1} {3}", expr.Variable, TranslatePredicateOperator(expr.Operator), tableAlias, expr.Qualifier);
                            }
                        }
                    }

                    // Advances only after a comparison has been emitted, keeping indexes in step
                    // with the parameters created above.
                    i++;
                }
            }

            // The existing conditions are wrapped in parentheses before the deleted filter is
            // added, so an OR inside them cannot reach past it: "p.A = @A0 OR p.B = @B1" becomes
            // "(p.A = @A0 OR p.B = @B1) AND p.deleted IS NULL". An otherwise empty result gets the
            // filter alone.
            if( !includeDeleted )
            {
                if (sb.Length > 0)
                {
                    sb.Insert(0, "(");
                    sb.AppendFormat(") AND {0}deleted IS NULL", tableAlias);
                }
                else
                {
                    sb.AppendFormat("{0}deleted IS NULL", tableAlias);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// The three pattern operators share LIKE, with the wildcards placed by
        /// TranslatePredicateSet. Any operator not listed throws ArgumentOutOfRangeException.
        /// </summary>
        public static string TranslatePredicateOperator(PredicateOperators op)
        {
            switch (op)
            {
                case PredicateOperators.Like:
                case PredicateOperators.BeginsIn:
                case PredicateOperators.EndsIn:
                    return "LIKE";
                case PredicateOperators.EqualTo:
                    return "=";
                case PredicateOperators.NotEqualTo:
                    return "<>";
                case PredicateOperators.GreaterThan:
                    return ">";
                case PredicateOperators.GreaterThanOrEqualTo:
                    return ">=";
                case PredicateOperators.LessThan:
                    return "<";
                case PredicateOperators.LessThanOrEqualTo:
                    return "<=";
                case PredicateOperators.IsEmpty:
                    return "IS NULL";
                case PredicateOperators.IsNotEmpty:
                    return "IS NOT NULL";
                case PredicateOperators.IsOneOf:
                    return "IN";
                case PredicateOperators.IsNotOneOf:
                    return "NOT IN";
            }

            throw new ArgumentOutOfRangeException("op");
        }

        /// <summary>
        /// Numeric maps to Int32, Currency to Currency and Date to Date; every other type,
        /// including text, is sent as AnsiString, which is non-Unicode.
        /// </summary>
        public static System.Data.DbType TranslateDataType(TypeOfData dataType)
        {
            switch (dataType)
            {
                case TypeOfData.Numeric:
                    return DbType.Int32;
                case TypeOfData.Currency:
                    return DbType.Currency;
                case TypeOfData.Date:
                    return DbType.Date;
                default:
                    return DbType.AnsiString;
            }
        }

        /// <summary>
        /// Filters the reader's schema table with a DataTable.Select expression on its ColumnName
        /// field; at least one matching row means the current result set has that column.
        /// </summary>
        public static bool ReaderHasColumn(DbDataReader reader, string columnName)
        {
            return reader.GetSchemaTable().Select(string.Format("ColumnName = '{0}'", columnName)).Length > 0;
        }

        /// <summary>
        /// Loads an item that implements IJSDState, IJSDClass and has a no-argument public constructor from an IDataReader.
        /// </summary>
        /// <typeparam name="T">The type of item to load.</typeparam>
        /// <param name="reader">The IDataReader to use.</param>
        /// <returns>The loaded item.</returns>
        public T LoadItemFromReader<T>(DbDataReader reader) where T : IJSDState, IJSDClass, new()
        {

            // Builds a fresh T, reads each of its attribute names from the reader's current row,
            // and replaces all of its attributes in one SetAttributes call. Each attribute keeps
            // the IsAuditable flag taken from the new instance.
            T item = new T();
            WELROZOAttributeStates attrs = new WELROZOAttributeStates();
            WELROZOAttributeState attrState = null;
            foreach (string name in item.AttributeNames)
            {
                attrState = item.GetAttributes()[name];

                // throw exceptin if not exist in resultset (help catch errors when using NULL column values)
                object val = null;
                // Any exception from the reader's indexer is replaced by one naming the type and
                // column, and the original exception is not kept as the inner exception.
                try
                {
                    val = reader[name];
                }
                catch (Exception)
                {
                    throw new Exception(String.Format(Resources.ERR_UNDEFINED_DATASTORE_COLUMN, typeof(T).Name, name));
                }

                // do not partition this check in any way
                // converts datetime to universaldatetime if the original attribute value also had type UniversalDateTime
                if (val is DateTime || (attrState.Value != null && attrState.Value.GetType().Equals(typeof(UniversalDateTime))))
                {
                    // DBNull can only arrive here through the UniversalDateTime test above,
                    // because DBNull is not a DateTime; it then becomes UniversalDateTime.Null
                    // instead of plain null. A value that is neither DBNull nor DateTime fails the
                    // (DateTime) cast below.
                    if (val == DBNull.Value)
                    {
                        attrs[name] = new WELROZOAttributeState(name, UniversalDateTime.Null, attrState.IsAuditable);
                    }
                    else
                    {
                        // Converts through SqlDateTime, whose conversion from DateTime throws for
                        // dates outside SQL Server's datetime range, which starts at 1753.
                        attrs[name] = new WELROZOAttributeState(name, new UniversalDateTime((System.Data.SqlTypes.SqlDateTime)(DateTime)val), attrState.IsAuditable);
                    }
                }
                else
                    // handles all other types except UniversalDateTime that convert to same DBValue as DateTime
                {
                    // Every other type maps DBNull to null and keeps all other values as the
                    // reader returned them.
                    attrs[name] = new WELROZOAttributeState(name, DBNull.Value.Equals(val) ? null : val, attrState.IsAuditable);
                }
            }

            item.SetAttributes(attrs);

            // Marks the item with the loading provider's mode configuration.
            item.Mode = this.ModeConfig;

            return item;
        }

        /// <summary>
        /// Loads items that implement IJSDState, IJSDClass and have a no-argument public constructor from an IDataReader.
        /// </summary>
        /// <typeparam name="T">The type of item to load.</typeparam>
        /// <param name="reader">The IDataReader to use.</param>
        /// <returns>A list of loaded item(s).</returns>
        public List<T> LoadItemsFromReader<T>(DbDataReader reader) where T : IJSDState, IJSDClass, new()
        {
            return LoadItemsFromReader<T>(reader, null);
        }

        /// <summary>
        /// Loads items that implement IJSDState, IJSDClass and have a no-argument public constructor from an IDataReader.
        /// </summary>
        /// <typeparam name="T">The type of item to load.</typeparam>
        /// <param name="reader">The IDataReader to use.</param>
        /// <param name="callout">The ItemLoadedCallout delegate to call after an item has been loaded.</param>
        /// <returns>A list of loaded item(s).</returns>
        public List<T> LoadItemsFromReader<T>(DbDataReader reader, ItemLoadedFromReaderHandler<T> callout) where T : IJSDState, IJSDClass, new()
        {
            // Returns an empty list, never null, when there are no rows. The callout runs after
            // each item is added, while the reader is still on that item's row, so it can read
            // further columns from that row.
            List<T> items = new List<T>();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    T o = LoadItemFromReader<T>(reader);
                    items.Add(o);

                    if( callout != null )
                        callout(reader, new ItemLoadedFromReaderEventArgs<T>(reader, o));
                }
            }

            return items;
        }

        /// <summary>
        /// Builds a formatted string that corresponds to a set of NetSqlAzman groups identified by the groups an NT user is in based on the security mode of the Security store connection in use.
        /// </summary>
        /// <param name="cmd">The DbCommand to execute.</param>
        /// <param name="preQuerySql">A string builder containing the SQL pre-query to add to, if any.</param>
        /// <param name="groupsClause">A string builder with the built SQL query where clause portion.</param>
        /// <param name="username">The username to select group membership for.</param>
        /// <param name="columnName">Defaults to "GroupName", but can be anything that a given ManagedRoles or as a raw SQL WHERE clause.</param>
        public static void BuildWindowsUserGroupsClause(DbCommand cmd, StringBuilder preQuerySql, StringBuilder groupsClause, string username, string columnName = "GroupName")
        {
            // The command timeout is set to 120 seconds before any SQL is added.
            cmd.CommandTimeout = 120;

            // The token joins the user's SID and then each group SID, each converted by
            // GetNetSqlAzmanBinarySid, and groupMemberCnt counts them all including the user. The
            // script below cuts the token into 85-byte slices, so each converted SID must be
            // exactly 85 bytes.
            List<byte> token = new List<byte>();
            int groupMemberCnt = 0;
            System.Security.Principal.WindowsIdentity wi = AuthNZ.GetWindowsIdentity(username);

            // When no Windows identity is found, the token stays empty and the count stays zero.
            // The script then takes its ELSE branch, sets @USERSID to the empty token and leaves
            // @USERGROUPS empty.
            if (wi != null)
            {
                token.AddRange(Security.SecurityEntity.GetNetSqlAzmanBinarySid(wi.User));
                groupMemberCnt++;
                foreach (System.Security.Principal.SecurityIdentifier groupSid in wi.Groups)
                {
                    token.AddRange(Security.SecurityEntity.GetNetSqlAzmanBinarySid(groupSid));
                    groupMemberCnt++;
                }
            }

            // Inserted at position 0 so the declarations come before anything the caller already
            // put in preQuerySql. The first slice is the user SID and each later slice a group,
            // each trimmed of its leading zero padding by starting at its first 0x01 byte. With a
            // count of 3 the loop runs for @I = 0 and 1, reading bytes 86 to 170 and then 171 to
            // 255.
            preQuerySql.Insert(0,
                    @"/*Build temporary table for group IDs*/
                    DECLARE @USERSID VARBINARY(85)
                    DECLARE @USERGROUPS TABLE(objectSid VARBINARY(85) primary key)
                    DECLARE @I INT
                    DECLARE @INDEX INT
                    DECLARE @APP VARBINARY(85)
                    DECLARE @COUNT int

                    -- Get User Sid
                    IF @USERGROUPSCOUNT > 0
                    BEGIN
                        /* Each SID is 85 bytes, but padded left with zeros (0) which must be trimmed
                           to properly match entries in the *MembersTable(s).  This part of the routine 
                            builds a temp table to contain these trimmed binary SIDs for matching
                            against NetSqlAzman memberships.
                        */
                        SET @USERSID = SUBSTRING(@TOKEN, 1, 85)
                        SET @I = CHARINDEX(0x01, @USERSID)
                        SET @USERSID = SUBSTRING(@USERSID, @I, 85 - @I + 1)
                        -- Get User Groups Sid

                        SET @I = 0
                        WHILE(@I < @USERGROUPSCOUNT - 1)
                        BEGIN
                            SET @APP = SUBSTRING(@TOKEN, (@I + 1) * 85 + 1, 85)--GET USER GROUP TOKEN PORTION
                            SET @INDEX = CHARINDEX(0x01, @APP)-- FIND TOKEN START(0x01)
                            SET @APP = SUBSTRING(@APP, @INDEX, 85 - @INDEX + 1)-- EXTRACT USER GROUP SID
                            INSERT INTO @USERGROUPS(objectSid) VALUES(@APP)
                            SET @I = @I + 1
                        END
                    END
                    ELSE
                    BEGIN
                        SET @USERSID = @TOKEN
                    END

                    ");

            // The clause begins inside a subquery the caller must already have opened, since the
            // first SELECT ends with a closing parenthesis. Passing "{0}" as the first argument
            // leaves that placeholder in the text wherever the alias is needed before the column
            // name. {1} is the root group name: a user in that store group matches the names of
            // every application and store group, and {2} is the column compared.
            groupsClause.AppendFormat(
                                    @"
                    /*Check for membership in Store groups*/ select sgt.Name from netsqlazman_StoreGroupsTable sgt 
                    JOIN netsqlazman_StoreGroupMembersTable sgmt on sgt.StoreGroupId = sgmt.StoreGroupId 
                    WHERE sgmt.objectSid = @USERSID OR sgmt.objectSid IN (SELECT objectSid FROM @USERGROUPS)) 
                    OR 
                    {0}.{2} in (/*Check for membership in Application groups*/ select agt.Name from netsqlazman_ApplicationGroupsTable agt 
                    JOIN netsqlazman_ApplicationGroupMembersTable agmt on agt.ApplicationGroupId = agmt.ApplicationGroupId 
                    WHERE agmt.objectSid = @USERSID OR agmt.objectSid IN (SELECT objectSid FROM @USERGROUPS))
                    OR 
                    {0}.{2} in (/*Check for membership in All groups by virtue of Super Users*/ 
                    select a.Name from netsqlazman_ApplicationGroupsTable as a where exists (select sgt.Name from netsqlazman_StoreGroupMembersTable sgmt JOIN 
                    netsqlazman_StoreGroupsTable sgt on sgt.StoreGroupId = sgmt.StoreGroupId WHERE (sgmt.objectSid = @USERSID or sgmt.objectSid IN (SELECT objectSid from @USERGROUPS)) and sgt.Name = '{1}')
	                union select s.Name from netsqlazman_StoreGroupsTable s where exists (select sgt.Name from netsqlazman_StoreGroupMembersTable sgmt JOIN netsqlazman_StoreGroupsTable sgt on sgt.StoreGroupId = sgmt.StoreGroupId 
					WHERE (sgmt.objectSid = @USERSID or sgmt.objectSid IN (SELECT objectSid from @USERGROUPS)) and sgt.Name = '{1}')", "{0}", Constants.RootGroup.Name, columnName);

            // Bound under the names the prepended script reads; @TOKEN carries the joined SID
            // bytes and @USERGROUPSCOUNT the count including the user.
            addParameter(cmd, "@TOKEN", token.ToArray(), System.Data.DbType.Binary, ParameterDirection.Input);
            addParameter(cmd, "@USERGROUPSCOUNT", groupMemberCnt, System.Data.DbType.Int32, ParameterDirection.Input);
        }

        /// <summary>
        /// Builds a formatted string that corresponds to a set of NetSqlAzman groups identified by the groups an NT user is in based on the security mode of the Security store connection in use.
        /// </summary>
        /// <param name="cmd">The DbCommand to execute.</param>
        /// <param name="groupsClause">A string builder with the built SQL query where clause portion.</param>
        /// <param name="userName">The username to select group membership for.</param>
        /// <param name="columnName">Defaults to "GroupName", but can be anything that a given ManagedRoles or as a raw SQL WHERE clause.</param>
        public static void BuildDbUserGroupsClause(DbCommand cmd, StringBuilder groupsClause, string userName, string columnName = "GroupName")
        {
            // Same shape as the Windows variant, but member objectSids are compared with
            // aspnet_Users.UserId converted to varbinary(85) for the user named by @uid, so no
            // pre-query or SID token is needed. The text likewise starts inside a subquery the
            // caller has opened and keeps "{0}" where the alias goes.
            groupsClause.AppendFormat(@"/*Check for membership in Store groups*/ select sgt.Name from netsqlazman_StoreGroupsTable sgt 
                    JOIN netsqlazman_StoreGroupMembersTable sgmt on sgt.StoreGroupId = sgmt.StoreGroupId 
                    JOIN aspnet_Users users on sgmt.objectSid = convert(varbinary(85), users.UserId) 
                    where users.UserName = @uid) 
                    OR 
                    {0}.{2} in (/*Check for membership in Application groups*/ select agt.Name from netsqlazman_ApplicationGroupsTable agt 
                    JOIN netsqlazman_ApplicationGroupMembersTable agmt on agt.ApplicationGroupId = agmt.ApplicationGroupId 
                    JOIN aspnet_Users users on agmt.objectSid = convert(varbinary(85), users.UserId) 
                    where users.UserName = @uid)
                    OR 
                    {0}.{2} in (/*Check for membership in All groups by virtue of Super Users*/ select a.Name from netsqlazman_ApplicationGroupsTable as a where exists (select sgt.Name from netsqlazman_StoreGroupMembersTable sgmt JOIN 
                    netsqlazman_StoreGroupsTable sgt on sgt.StoreGroupId = sgmt.StoreGroupId JOIN aspnet_Users users on sgmt.objectSid = convert(varbinary(85), users.UserId) where users.UserName = @uid and sgt.Name = '{1}')
	                union select s.Name from netsqlazman_StoreGroupsTable s where exists (select sgt.Name from netsqlazman_StoreGroupMembersTable sgmt JOIN netsqlazman_StoreGroupsTable sgt on sgt.StoreGroupId = sgmt.StoreGroupId 
					JOIN aspnet_Users users on sgmt.objectSid = convert(varbinary(85), users.UserId) where users.UserName = @uid and sgt.Name = '{1}')", "{0}", Constants.RootGroup.Name, columnName);
 
            // Sent as AnsiString, so the user name is passed as non-Unicode text.
            addParameter(cmd, "@uid", userName, System.Data.DbType.AnsiString, ParameterDirection.Input);
        }

        #endregion

        /// <summary>
        /// The base call runs first, so SetTransactionScopeOption sees the flag after the base
        /// class has handled the change.
        /// </summary>
        protected override void OnUseTransactions(bool value)
        {
            base.OnUseTransactions(value);
            SetTransactionScopeOption();
        }

        /// <summary>
        /// Required joins the ambient transaction or starts one, while Suppress runs the work
        /// outside any ambient transaction.
        /// </summary>
        private void SetTransactionScopeOption()
        {
            if (_useTransactions)
            {
                _transactionScopeOption = TransactionScopeOption.Required;
            }
            else
            {
                _transactionScopeOption = TransactionScopeOption.Suppress;
            }
        }

        /// <summary>
        /// A null item is audited with id "n/a" and an empty friendly name; the type recorded
        /// always comes from T, not from the item.
        /// </summary>
        protected virtual AuditInfo buildAuditEntry<T>(T item, string operation) where T : WELROZOClassBase, new()
        {
            // since the item may not have been loaded yet, we don't assume anything about
            // it simply because it is giving an operation request.  As such, we only know
            // the type that needs to be operated on (handled at end of method).
            string objId = "n/a";
            string objFriendlyName = string.Empty;
            if (item != null)
            {
                objId = item.Key;
                objFriendlyName = item.FriendlyName;
            }

            return this.buildAuditEntry<T>(objId, objFriendlyName, operation);
        }

        protected virtual AuditInfo buildAuditEntry<T>(string objectId, string objectFriendlyName, string operation) where T : WELROZOClassBase, new()
        {
            // A thread without an IJSDPrincipal is recorded under the no-auth text in angle
            // brackets. For a principal, group names are joined with commas, for example
            // "Admins,Editors", even when its identity is not authenticated.
            IJSDPrincipal principal = Thread.CurrentPrincipal as IJSDPrincipal;
            string currentUser = string.Format("< {0} >", Resources.AUDIT_NOAUTH_USER);
            StringBuilder groups = new StringBuilder();
            if (principal != null)
            {
                if (principal.Identity.IsAuthenticated)
                {
                    currentUser = principal.Identity.Name;
                }

                foreach (GroupInfo info in principal.Groups)
                {
                    groups.AppendFormat("{0}{1}", groups.Length > 0 ? "," : "", info.Name);
                }
            }

            // The local transaction id is recorded only when transactions are on and an ambient
            // transaction exists; otherwise the field stays empty.
            string transId = string.Empty;
            if (UseTransactions)
            {
                if (Transaction.Current != null)
                {
                    transId = Transaction.Current.TransactionInformation.LocalIdentifier;
                }
            }

            Type type = typeof(T);
            // AuditInfo receives !UseTransactions as its first argument, so that argument is true
            // when transactions are off.
            AuditInfo entry = new AuditInfo(!UseTransactions, type.Name, objectId, objectFriendlyName,
                                            AppDomain.CurrentDomain.SetupInformation.ApplicationName,
                                            type.FullName,
                                            operation,
                                            groups.ToString(),
                                            currentUser,
                                            "?",
                                            "?",
                                            transId
            );
            return entry;
        }

        /// <summary>
        /// Returns null by default, so audits get a null connection unless a subclass overrides
        /// this. DataConnection is still resolved on every audit call, because callers evaluate it
        /// before this runs.
        /// </summary>
        protected virtual DbConnection OnGetAuditConnection(DbConnection myConnection)
        {
            return null;
        }

        /// <summary>
        /// Successfully audit an event to the proper auditing system(s).
        /// </summary>
        /// <param name="entry">The message to add to the log.</param>
        /// <param name="description">Description of the operation performed.</param>
        protected void auditSuccessfulOperation(AuditInfo entry, string description)
        {
            // Changes the caller's entry in place before auditing, so reusing the same entry
            // carries over this severity and description.
            entry.Severity = Resources.AUDIT_SEV_SUCCESS;
            entry.Description = description;

            Auditor.Audit(entry, OnGetAuditConnection(DataConnection));
        }

        /// <summary>
        /// Successfully audit an event to the proper auditing system(s).
        /// </summary>
        /// <param name="entry">The message to add to the log.</param>
        /// <param name="description">The event description.</param>
        protected void auditInfoOperation(AuditInfo entry, string description)
        {
            entry.Severity = Resources.AUDIT_SEV_INFO;
            entry.Description = description;

            Auditor.Audit(entry, OnGetAuditConnection(DataConnection));
        }

        /// <summary>
        /// Failure audits run in their own RequiresNew scope so they commit on their own, and the
        /// failure record stays even when the surrounding transaction later rolls back. Complete
        /// must be called before the scope is disposed, or the audit write inside it rolls back
        /// too.
        /// </summary>
        protected void auditFailedOperation(AuditInfo entry, Exception e)
        {
            entry.Severity = Resources.AUDIT_SEV_FAILURE;
            entry.Description = e.Message;

            using (TransactionScope fail = new TransactionScope(TransactionScopeOption.RequiresNew))
            {
                Auditor.Audit(entry, OnGetAuditConnection(DataConnection));
                fail.Complete();
            }
        }

        /// <summary>
        /// Same as the exception overload, with a description from the caller instead of the
        /// exception's message.
        /// </summary>
        protected void auditFailedOperation(AuditInfo entry, string description)
        {
            entry.Severity = Resources.AUDIT_SEV_FAILURE;
            entry.Description = description;

            using (TransactionScope fail = new TransactionScope(TransactionScopeOption.RequiresNew))
            {
                Auditor.Audit(entry, OnGetAuditConnection(DataConnection));
                fail.Complete();
            }
        }

        /// <summary>
        /// The first read creates the auditor from the mode configuration and throws
        /// InvalidOperationException if creation returns null. After that the same instance is
        /// returned on every read.
        /// </summary>
        protected IAuditor<DbConnection> Auditor
        {
            get
            {
                if (_auditor == null)
                {
                    _auditor = Auditor<DbConnection>.CreateAuditor(_modeConfig);

                    if (_auditor != null)
                    {
                        if (Log.IsDebugEnabled)
                        {
                            Log.DebugFormat(Resources.LOG_AUDITOR_DEFAULT, _auditor.GetType().FullName);
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException(Resources.ERR_CANNOT_SET_AUDITOR_NULL);
                    }
                }

                return _auditor;
            }
            // Works only while no auditor exists, so a subclass must assign one before anything
            // reads Auditor, including any audit call. Assigning null is ignored and leaves
            // creation to the getter.
            set
            {
                if (_auditor != null)
                {
                    throw new InvalidOperationException(Resources.ERR_CANNOT_RESET_AUDITOR);
                }

                if (value != null)
                {
                    _auditor = value;

                    Log.InfoFormat(Resources.LOG_AUDITOR_CUSTOM, _auditor.GetType().FullName);
                }
            }
        }
    }
}
