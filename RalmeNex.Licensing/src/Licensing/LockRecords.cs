#region using statements

using System;
using System.Xml;
using System.Xml.Serialization;
using System.Timers;
using System.Collections;
using System.Collections.Generic;

#endregion


namespace RalmeNex.Licensing
{
    #region LockRecords class

    /// <summary>
    /// Represents the collection of LockRecords and is the entry point for managing the collection
    /// and events.
    /// </summary>
    /// <remarks>
    /// There are two threads that modify the lock records:  the main tread for the server and
    /// the timer thread.  Adding and removing lock records is performed on the main thread; however,
    /// checking lock record timeouts is performed on the timer thread.  Therefore, the operations
    /// on the collection must be synchronized.  In addition, the lock records (which store the
    /// time of the last renewal) must also be synchronized.
    /// </remarks>
    [XmlRootAttribute("LockRecords")]
    [Serializable]
    public class LockRecords : IXmlSerializable, IEnumerable<LockRecord>, IDisposable
    {

        #region Event Handlers
        public event LocksPersistenceRequiredHandler LocksPersistenceRequired;
        #endregion


        #region Private Member Variables
        /// <summary>
        /// Keyed by feature response identifier. A nonvolatile grant that matches an existing
        /// record is merged into that record instead of being added under its own identifier.
        /// </summary>
        private Dictionary<string, LockRecord> _locks = null;          // All of the feature locks recorded.
        /// <summary>
        /// Keyed by LockRecord.DefineKey, so this holds the total leases per context, node set and
        /// feature type across all records. An entry is dropped once its total falls to zero or
        /// below, and GetLockCount then reports -1.
        /// </summary>
        private Dictionary<string, int> _counts = null;                // The number of the feature key that are locked.
        private bool _isDirty = false;                                // Is state of the collection of feature key locks dirty?
        /// <summary>
        /// True only when a positive persistence interval set up the timer. Otherwise every change
        /// asks for persistence at once.
        /// </summary>
        private bool _bufferWrites = false;                           // Should we buffer writes?
        private int _volatileLockTimeoutInterval = 0;                  // The timeout for volatile lock, in milliseconds.
        /// <summary>
        /// Guards the timer handler, because AutoReset lets Elapsed fire again on another thread
        /// while a save is still running.
        /// </summary>
        private bool _saving = false;                                  // Used to ensure elapsed timer isn't re-entrant.
        /// <summary>
        /// Set by CheckTimeouts so that expiring many records in unbuffered mode raises one
        /// persistence request instead of one per record.
        /// </summary>
        private bool _suspendWrites = false;                          // Should we suspend persisting the lock records?
        private Timer _timer;                                          // Used to trigger persistence and check for timeouts.
        #endregion


        #region Constructors

        /// <summary>
        /// Constructs a new, empty instance of the LockRecords type.
        /// </summary>
        /// <remarks>
        /// This constructor is present for the Serializer.
        /// </remarks>
        protected LockRecords()
        {
        }


        /// <summary>
        /// Constructs a new empty instance of the LockRecords type.
        /// </summary>
        /// <param name="persistenceTimerInterval">The interval, in seconds</param>
        /// <remarks>
        /// The <paramref name="persistenceTimerInterval"/> controls when buffered lock record changes are
        /// persisted.  If this value is less than or equal to 0, then no buffering is performed, which
        /// will perform poorly.  It's not that flush to the file less is more efficient because that's
        /// not the case.  If we buffer writes, when changes are made to the lock record, the timer's
        /// elapsed time is reset on each change.  Therefore, if there are a number of changes to the
        /// lock records, then this will consolidate them N-threads changing the lock records and the
        /// disk IO will be done on the timer thread instead of the calling thread.
        ///
        /// The <paramref name="volatileLockTimeoutInterval"/> controls how long acquired feature locks are
        /// held without a renewal being requested.
        /// </remarks>
        public LockRecords(double persistenceTimerInterval, int volatileLockTimeoutInterval)
        {
            _locks = new Dictionary<string, LockRecord>();
            _counts = new Dictionary<string,int>();
            _volatileLockTimeoutInterval = volatileLockTimeoutInterval;
            // The interval is in seconds; setupTimer converts it to milliseconds.
            setupTimer(persistenceTimerInterval);
        }


