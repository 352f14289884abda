using System;
using System.Collections.Generic;
using System.Text;
using RalmeNex.Auditing;
using System.Transactions;
using RalmeNex.Security;
using System.Data;
using System.Threading;
using log4net;

namespace RalmeNex.DataAccess
{
    /// <summary>
    /// Generically provides CRUD granularity to database activities.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [Serializable()]
    public abstract class DataAccessGenericBase<T, S> : IDataAccessLayer<T>
        where T : IJSDClass, IJSDState, new()
    {
        private ILog _Log = null;
        private IAuditor<S> _auditor = null;

        /// <summary>
        /// Starts as Required to match _UseTransactions being true by default; keep the two in step
        /// through the UseTransactions setter.
        /// </summary>
        protected System.Transactions.TransactionScopeOption _TransactionScopeOption = TransactionScopeOption.Required;
        protected string _TABLE_NAME = "UNKNOWN";

        protected DataAccessGenericBase(S datastore)
        {
            _datastore = datastore;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~DataAccessGenericBase()
        {
            // Runs on the finalizer thread, and may create the logger here if no CRUD call ever
            // touched Log.
            if (Log.IsDebugEnabled)
            { Log.Debug("Destructing"); }
        }

        /// <summary>
        /// Used to determine whether or not transactions are used by the DAL.
        /// </summary>
        public bool UseTransactions
        {
            get { return _UseTransactions; }
            // Only scopes created after this assignment see the new option. buildAuditEntry also
            // reads _UseTransactions when it captures the transaction id.
            set
            {
                _UseTransactions = value;

                // If not using transactions, suppress DTC from untrusted
                // applications (i.e. webservices)
                if (_UseTransactions)
                {
                    _TransactionScopeOption = TransactionScopeOption.Required;
                }
                else
                {
                    // With Suppress, the hooks run outside any ambient transaction, so work done
                    // before a failure is not rolled back.
                    _TransactionScopeOption = TransactionScopeOption.Suppress;
                }
            }
        }
        private bool _UseTransactions = true;

        /// <summary>
        /// A configured datastore that can be passed in and out of 
        /// the DAL to facilitate Dependency Injection.
        /// </summary>
        public S DataStore
        {
            get { return _datastore; }
            set { _datastore = value; }
        }
        /// <summary>
        /// Stays default(S) unless the constructor or this setter supplies a store; the
        /// one-argument CRUD overloads use whatever is here.
        /// </summary>
        private S _datastore = default(S);

        #region CRUD Implementation

        /// <summary>
        /// This method calls OnInsert() which is implemented
        /// by subclasses to actually do work in a concrete implementation.
        /// </summary>
        /// <param name="item"></param>
        public T Insert(T item)
        {
            return Insert(item, _datastore);
        }

        /// <summary>
        /// This method calls OnInsert() which is implemented
        /// by subclasses to actually do work in a concrete implementation.
        /// </summary>
        /// <param name="item"></param>
        public T Insert(T item, S store)
        {
            DataAccessContext context = null;
            // Nothing in this scope commits unless Complete is reached, so any throw from the
            // hooks rolls back the insert and its audit writes.
            using (TransactionScope ts = new TransactionScope(_TransactionScopeOption))
            {
                // Built inside the scope so buildAuditEntry can pick up the scope's transaction
                // id.
                AuditInfo entry = buildAuditEntry(item, "Insert");
                try
                {
                    context = new DataAccessContext();
                    // The store returned here, not the argument, is what the hooks and
                    // OnReleaseStore get. If this call throws, release still runs with the
                    // original store and a fresh context.
                    store = OnInitializeStore(store, context);

                    // Validation runs after the store is initialised, so the finally block still
                    // has a store and context to release.
                    if (!item.IsValid)
                        throw new InsertException(
                            _TABLE_NAME,
                            Resources.ERR_OBJECT_NOT_VALID,
                            item.InvalidReasonsDetail,
                            new Exception(item.InvalidReasonsSummary));

                    // A refusal is raised as an InsertException, so the first catch audits it and
                    // rethrows it unwrapped.
                    if (!OnCanIInsert(item, store))
                    {
                        throw new InsertException(Resources.ERR_CANNOT_INSERT_ITEM);
                    }

                    OnStartInsert(item, store);
                    // OnInsert may hand back a different instance; that instance is what this
                    // method returns.
                    item = OnInsert(item, store);
                    OnEndInsert(item, store);
                    // Complete comes only after OnEndInsert, so a failing post-insert hook also
                    // rolls back the insert.
                    ts.Complete();
                }
                catch (InsertException ie)
                {
                    Log.Error(ie.Message, ie);
                    auditFailedOperation(entry, store, ie);
                    // Rethrown as is, keeping the original stack, because it is already the
                    // expected exception type.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is wrapped in an InsertException with the original as the
                    // inner exception.
                    InsertException ie = new InsertException(_TABLE_NAME, ex.Message, ex);
                    Log.Error(ie.Message, ex);
                    auditFailedOperation(entry, store, ie);
                    throw ie;
                }
                finally
                {
                    // Runs before the scope is disposed. The store OnReleaseStore returns is
                    // ignored.
                    OnReleaseStore(store, context);
                }
            }
            return item;
        }

        public List<T> Insert(List<T> items)
        {
            return Insert(items, _datastore);
        }

        /// <summary>
        /// One outer scope; with Required, each inner Insert joins it, so one failing item rolls
        /// back the whole batch. A failed-audit row from the inner call still commits in its own
        /// scope.
        /// </summary>
        public List<T> Insert(List<T> items, S store)
        {
            DataAccessContext context = null;
            try
            {
                using (TransactionScope ts = new TransactionScope(_TransactionScopeOption))
                {
                    context = new DataAccessContext();
                    store = OnInitializeStore(store, context);

                    foreach (T item in items)
                    {
                        // The store is initialised again inside each call with its own context.
                        // The returned item is discarded, so replacements from OnInsert do not
                        // reach the list.
                        Insert(item, store);
                    }

                    ts.Complete();
                }
            }
            catch (Exception ex)
            {
                // The inner Insert already threw an InsertException, so this wraps it a second
                // time. An empty list completes with no work; a null list fails here.
                InsertException scopedEx = new InsertException(_TABLE_NAME, ex.Message, ex);
                Log.Error(scopedEx.Message, ex);
                throw scopedEx;
            }
            finally
            {
                // Unlike the single-item overloads, release here runs after the scope has been
                // disposed.
                OnReleaseStore(store, context);
            }
            // Returns the same list instance that was passed in.
            return items;
        }

        /// <summary>
        /// This method calls OnLoad() which is implemented
        /// by sub-classes to actually do work in an concrete
        /// implementation of specific data.
        /// </summary>
        /// <returns></returns>
        public List<T> Load()
        {
            return Load(_datastore, null);
        }

        public List<T> Load(S store)
        {
            return Load(store, null);
        }

        /// <summary>
        /// This method calls OnLoad() which is implemented
        /// by sub-classes to actually do work in an concrete
        /// implementation of specific data.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public List<T> Load(string filter)
        {
            return Load(_datastore, filter);
        }

        /// <summary>
        /// Load opens no transaction scope of its own, so reads join whatever ambient transaction
        /// the caller has.
        /// </summary>
        public List<T> Load(S store, string filter)
        {
            DataAccessContext context = null;
            List<T> results = null;
            // default(T) is null for a class T, so the entry records the key as "n/a". It is built
            // outside any local scope, so the transaction id only comes from an ambient
            // transaction.
            AuditInfo entry = buildAuditEntry(default(T), "Load");
            try
            {
                context = new DataAccessContext();
                store = OnInitializeStore(store, context);

                OnStartLoad(store, filter);
                results = OnLoad(store, filter);

                // A null result and an empty result are logged the same way, but a null from
                // OnLoad is still returned to the caller as null.
                if (results == null || results.Count == 0)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.DebugFormat(Resources.LOG_LOAD_NO_RECS, _TABLE_NAME, filter);
                    }
                }
                else
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.DebugFormat(Resources.LOG_LOAD_REC_COUNT, _TABLE_NAME, filter, results.Count.ToString());
                    }
                }

