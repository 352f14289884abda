/*
 * Tracks one granted feature lease within an acquisition: the holder's context and node ids, the
 * feature, the number of leases and the moment the lease lapses. Its key has the form
 * "context.nodes.feature", with node ids comma-joined, and the static DefineKey overloads build
 * the same string from request data for lookups. For a volatile record with a positive duration, a
 * one-minute timer checks the deadline and raises LockTimedOut once it has passed; Renew pushes
 * the deadline out. The record round-trips through XML attributes, ReadXml re-creates the timer,
 * and Dispose stops it.
 */
using System;
using System.Text;
using System.Timers;
using log4net;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace RalmeNex.Licensing
{
  #region LockRecord
  /// <summary>
  /// Raised from the record's System.Timers.Timer callback, so handlers run on a thread-pool
  /// thread.
  /// </summary>
  public delegate void LockTimedOutHandler(LockRecord record);
  public delegate void LockRenewedHandler(LockRecord record);

  /// <summary>
  /// Internal data class for tracking each client request (acquisition record)
  /// </summary>
  [Serializable]
  public class LockRecord : IXmlSerializable, IDisposable
  {
    public event LockTimedOutHandler LockTimedOut;
    public event LockRenewedHandler LockRenewed;

    /// <summary>
    /// Leaves every field at its default until ReadXml fills it in.
    /// </summary>
    protected LockRecord() { }
    public LockRecord(AcquisitionResponse response, FeatureResponse featureResponse, int timeout)
    {
      _acquisitionId = response.AcquisitionId;
      _contextId = response.ContextId;
      _nodeIds = response.NodeIds;
      _featureId = DefineFeatureId(featureResponse.TypeName);
      _count = featureResponse.NumberOfLeasesGranted;
      _featureResponseId = featureResponse.Id;
      // Needs the context, node ids and feature id assigned just above.
      _key = defineKey();
      _duration = timeout;
      _featureType = featureResponse.FeatureType;
      // Runs only after _featureType and _duration are set, because setupTimer tests both. A
      // Volatile record with timeout 5 gets a 60-second check; timeout 0 gets no timer.
      setupTimer();
      // The deadline is local now plus timeout minutes; with timeout 0 the record reads as expired
      // almost at once.
      _leaseRenewal = DateTime.Now.AddMinutes(_duration);
    }
    ~LockRecord()
    {
      Dispose(false);
    }

    #region Public Members
    public string Key
    {
      get { return _key; }
      protected set { _key = value; }
    }
    public string AcquisitionId
    {
      get { return _acquisitionId; }
      protected set { _acquisitionId = value; }
    }
    public string ContextId
    {
      get { return _contextId; }
      protected set { _contextId = value; }
    }
    public string[] NodeIds
    {
      get { return _nodeIds; }
      protected set { _nodeIds = value; }
    }
    public string FeatureId
    {
      get { return _featureId; }
      protected set { _featureId = value; }
    }
    public int Count
    {
      get { return _count; }
      protected set { _count = value; }
    }
    public string FeatureResponseId
    {
      get { return _featureResponseId; }
      protected set { _featureResponseId = value; }
    }
    public FeatureType FeatureType
    {
      get { return _featureType; }
    }
    public int Duration
    {
      get { return _duration; }
    }
    public bool IsExpired
    {
      get { return DateTime.Now > _leaseRenewal; }
    }

    /// <summary>
    /// Adjusts the held count with no range check; a Decrement larger than Count leaves it
    /// negative.
    /// </summary>
    public void Increment(int count)
    {
      _count += count;
    }
    public void Decrement(int count)
    {
      _count -= count;
    }
    public static string DefineKey(string contextId, string[] nodeIds, string featureTypeName)
    {
      return defineKey(contextId, nodeIds, DefineFeatureId(featureTypeName));
    }
    /// <summary>
    /// Same result as the string overload, because DefineFeatureId(Type) reduces to the
    /// assembly-qualified name. Context "c1", nodes {"a","b"} and feature name F give "c1.a,b.F".
    /// Case and node order are kept, unlike in ContainsNodeId.
    /// </summary>
    public static string DefineKey(string contextId, string[] nodeIds, Type featureType)
    {
      return string.Format("{0}.{1}.{2}", contextId, GetNodeIdsString(nodeIds), DefineFeatureId(featureType));
    }
    public static string DefineKey(LockRecord record)
    {
      return string.Format("{0}.{1}.{2}", record.ContextId, GetNodeIdsString(record.NodeIds), record.FeatureId);
    }
    static string defineKey(string contextId, string[] nodeIds, string featureId)
    {
      return string.Format("{0}.{1}.{2}", contextId, GetNodeIdsString(nodeIds), featureId);
    }
    /// <summary>
    /// Moves only the deadline. It neither raises LockRenewed nor changes Duration, and the
    /// existing timer keeps checking against the new deadline.
    /// </summary>
    public void Renew(int timeout)
    {
      _leaseRenewal = DateTime.Now.AddMinutes(timeout);
      if (_log.IsDebugEnabled)
      {
        _log.DebugFormat("Lock renewed: {0}; new expiry = {1} (timeout = {2})",
            _key, _leaseRenewal, timeout);
      }
    }
    /// <summary>
    /// True if any stored node id equals any candidate, ignoring case. The inner break plus the
    /// match check stop both loops on the first hit. An empty array on either side gives false.
    /// </summary>
    public bool ContainsNodeId(string[] nodeIds)
    {
      bool match = false;
      foreach (string nodeId in _nodeIds)
      {
        foreach (string cand in nodeIds)
        {
          if (nodeId.Equals(cand, StringComparison.OrdinalIgnoreCase))
          {
            match = true;
            break;
          }
        }
        if (match)
        {
          break;
        }
      }
      return match;
    }

    /// <summary>
    /// Key does not include the acquisition id, so key-based lookups are unaffected.
    /// </summary>
    public void TransitionAquisitionId(string aquisitionId) { _acquisitionId = aquisitionId; }

    #region IXmlSerializable Members

    public XmlSchema GetSchema()
    {
      return null;
    }
    public void ReadXml(XmlReader reader)
    {
      // Attribute names mirror WriteXml. A missing featureType, count, duration or leaseRenewal
      // attribute makes the matching Parse call throw.
      _key = reader.GetAttribute("key");
      _acquisitionId = reader.GetAttribute("acquisitionId");
      _featureResponseId = reader.GetAttribute("featureResponseId");
      _contextId = reader.GetAttribute("contextId");
      string val = reader.GetAttribute("nodeIds");
      if (!string.IsNullOrEmpty(val))
        _nodeIds = val.Split(',');
      _featureId = reader.GetAttribute("featureId");
      _featureType = (FeatureType)Enum.Parse(typeof(FeatureType), reader.GetAttribute("featureType"));
      _count = int.Parse(reader.GetAttribute("count"));
      _duration = int.Parse(reader.GetAttribute("duration"));
      _leaseRenewal = DateTime.Parse(reader.GetAttribute("leaseRenewal"));
      // Restores the timer from the restored type and duration. A record whose deadline has
      // already passed times out on the first tick.
      setupTimer();
    }
    public void WriteXml(XmlWriter writer)
    {
      writer.WriteAttributeString("key", _key);
      writer.WriteAttributeString("acquisitionId", _acquisitionId);
      writer.WriteAttributeString("featureResponseId", _featureResponseId);
      writer.WriteAttributeString("contextId", _contextId);
      writer.WriteAttributeString("nodeIds", GetNodeIdsString(_nodeIds));
      writer.WriteAttributeString("featureId", _featureId);
      writer.WriteAttributeString("featureType", _featureType.ToString());
      writer.WriteAttributeString("count", _count.ToString());
      writer.WriteAttributeString("duration", _duration.ToString());
      // Written in round-trip "o" format, which DateTime.Parse reads back in ReadXml.
      writer.WriteAttributeString("leaseRenewal", _leaseRenewal.ToString("o"));
    }

    #endregion
    public static string GetNodeIdsString(string[] nodeIds)
    {
      StringBuilder sb = new StringBuilder();
      foreach (string nodeId in nodeIds)
      {
        // Commas go only between ids: {"a","b","c"} gives "a,b,c". ReadXml splits on the same
        // character, so an id that contains a comma does not round-trip.
        sb.AppendFormat("{0}{1}", sb.Length > 0 ? "," : string.Empty, nodeId);
      }
      return sb.ToString();
    }
    #endregion

    #region Private methods
    void _timer_Elapsed(object sender, ElapsedEventArgs e)
    {
      checkTimeout();
    }
    /// <summary>
    /// Exceptions from timeout handlers are logged and swallowed so the timer keeps running. While
    /// the record stays expired and undisposed, LockTimedOut is raised again every minute.
    /// </summary>
    void checkTimeout()
    {
      try
      {
        if (IsExpired)
        {
          OnLockTimedOut();
        }
      }
      catch (Exception ex)
      {
        _log.Error("Failure while handing timeout for lock record.", ex);
      }
    }
    string defineKey()
    {
      return defineKey(_contextId, _nodeIds, _featureId);
    }
    public static string DefineFeatureId(string featureTypeName)
    {
      // The feature id is the type name itself, unchanged.
      return string.Format("{0}", featureTypeName);
    }
    public static string DefineFeatureId(Type featureType)
    {
      if (featureType == null) throw new ArgumentNullException("featureType");
      return DefineFeatureId(featureType.AssemblyQualifiedName);
    }
    protected virtual void OnLockTimedOut()
    {
      // With no subscriber, the timeout passes unreported and is checked again on the next tick.
      if (LockTimedOut != null)
      {
        if (_log.IsDebugEnabled)
        {
          _log.DebugFormat("OnLockTimedOut for key [{0}] Count [{1}]", Key, Count.ToString());
        }
        LockTimedOut(this);
      }
    }
    protected virtual void OnLockRenewed()
    {
      if (LockRenewed != null)
      {
        if (_log.IsDebugEnabled)
        {
          _log.DebugFormat("OnLockRenewed for key [{0}] Count [{1}]", Key, Count.ToString());
        }
        LockRenewed(this);
      }
    }

    void setupTimer()
    {
      if (_featureType == FeatureType.Volatile && _duration > 0)
      {
        // Fixed 60-second period whatever the lease length, so expiry is noticed up to a minute
        // late.
        _timer = new System.Timers.Timer(LockRecord.TimerInterval);
        _timer.AutoReset = true;
        _timer.Elapsed += new System.Timers.ElapsedEventHandler(_timer_Elapsed);
        _timer.Enabled = true;
      }
    }

    #endregion

    #region Private data members
    private log4net.ILog _log = LogManager.GetLogger(typeof(LockRecord));
    private const int TimerInterval = 60000;
    string _key;
    string _acquisitionId;
    string _contextId;
    string[] _nodeIds;
    string _featureResponseId;
    string _featureId;
    FeatureType _featureType;
    System.Timers.Timer _timer = null;
    DateTime _leaseRenewal = DateTime.MaxValue;
    int _count;
    int _duration = 0;
    #endregion

    #region IDisposable Members

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private bool disposed = false;
    protected virtual void Dispose(bool disposing)
    {
      // Later calls skip the timer teardown. The finalizer path leaves the timer alone because it
      // passes false.
      if (!disposed)
      {
        if (disposing)
        {
          if (_timer != null)
          {
            _timer.Enabled = false;
            _timer.Dispose();
            _timer = null;
          }
        }
      }
      disposed = true;
    }

    #endregion
  }
  #endregion
}