        /// <summary>
        /// Destructs an instance of the LockRecords type.
        /// </summary>
        ~LockRecords()
        {
            // Only the disposed flag is set on this path. The timer and the records are left alone
            // because they may already have been finalized.
            Dispose(false);
        }
        #endregion

        #region Public Operational Methods

        /// <summary>
        /// Records the leases granted in each feature response. A response whose identifier is
        /// already recorded is logged and skipped.
        /// </summary>
        public void Add(AcquisitionResponse response)
        {
            foreach (FeatureResponse fr in response.Responses)
            {
                string key = LockRecord.DefineKey(response.ContextId, response.NodeIds, fr.TypeName);

                if (_locks.ContainsKey(fr.Id))
                {
                    _log.ErrorFormat("The lock records already contain an entry for this feature response identifier.", fr.Id);
                }
                else
                {
                    // A re-request only moves the first matching record to the new acquisition
                    // identifier. No lease count changes and no record is added.
                    if (fr.IsReRequest)
                    {
                        // transition the current lock from the old request ID and update the new acq ID.
                        bool updated = false;

                        foreach (LockRecord record in _locks.Values)
                        {
                            if (record.ContextId.Equals(response.ContextId) &&
                                record.ContainsNodeId(response.NodeIds) &&
                                record.FeatureId == LockRecord.DefineFeatureId(fr.TypeName))
                            {
                                record.TransitionAquisitionId(response.AcquisitionId);
                                updated = true;
                                break;
                            }
                        }

                        if (updated)
                            setDirty();
                    }
                    else if (fr.KeyAcquired == true)
                    {
                        LockRecord lockRec = null;
                        // Nonvolatile grants for the same context, node and feature accumulate in
                        // one record. Volatile grants always get a record of their own, built with
                        // the volatile timeout.
                        if (fr.FeatureType == FeatureType.Nonvolatile)
                        {
                            // retrieve the existing lock record for this feature key.
                            foreach (LockRecord record in _locks.Values)
                            {
                                if (record.ContextId.Equals(response.ContextId) &&
                                    record.ContainsNodeId(response.NodeIds) &&
                                    record.FeatureId == LockRecord.DefineFeatureId(fr.TypeName))
                                {
                                    lockRec = record;

                                    // increment the existing count by the number of leases granted.
                                    lockRec.Increment(fr.NumberOfLeasesGranted);
                                    break;
                                }
                            }
                        }

                        if (lockRec == null)
                        {
                            lockRec = createLockRecord(response, fr, _volatileLockTimeoutInterval);
                            _locks.Add(fr.Id, lockRec);
                        }

                        // The total is keyed by the record's key, so a merged grant adds to the
                        // same total as the record it joined. Example: 2 leases held and 3 granted
                        // gives a total of 5.
                        string lrKey = LockRecord.DefineKey(lockRec);
                        if (_counts.ContainsKey(lrKey))
                        {
                            _counts[lrKey] += fr.NumberOfLeasesGranted;
                        }
                        else
                        {
                            _counts.Add(lrKey, fr.NumberOfLeasesGranted);
                        }


                        // set the dirty flag since there is new information to serialize
                        setDirty();
                    }
                }
            }
        }


        /// <summary>
        /// Drops one record by its feature response identifier and subtracts its whole lease count
        /// from the per-feature total. Returns false when the identifier is unknown.
        /// </summary>
        public bool RemoveFeatureLock(string featureResponseId)
        {
            bool retVal = false;

            if (_locks.ContainsKey(featureResponseId))
            {
                LockRecord record = _locks[featureResponseId];
                _locks.Remove(record.FeatureResponseId);

                string key = LockRecord.DefineKey(record);
                record.Dispose();

                if (_counts.ContainsKey(key))
                {
                    _counts[key] -= record.Count;
                    if (_counts[key] < 1)
                        _counts.Remove(key);
                }
                retVal = true;

                // set the dirty flag since there is new information to serialize
                setDirty();
            }

            return retVal;
        }