                OnEndLoad(store, filter, results);
            }
            catch (Exception ex)
            {
                LoadException le = new LoadException(_TABLE_NAME, ex.Message, ex);
                Log.Error(le.Message, ex);
                auditFailedOperation(entry, store, le);
                throw le;
            }
            finally
            {
                OnReleaseStore(store, context);
            }
            return results;
        }

        /// <summary>
        /// This method calls OnUpdate() which is implemented
        /// by subclasses to actually do work in a concrete implementation.
        /// </summary>
        /// <param name="item"></param>
        public void Update(T item)
        {
            Update(item, _datastore);
        }

        /// <summary>
        /// This method calls OnUpdate() which is implemented
        /// by subclasses to actually do work in a concrete implementation.
        /// </summary>
        /// <param name="item"></param>
        public void Update(T item, S store)
        {
            // Clean items return at once: no store initialisation, no transaction and no audit
            // entry.
            if (!item.IsDirty)
                return;

            StringBuilder entries = new StringBuilder();

            DataAccessContext context = null;
            using (TransactionScope ts = new TransactionScope(_TransactionScopeOption))
            {
                // Stays null unless an auditable attribute is written or a failure occurs, so the
                // catch blocks rebuild it.
                AuditInfo entry = null;
                try
                {
                    context = new DataAccessContext();
                    store = OnInitializeStore(store, context);

                    if (!item.IsValid)
                        throw new UpdateException(
                            _TABLE_NAME,
                            Resources.ERR_OBJECT_NOT_VALID,
                            item.InvalidReasonsDetail,
                            new Exception(item.InvalidReasonsSummary));

                    OnStartUpdate(item, store);
                    OnUpdate(item, store);
                    OnEndUpdate(item, store);

                    // Auditing happens after OnEndUpdate and reads the dirty flags, so the hooks
                    // must leave those flags set or no change is audited.
                    WELROZOAttributeStates jsds = item.GetAttributes();
                    foreach (string key in item.AttributeNames)
                    {
                        WELROZOAttributeState attr = jsds[key];
                        if (attr.IsDirty)
                        {
                            if (attr.IsAuditable)
                            {
                                if (Log.IsDebugEnabled)
                                {
                                    Log.DebugFormat("Attribute [{0}] is auditable", attr.Name);
                                }
                                // The builder is reused, so it is cleared before each attribute's
                                // entry.
                                entries.Length = 0;
                                entries.Append(attr.GetAuditEntry());
                                // Each auditable attribute gets its own entry and audit write
                                // inside the same scope, so these writes roll back if a later step
                                // fails.
                                entry = buildAuditEntry(item, "Update");
                                auditSuccessfulOperation(entry, store, String.Format(
                                    "User Updated Attribute: {0}", entries.ToString()));
                            }
                            else
                            {
                                if (Log.IsDebugEnabled)
                                {
                                    Log.DebugFormat("Attribute [{0}] is not auditable", attr.Name);
                                }
                            }
                        }
                    }
                    ts.Complete();
                }
                catch (UpdateException ue)
                {
                    Log.Error(ue.ToString());
                    // The entry is rebuilt because it may still be null if validation or a hook
                    // failed first.
                    entry = buildAuditEntry(item, "Update");
                    auditFailedOperation(entry, store, ue);
                    throw;
                }
                catch (Exception ex)
                {
                    UpdateException ue = new UpdateException(_TABLE_NAME, ex.Message, ex);
                    Log.ErrorFormat("{0}\n{1}", ue.Message, ex);
                    entry = buildAuditEntry(item, "Update");
                    auditFailedOperation(entry, store, ue);
                    throw ue;
                }
                finally
                {
                    OnReleaseStore(store, context);
                }
            }
        }

        public void Update(List<T> items)
        {
            Update(items, _datastore);
        }

        public void Update(List<T> items, S store)
        {
            DataAccessContext context = null;
            try
            {
                using (TransactionScope ts = new TransactionScope(_TransactionScopeOption))
                {
                    context = new DataAccessContext();
                    store = OnInitializeStore(store, context);

                    foreach (T item in items)
                    {
                        // Items that are not dirty are skipped by the inner Update without
                        // touching the store.
                        Update(item, store);
                    }

                    ts.Complete();
                }
            }
            catch (Exception ex)
            {
                // An UpdateException from an inner call is wrapped again, and only the inner call
                // audits the failure.
                UpdateException scopedEx = new UpdateException(_TABLE_NAME, ex.Message, ex);
                Log.Error(scopedEx.Message, ex);
                throw scopedEx;
            }
            finally
            {
                OnReleaseStore(store, context);
            }
        }

        /// <summary>
        /// This method calls OnDelete() which is implemented
        /// by subclasses to actually do work in a concrete implementation.
        /// </summary>
        /// <param name="item"></param>
        public void Delete(T item)
        {
            Delete(item, _datastore);
        }

        /// <summary>
        /// This method calls OnDelete() which is implemented
        /// by subclasses to actually do work in a concrete implementation.
        /// </summary>
        /// <param name="item"></param>
        public void Delete(T item, S store)
        {
            DataAccessContext context = null;
            using (TransactionScope ts = new TransactionScope(_TransactionScopeOption))
            {
                AuditInfo entry = buildAuditEntry(item, "Delete");
                try
                {
                    context = new DataAccessContext();
                    store = OnInitializeStore(store, context);

                    OnStartDelete(item, store);
                    OnDelete(item, store);
                    OnEndDelete(item, store);

                    // Item.Delete is called only if the hooks have not already marked the item
                    // deleted, so it is never applied twice.
                    if (!item.IsDeleted)
                        item.Delete();

                    // The success audit is inside the scope, so it rolls back together with the
                    // delete if Complete is not reached.
                    auditSuccessfulOperation(entry, store, String.Format(
                        "Deleted row with id: {0}", item.Key));
                    ts.Complete();
                }
                catch (Exception ex)
                {
                    // Every exception is wrapped, including a DeleteException; unlike Insert and
                    // Update, none is rethrown as is.
                    DeleteException de = new DeleteException(_TABLE_NAME, ex.Message, ex);
                    Log.Error(de.Message, ex);
                    auditFailedOperation(entry, store, de);
                    throw de;
                }
                finally
                {
                    OnReleaseStore(store, context);
                }
            }
        }

        public void Delete(List<T> items)
        {
            Delete(items, _datastore);
        }

        public void Delete(List<T> items, S store)
        {
            DataAccessContext context = null;
            try
            {
                using (TransactionScope ts = new TransactionScope(_TransactionScopeOption))
                {
                    context = new DataAccessContext();
                    store = OnInitializeStore(store, context);

                    foreach (T item in items)
                    {
                        Delete(item, store);
                    }

                    ts.Complete();
                }
            }
            catch (Exception ex)
            {
                DeleteException scopedEx = new DeleteException(_TABLE_NAME, ex.Message, ex);
                Log.Error(scopedEx.Message, ex);
                throw scopedEx;
            }
            finally
            {
                OnReleaseStore(store, context);
            }
        }

        /// <summary>
        /// This method calls OnVirtualDelete() which is implemented
        /// by subclasses to actually do work in a concrete implementation.
        /// </summary>
        /// <param name="item"></param>
        public void VirtualDelete(T item)
        {
            VirtualDelete(item, _datastore);
        }

        /// <summary>
        /// This method calls OnVirtualDelete() which is implemented
        /// by subclasses to actually do work in a concrete implementation.
        /// </summary>
        /// <param name="item"></param>
        public void VirtualDelete(T item, S store)
        {
            DataAccessContext context = null;
            using (TransactionScope ts = new TransactionScope(_TransactionScopeOption))
            {
                AuditInfo entry = buildAuditEntry(item, "VirtualDelete");
                try
                {
                    context = new DataAccessContext();
                    store = OnInitializeStore(store, context);

                    OnStartVirtualDelete(item, store);
                    OnVirtualDelete(item, store);
                    OnEndVirtualDelete(item, store);

                    WELROZOAttributeState attr = item.GetAttributes()["Deleted"];
                    // Discard runs only after all three virtual-delete hooks succeed.
                    item.Discard();

                    auditSuccessfulOperation(entry, store, String.Format(
                        "Virtually deleted row with id: {0}", item.Key));
                    ts.Complete();
                }
                catch (Exception ex)
                {
                    VirtualDeleteException vde = new VirtualDeleteException(_TABLE_NAME, ex.Message, ex);
                    Log.Error(vde.Message, ex);
                    auditFailedOperation(entry, store, vde);
                    throw vde;
                }
                finally
                {
                    OnReleaseStore(store, context);
                }
            }
        }

        public void VirtualDelete(List<T> items)
        {
            VirtualDelete(items, _datastore);
        }

        public void VirtualDelete(List<T> items, S store)
        {
            DataAccessContext context = null;
            try
            {
                using (TransactionScope ts = new TransactionScope(_TransactionScopeOption))
                {
                    context = new DataAccessContext();
                    store = OnInitializeStore(store, context);

                    foreach (T item in items)
                    {
                        VirtualDelete(item, store);
                    }

                    ts.Complete();
                }
            }
            catch (Exception ex)
            {
                VirtualDeleteException scopedEx = new VirtualDeleteException(_TABLE_NAME, ex.Message, ex);
                Log.Error(scopedEx.Message, ex);
                throw scopedEx;
            }
            finally
            {
                OnReleaseStore(store, context);
            }
        }

        /// <summary>
        /// This method calls OnVirtualRestore() which is implemented
        /// by subclasses to actually do work in a concrete implementation.
        /// </summary>
        /// <param name="item"></param>
        public void VirtualRestore(T item)
        {
            VirtualRestore(item, _datastore);
        }

        /// <summary>
        /// This method calls OnVirtualRestore() which is implemented
        /// by subclasses to actually do work in a concrete implementation.
        /// </summary>
        /// <param name="item"></param>
        public void VirtualRestore(T item, S store)
        {
            DataAccessContext context = null;
            using (TransactionScope ts = new TransactionScope(_TransactionScopeOption))
            {
                AuditInfo entry = buildAuditEntry(item, "VirtualRestore");
                try
                {
                    context = new DataAccessContext();
                    store = OnInitializeStore(store, context);

                    OnStartVirtualRestore(item, store);
                    OnVirtualRestore(item, store);
                    OnEndVirtualRestore(item, store);
                    // The audit is written before Complete, so a failing audit rolls back the
                    // restore as well.
                    auditSuccessfulOperation(entry, store, String.Format(
                        "Virtually restored row with id: {0}", item.Key));

                    ts.Complete();
                }
                catch (Exception ex)
                {
                    VirtualRestoreException vre = new VirtualRestoreException(_TABLE_NAME, ex.Message, ex);
                    Log.Error(vre.Message, ex);
                    auditFailedOperation(entry, store, vre);
                    throw vre;
                }
                finally
                {
                    OnReleaseStore(store, context);
                }
            }
        }

        public void VirtualRestore(List<T> items)
        {
            VirtualRestore(items, _datastore);
        }

        public void VirtualRestore(List<T> items, S store)
        {
            DataAccessContext context = null;
            try
            {
                using (TransactionScope ts = new TransactionScope(_TransactionScopeOption))
                {
                    context = new DataAccessContext();
                    store = OnInitializeStore(store, context);

                    foreach (T item in items)
                    {
                        VirtualRestore(item, store);
                    }

                    ts.Complete();
                }
            }
            catch (Exception ex)
            {
                VirtualRestoreException scopedEx = new VirtualRestoreException(_TABLE_NAME, ex.Message, ex);
                Log.Error(scopedEx.Message, ex);
                throw scopedEx;
            }
            finally
            {
                OnReleaseStore(store, context);
            }
        }
        #endregion

        /// <summary>
        /// This method convenientizes a way to let callers re-use the filter
        /// and know that it'll be applied appropriately.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public virtual string SingleItemFilter(T item)
        {
            return SingleItemFilter(item, false);
        }

        public virtual string SingleItemFilter(T item, bool includeDeletes)
        {
            if (item == null) throw new ArgumentNullException("item");
            StringBuilder filter = new StringBuilder();
            // Key and column are written into the text without quoting. For example, KeyColumn
            // "ID" with Key "42" gives "ID = 42 AND Deleted IS NULL".
            filter.AppendFormat("{0} = {1}", item.KeyColumn, item.Key);
            if (!includeDeletes) filter.Append(" AND Deleted IS NULL");
            return filter.ToString();
        }

        /// <summary>
        /// Builds a filter from supplied key values.  This is an unsafe way of doing things and
        /// is only provided for backward compatibility.
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        public virtual string SingleItemFilter(params string[] keys)
        {
            // Exactly one key is required; any other count throws. The column is always "ID",
            // whatever KeyColumn the type uses. For example, {"7"} gives "Deleted IS NULL AND ID =
            // 7".
            if (keys.Length != 1) throw new IncorrectKeyListException(1, keys.Length);
            return string.Format("Deleted IS NULL AND ID = {0}", keys[0]);
        }

        /// <summary>
        /// Subclasses must implement this method and return an appropriate
        /// Auditor at construction time.  If this method is not supplied, and the custom
        /// constructor is not used, then a null auditor will throw an exception during auditing.
        /// </summary>
        protected abstract IAuditor<S> OnInitializeDefaultAuditor();

        protected abstract object ConvertAttributeToDataStoreValue(WELROZOAttributeState attr);

        protected IAuditor<S> Auditor
        {
            get
            {
                // The default auditor is created on first use. A null result is not cached, so
                // every later access calls the hook again and throws again.
                if (_auditor == null)
                {
                    _auditor = OnInitializeDefaultAuditor();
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
            set
            {
                // The auditor can be set only once. Reading Auditor first also fills _auditor, so
                // any set after a read throws.
                if (_auditor != null)
                {
                    throw new InvalidOperationException(Resources.ERR_CANNOT_RESET_AUDITOR);
                }
                else
                {
                    // A null value is silently ignored, leaving the lazy default in place.
                    if (value != null)
                    {
                        _auditor = value;

                        if (Log.IsInfoEnabled)
                        {
                            Log.InfoFormat(Resources.LOG_AUDITOR_CUSTOM, _auditor.GetType().FullName);
                        }
                    }
                }
            }
        }

        protected ILog Log
        {
            get
            {
                // The logger is named after the runtime subclass, so each DAL logs under its own
                // type name.
                if (_Log == null)
                { _Log = LogManager.GetLogger(GetType().FullName); }

                return _Log;
            }
        }

        #region CRUD Hooks

        /// <summary>
        /// Provides an opportunity to configure the datastore in a way
        /// specific to the underlying implementation.  It is called prior
        /// to performing any CRUD operations.
        /// </summary>
        protected virtual S OnInitializeStore(S store, DataAccessContext context)
        {
            // Every CRUD path calls this hook and OnReleaseStore, so a subclass must override both
            // or every operation fails with a wrapped exception.
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// Forces derived classes to release database connections (this is where
        /// you would close the connection).
        /// </summary>
        protected virtual S OnReleaseStore(S store, DataAccessContext context)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// Derived classes don't have to override this method.  If they need to do any kind
        /// of existence checking, this is where that kind of work would go.
        /// </summary>
        /// <param name="store"></param>
        protected virtual void OnStartInsert(T item, S store)
        { }

        /// <summary>
        /// This method is called from Insert(T item) to force derived classes to handle inserts.
        /// This method is the key to data consistency.  When using things like Microsoft's Enterprise
        /// Library to handle data access this method should be accessed like this:
        /// 
        /// OnInsert(WELROZOClass item) 
        /// {
        /// 	base.OnInsert(item);
        ///		using (SqlTransaction transaction = adHelper.DataCommand.Connection.BeginTransaction())
        ///		{
        ///			// DAAB Will use any existing transactions this thread is participating in.
        ///			adHelper.ExecuteNonQuery(transaction, "spinsert", item.Parameters );
        ///			transaction.Commit();
        ///		}
        /// }
        /// </summary>
        /// <param name="item"></param>
        protected virtual T OnInsert(T item, S store)
        {
            return item;
        }

        /// <summary>
        /// Derived classes don't have to override this method.  If they need to do any kind
        /// of work after the item has been inserted, this is where that work would go.
        /// </summary>
        /// <param name="store"></param>
        protected virtual void OnEndInsert(T item, S store)
        { }

        protected virtual bool OnCanIInsert(T item, S store)
        {
            // By default every valid item may be inserted.
            return true;
        }

        protected virtual void OnStartLoad(S store, string filter)
        { }

        protected virtual List<T> OnLoad(S store, string filter)
        {
            // By default this returns an empty list, never null.
            return new List<T>();
        }

        protected virtual void OnEndLoad(S store, string filter, List<T> results)
        { }
        protected virtual void OnStartUpdate(T item, S store)
        { }

        protected virtual void OnUpdate(T item, S store)
        { }

        protected virtual void OnEndUpdate(T item, S store)
        { }

        /// <summary>
        /// Derived classes don't have to override this method.  If they need to do any kind
        /// of work before the item is deleted, this is where that work would go.
        /// </summary>
        /// <param name="store"></param>
        protected virtual void OnStartDelete(T item, S store)
        { }

        protected virtual void OnDelete(T item, S store)
        { }

        /// <summary>
        /// Derived classes don't have to override this method.  If they need to do any kind
        /// of work after the item has been deleted, this is where that work would go.
        /// </summary>
        /// <param name="store"></param>
        protected virtual void OnEndDelete(T item, S store)
        { }

        protected virtual void OnStartVirtualDelete(T item, S store)
        { }

        protected virtual void OnVirtualDelete(T item, S store)
        { }

        protected virtual void OnEndVirtualDelete(T item, S store)
        { }

        protected virtual void OnStartVirtualRestore(T item, S store)
        { }

        protected virtual void OnVirtualRestore(T item, S store)
        { }

        protected virtual void OnEndVirtualRestore(T item, S store)
        { }

        #endregion

        #region Auditing

        protected void auditSuccessfulOperation(AuditInfo entry, S store, string description)
        {
            // Mutates the entry it is given. The write joins the ambient transaction, so it rolls
            // back with the operation.
            entry.Severity = Resources.AUDIT_SEV_SUCCESS;
            entry.Description = description;
            Auditor.Audit(entry, store);
        }

        protected void auditFailedOperation(AuditInfo entry, S store, Exception e)
        {
            entry.Severity = Resources.AUDIT_SEV_FAILURE;
            entry.Description = e.Message;
            // RequiresNew commits the failure record on its own, even though the surrounding
            // operation scope is about to roll back.
            using (TransactionScope auditScope = new TransactionScope(TransactionScopeOption.RequiresNew))
            {
                Auditor.Audit(entry, store);
                auditScope.Complete();
            }
        }

        /// <summary>
        /// Overriding this method in your DAL will allow you to receive a non-standard audit entry,
        /// just don't forget to call the base version of the method to ensure that the auditing system has
        /// a consistent mechanism to handle the auditing of all transactions.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="operation"></param>
        /// <returns></returns>
        protected virtual AuditInfo buildAuditEntry(T item, string operation)
        {
            string itemKey = "n/a";
            string itemFriendlyName = String.Empty;
            if (item != null)
            {
                itemKey = item.Key;
                itemFriendlyName = item.FriendlyName;
            }

            IJSDPrincipal ajsdPrincipal = Thread.CurrentPrincipal as IJSDPrincipal;

            // Used when there is no IJSDPrincipal or it is not authenticated. An unauthenticated
            // principal still has its groups listed.
            string identityName = String.Format("< {0} >", Resources.AUDIT_NOAUTH_USER);
            StringBuilder groups = new StringBuilder();
            if (ajsdPrincipal != null)
            {
                if (ajsdPrincipal.Identity.IsAuthenticated)
                {
                    identityName = ajsdPrincipal.Identity.Name;
                }
                foreach (Providers.GroupInfo group in ajsdPrincipal.Groups)
                {
                    // Group names are joined with commas and no spaces, for example
                    // "Admins,Users".
                    groups.AppendFormat("{0}{1}", groups.Length > 0 ? "," : "", group.Name);
                }
            }

            string transactionID = String.Empty;
            // The id is recorded only when transactions are on and an ambient transaction exists;
            // otherwise it stays empty.
            if (_UseTransactions)
            {
                if (System.Transactions.Transaction.Current != null)
                {
                    transactionID = System.Transactions.Transaction.Current.TransactionInformation.LocalIdentifier;
                }
            }

            AuditInfo entry = new AuditInfo(
                !this.UseTransactions,
                _TABLE_NAME,
                itemKey,
                itemFriendlyName,
                AppDomain.CurrentDomain.SetupInformation.ApplicationName,
                typeof(T).FullName,
                operation,
                groups.ToString(),
                identityName,
                "?",
                "?",
                transactionID);
            return entry;
        }

        #endregion

    }
}