        /// <summary>
        /// Renews every record of the acquisition. The dirty flag is set whether or not any record
        /// matched.
        /// </summary>
        public bool RenewLocks(string acquisitionId, int keyLockTimeout)
        {
            bool retVal = false;

            foreach (LockRecord record in _locks.Values)
            {
                if (record.AcquisitionId.Equals(acquisitionId))
                {
                    record.Renew(keyLockTimeout);
                    retVal = true;
                }
            }

            // set the dirty flag since there is new information to serialize
            setDirty();
            
            return retVal;
        }

        /// <summary>
        /// The dirty flag is set even when the identifier is unknown.
        /// </summary>
        public bool RenewLock(string featureResponseId, int keyLockTimeout)
        {
            bool retVal = false;
            
            if(_locks.ContainsKey(featureResponseId))
            {
                _locks[featureResponseId].Renew(keyLockTimeout);
                retVal = true;
            }

            // set the dirty flag since there is new information to serialize
            setDirty();

            return retVal;
        }


        public bool Remove(string acquisitionId)
        {
            bool retVal = false;

            // Matches are collected first because removing from the dictionary while enumerating
            // its values throws InvalidOperationException.
            List<LockRecord> toRemove = new List<LockRecord>();
            foreach (LockRecord record in _locks.Values)
            {
                if (record.AcquisitionId.Equals(acquisitionId))
                {
                    toRemove.Add(record);
                }
            }
            foreach (LockRecord record in toRemove)
            {
                _locks.Remove(record.FeatureResponseId);
                if (_counts.ContainsKey(record.Key))
                {
                    _counts[record.Key] -= record.Count;
                    if (_counts[record.Key] <= 0)
                        _counts.Remove(record.Key);
                }
                record.Dispose();
            }

            if (toRemove.Count > 0)
                // set the dirty flag since there is new information to serialize
                setDirty();

            return retVal;
        }


        /// <summary>
        /// Reconciles each nonvolatile record of the acquisition against the leases the client
        /// reports holding. The result returned is the one for the last record and feature pair
        /// matched, or null when nothing matched.
        /// </summary>
        public AuditResult Audit(AcquisitionRequest request)
        {
            AuditResult retVal = null;

            List<LockRecord> found = new List<LockRecord>();

            foreach (LockRecord record in _locks.Values)
            {
                if (record.AcquisitionId.Equals(request.Id))
                {
                    found.Add(record);
                }
            }

            foreach (LockRecord record in found)
            {
                foreach (FeatureRequest fr in request.FeatureRequests)
                {
                    if (fr.IsNonvolatile &&
                        record.FeatureId == LockRecord.DefineFeatureId(fr.TypeName))
                    {
                        retVal = audit(record, fr.NumberOfLeasesHeld);
                    }
                }
            }

            if (retVal != null && retVal.Changed)
                // set the dirty flag since there is new information to serialize
                setDirty();

            return retVal;
        }

        /// <summary>
        /// Forces the record and its per-feature total to the client's figure. Example: the record
        /// holds 5 and the client reports 3, so Delta is 2 and both drop by 2. If the client
        /// reports 7, Delta is -2 and both rise by 2. A null record yields a result with no change.
        /// </summary>
        private AuditResult audit(LockRecord record, int numLeasesHeld)
        {
            AuditResult result = new AuditResult();
            if (record != null)
            {
                if (record.Count != numLeasesHeld)
                {
                    result.Changed = true;
                    result.Delta = record.Count - numLeasesHeld;
                    _log.InfoFormat("Audit of lock records for lock [{0}] resulted in a change of [{1}] leases.", record.Key, result.Delta);
                    record.Decrement(result.Delta);
                    if (_counts.ContainsKey(record.Key))
                    {
                        _counts[record.Key] -= result.Delta;
                    }
                }
            }
            return result;
        }

        public AuditResult Audit(string contextId, string[] nodeIds, LicensedFeatures feature, int numLeasesHeld)
        {
            AvailableFeature featureInstance = AvailableFeature.Translate(feature);
            return Audit(contextId, nodeIds, featureInstance.GetType(), numLeasesHeld);
        }

        /// <summary>
        /// Only nonvolatile records take part. When none matches and the client reports leases, a
        /// record is rebuilt from the report with a timeout of -1. When none matches and the client
        /// reports none, an unchanged result comes back.
        /// </summary>
        public AuditResult Audit(string contextId, string[] nodeIds, Type featureType, int numLeasesHeld)
        {
            AuditResult retVal = null;

            LockRecord record = null;
            foreach (LockRecord r in _locks.Values)
            {
                if (r.ContextId.Equals(contextId) &&
                    r.ContainsNodeId(nodeIds) &&
                    r.FeatureId == LockRecord.DefineFeatureId(featureType) && r.FeatureType == FeatureType.Nonvolatile)
                {
                    record = r;
                    break;
                }
            }

            if (record == null && numLeasesHeld > 0)
            {
                // this happens when the license server is restarted and the active server has some number of
                // feature leases for this request still, so add them to the lock records.
                AcquisitionRequest request = new AcquisitionRequest(contextId, nodeIds);
                request.AddFeatureRequest(featureType, numLeasesHeld);
                AcquisitionResponse response = new AcquisitionResponse(request, -1);

                record = createLockRecord(response, new FeatureResponse(request.FeatureRequests[0], FeatureType.Nonvolatile), -1);
                string key = LockRecord.DefineKey(record);
                _locks.Add(record.Key, record);
                _counts.Add(key, record.Count);
                retVal = new AuditResult(true, numLeasesHeld);
            }
            else
            {
                retVal = audit(record, numLeasesHeld);
            }

            if (retVal != null && retVal.Changed)
                // set the dirty flag since there is new information to serialize
                setDirty();

            return retVal;
        }

        public bool Remove(string contextId, string[] nodeIds, LicensedFeatures feature, int count, out string featureResponseId)
        {
            AvailableFeature featureInstance = AvailableFeature.Translate(feature);
            return Remove(contextId, nodeIds, featureInstance.GetType(), count, out featureResponseId);
        }


        /// <param name="contextId">The unique identifier for this context, such as machine name.</param>
        /// <param name="nodeIds">The unique identifiers to this node, such as the network card MAC address (need a set of them, though).</param>
        public bool Remove(string contextId, string[] nodeIds, Type featureType, int count, out string featureResponseId)
        {
            // Releases count leases from the first volatile record that matches the context, node
            // set and feature type. When nothing matches, the identifier comes back as an empty
            // string, never null.
            bool retVal = false;
            LockRecord record = null;
            featureResponseId = null;

            foreach (LockRecord r in _locks.Values)
            {
                if (r.ContextId.Equals(contextId) &&
                    r.ContainsNodeId(nodeIds) &&
                    r.FeatureId == LockRecord.DefineFeatureId(featureType) && r.FeatureType == FeatureType.Volatile)
                {
                    record = r;
                    break;
                }
            }

            if (record != null)
            {
                featureResponseId = record.FeatureResponseId;

                record.Decrement(count);
                if (record.Count <= 0)
                {
                    _locks.Remove(featureResponseId);
                }

                if (_counts.ContainsKey(record.Key))
                {
                    _counts[record.Key] -= count;
                    if (_counts[record.Key] <= 0)
                        _counts.Remove(record.Key);
                }
                record.Dispose();

                // set the dirty flag since there is new information to serialize
                setDirty();
            }
            if (featureResponseId == null)
                featureResponseId = String.Empty;

            return retVal;
        }


        public bool Remove(string contextId, string[] nodeIds, LicensedFeatures feature, int numToRelease, int numLeasesHeld, out string featureResponseId)
        {
            AvailableFeature featureInstance = AvailableFeature.Translate(feature);
            return Remove(contextId, nodeIds, featureInstance.GetType(), numToRelease, numLeasesHeld, out featureResponseId);
        }

        public bool Remove(string contextId, string[] nodeIds, Type featureType, int numToRelease, int numLeasesHeld, out string featureResponseId)
        {
            // Nonvolatile counterpart: the record is first reconciled to the client's held count,
            // then numToRelease is subtracted. Example: record 5, client holds 4, release 1. The
            // audit brings it to 4 and the release leaves 3.
            bool retVal = false;
            LockRecord record = null;
            featureResponseId = null;

            foreach (LockRecord r in _locks.Values)
            {
                if (r.ContextId.Equals(contextId) &&
                    r.ContainsNodeId(nodeIds) &&
                    r.FeatureId == LockRecord.DefineFeatureId(featureType) && r.FeatureType == FeatureType.Nonvolatile)
                {
                    record = r;
                    break;
                }
            }

            if (record != null)
            {
                featureResponseId = record.FeatureResponseId;
                audit(record, numLeasesHeld);
                record.Decrement(numToRelease);
                if (record.Count <= 0)
                {
                    _locks.Remove(featureResponseId);
                }

                if (_counts.ContainsKey(record.Key))
                {
                    _counts[record.Key] -= numToRelease;
                    if (_counts[record.Key] <= 0)
                        _counts.Remove(record.Key);
                }
                record.Dispose();

                // set the dirty flag since there is new information to serialize
                setDirty();
            }
            if (featureResponseId == null)
                featureResponseId = String.Empty;

            return retVal;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Number of records, not of leases; GetLockCount gives lease totals.
        /// </summary>
        public int Count
        {
            get { return _locks.Count; }
        }

        public bool IsDirty
        {
            get { return _isDirty; }
        }
        #endregion

        #region GetLockCount Method Overrides
        public int GetLockCount(string contextId, string[] nodeIds, LicensedFeatures feature)
        {
            AvailableFeature featureInstance = AvailableFeature.Translate(feature);
            return GetLockCount(contextId, nodeIds, featureInstance.GetType());
        }

        /// <summary>
        /// Returns -1 when no total is recorded for the key, which callers can tell apart from any
        /// recorded total.
        /// </summary>
        public int GetLockCount(string contextId, string[] nodeIds, string featureTypeName)
        {
            string key = LockRecord.DefineKey(contextId, nodeIds, featureTypeName);

            if (_counts.ContainsKey(key))
                return _counts[key];

            return -1;
        }

        public int GetLockCount(string contextId, string[] nodeIds, Type featureType)
        {
            if (featureType == null)
                throw new ArgumentNullException("featureType");

            return GetLockCount(contextId, nodeIds, featureType.AssemblyQualifiedName);
        }
        #endregion


        #region Get Override Methods
        public LockRecord Get(string contextId, string[] nodeIds, LicensedFeatures feature)
        {
            AvailableFeature featureInstance = AvailableFeature.Translate(feature);
            return Get(contextId, nodeIds, featureInstance.GetType());
        }

        public LockRecord Get(string contextId, string[] nodeIds, string featureTypeName)
        {
            // Type.GetType returns null for a name it cannot resolve, and that case is turned into
            // an ArgumentException carrying the name.
            Type featureType = Type.GetType(featureTypeName);
            if (featureType == null)
                throw new ArgumentException(string.Format(Resources.ERR_UNABLETOFINDTYPE, featureTypeName));

            return Get(contextId, nodeIds, featureType);
        }

        public LockRecord Get(string contextId, string[] nodeIds, Type featureType)
        {
            LockRecord record = null;
            string key = LockRecord.DefineKey(contextId, nodeIds, featureType);

            if (_locks.ContainsKey(key))
            {
                record = _locks[key];
            }

            return record;
        }
        #endregion


        #region ToArray Method

        /// <summary>
        /// Returns a snapshot, so callers can iterate it while the collection changes.
        /// </summary>
        public LockRecord[] ToArray()
        {
            // _locks is null only after the serializer's parameterless constructor and before
            // ReadXml.
            if (_locks == null)
                return new LockRecord[0];
            
            LockRecord[] records = new LockRecord[_locks.Count];
            int i = 0;
            foreach (LockRecord record in _locks.Values)
            {
                records[i++] = record;
            }
            return records;
        }

        #endregion


        #region IXmlSerializable Methods

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// IXmlSerializable hands ReadXml the wrapper element, so it must consume the LockRecords
        /// start and end tags itself, while WriteXml writes only the content. The dictionaries must
        /// be read in the order WriteXml writes them: records first, then counts.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // advance to the next element
            reader.ReadStartElement("LockRecords");

            // because of the complexity of reading and writing the dictionaries out
            // (including DateTime objects, etc.), we'll let the
            // XmlDictionarySerializer take care of it for us.
            XmlDictionarySerializer<string, LockRecord> lockRecordSerializer = new XmlDictionarySerializer<string, LockRecord>();
            _locks = lockRecordSerializer.Deserialize(reader);

            // setup the handlers for the timeout to work
            setupLockHandlers();

            // now read in the counts
            XmlDictionarySerializer<string, int> countSerializer = new XmlDictionarySerializer<string, int>();
            _counts = countSerializer.Deserialize(reader);

            reader.ReadEndElement();
        }

        /// <summary>
        /// Writing clears the dirty flag, so a persistence handler that serializes this object is
        /// what resets IsDirty.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            XmlDictionarySerializer<string, LockRecord> lockRecordSerializer = new XmlDictionarySerializer<string, LockRecord>();
            lockRecordSerializer.Serialize(_locks, writer);

            XmlDictionarySerializer<string, int> countSerializer = new XmlDictionarySerializer<string, int>();
            countSerializer.Serialize(_counts, writer);

            // reset the dirty flag now that we've serialized
            _isDirty = false;
        }
        #endregion


        #region Public Methods
        /// <summary>
        /// The new volatile timeout applies only to records created afterward. Existing records
        /// keep the timeout they were built with.
        /// </summary>
        public void SetTimingParameters(double persistenceTimerInterval, int volatileLockTimeoutInterval)
        {
            _volatileLockTimeoutInterval = volatileLockTimeoutInterval;
            setupTimer(persistenceTimerInterval);
        }

        public void CheckTimeouts()
        {
            try
            {
                // we want to force the feature leases to be checked relative to the proposed
                // time of the next acquisition request.  this ensures that all locks will
                // be cleaned up during the next acquisition operation.  
                _suspendWrites = true;

                // Iterates a copy because record_LockTimedOut removes the record from _locks.
                foreach (LockRecord record in new List<LockRecord>(_locks.Values))
                {
                    if (record.IsExpired)
                    {
                        record_LockTimedOut(record);
                    }
                }
            }
            finally
            {
                _suspendWrites = false;  // temp flag forcing timeout checks prior to flush.
            }

            // One persistence request covers all the expirations above. It is raised only if
            // something became dirty.
            OnLocksPersistenceRequired();
        }
        #endregion



        #region Private Methods
        private void setupLockHandlers()
        {
            // Nonvolatile records loaded from XML get no handlers here. Records built by
            // createLockRecord all get a timeout handler, whatever their type.
            foreach (LockRecord record in _locks.Values)
            {
                // only setup volatile locks to have event handlers, otherwise we'll have a ref lock
                // anytime we create/read a nonvolatile lock.
                if (record.FeatureType == FeatureType.Volatile)
                {
                    record.LockTimedOut += new LockTimedOutHandler(record_LockTimedOut);
                    record.LockRenewed += new LockRenewedHandler(record_LockRenewed);
                }
            }
        }


        private void setupTimer(double persistenceTimerInterval)
        {
            // see if the persistence timer is setup.
            if (persistenceTimerInterval > 0)
            {
                _bufferWrites = true;

                // Seconds to milliseconds: an interval of 5 gives 5000. The timer is not started
                // here; setDirty starts it on the first change.
                _timer = new Timer(persistenceTimerInterval * 1000);
                _timer.AutoReset = true;

                // specify the handler responsible for collecting the elapsed events.
                _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
            }
        }


        /// <summary>
        /// Raises the event only when there are unsaved changes and a subscriber. The flag itself
        /// is cleared by WriteXml, not here.
        /// </summary>
        protected virtual void OnLocksPersistenceRequired()
        {
            if (_isDirty && LocksPersistenceRequired != null)
            {
                LocksPersistenceRequired(EventArgs.Empty);
            }
        }

        #endregion


        #region Private Event Handlers

        /// <summary>
        /// Runs on a thread-pool thread for each tick. Exceptions from the persistence handler are
        /// logged here rather than left to the timer.
        /// </summary>
        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (!_saving)
                {
                    _saving = true;

                    OnLocksPersistenceRequired();
                    
                    _saving = false;
                }
            }
            catch (Exception ex)
            {
                _log.Error("An exception was thrown by the LocksPersistenceRequiredHandler.", ex);
            }
        }


        /// <summary>
        /// Marks unsaved changes and arranges for them to be persisted, either on the next timer
        /// tick or immediately.
        /// </summary>
        private void setDirty()
        {
            _isDirty = true;

            // if it's not running, then start it up.  If it IS running, then
            // do not reset it or it may never fire!
            if (_bufferWrites && !_timer.Enabled)
                _timer.Start();

            // don't let writes be buffered - force them out
            if (!_bufferWrites && !_suspendWrites)
                OnLocksPersistenceRequired();
        }


        /// <summary>
        /// Every record built here gets the timeout handler, whatever its feature type. The renewal
        /// handler is attached only in setupLockHandlers.
        /// </summary>
        private LockRecord createLockRecord(AcquisitionResponse response, FeatureResponse featureResponse, int timeout)
        {
            LockRecord lockRecord = new LockRecord(response, featureResponse, timeout);
            lockRecord.LockTimedOut += new LockTimedOutHandler(record_LockTimedOut);
            
            return lockRecord;
        }


        /// <summary>
        /// Called from a record's LockTimedOut event and directly from CheckTimeouts. It removes
        /// the record, subtracts its leases from the total and marks the collection dirty.
        /// </summary>
        private void record_LockTimedOut(LockRecord record)
        {
            _locks.Remove(record.FeatureResponseId);

            if (_counts.ContainsKey(record.Key))
            {
                _counts[record.Key] -= record.Count;
                if (_counts[record.Key] <= 0)
                    _counts.Remove(record.Key);
            }

            record.Dispose();

            setDirty();
        }


        private void record_LockRenewed(LockRecord record)
        {
            setDirty();
        }
        #endregion

        #region IEnumerable<LockRecord> Members

        public IEnumerator<LockRecord> GetEnumerator()
        {
            return _locks.Values.GetEnumerator ();
        }
        #endregion


        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion


        #region Dispose Methods
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The timer is stopped first so that no new tick starts while the records are
                    // being disposed.
                    if (_timer != null)
                    {
                        _timer.Enabled = false;
                        _timer.Dispose();
                        _timer = null;
                    }

                    // Keys are copied because the loop removes entries from the dictionary it
                    // would otherwise be enumerating.
                    List<string> keys = new List<string>(_locks.Keys);
                    LockRecord lockRec = null;
                    foreach (string key in keys)
                    {
                        lockRec = _locks[key];
                        _locks.Remove(key);
                        lockRec.Dispose();
                    }
                }
            }
            // Set on both paths, so a later Dispose call does nothing.
            disposed = true;
        }
        #endregion


        #region Private members
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(LockRecords));
        private bool disposed = false;
        #endregion
    }
    #endregion
}
