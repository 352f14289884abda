using System;
using System.Runtime.Serialization;
using RalmeNex.Diagnostics.Timing;
using log4net;

namespace RalmeNex.Imaging
{
    /// <summary>
    /// This class encapsulates the conventions and minimal requirements for any process
    /// that produces metadata (i.e. Analysis Requests) 
    /// </summary>
    [Serializable]
    public abstract class Request : IAnalysisRequest
    {
        #region protected members
        /// <summary>
        /// Called by the DebugOut method if the _log (ILog) instance has debug enabled. 
        /// </summary>
        protected abstract void OnDebugOut();

        /// <summary>
        /// TimingTrail instance to track the duration of
        /// a request as it moves from AnalysisCenter to AnalysisProcessor.
        /// </summary>
        [NonSerialized] protected TimingTrail _timingTrail;
        #endregion

        #region fields
        /// <summary>
        /// Stores the ID value of the request. Every request gets an ID value when it is created.
        /// </summary>
        private string _id = Guid.NewGuid().ToString("D");

        /// <summary>
        /// This property is used to store and lookup pending Requests and their
        /// Results in an IAnalysisCenter. IAnalysisCenters must use the unique value
        /// of the LookupID to perform its de-duplication logic.
        /// </summary>
        private string _lookupID = null;

        /// <summary>
        /// Log4net logger provided by the Request base class ( <seealso cref="Request"/> ) 
        /// </summary>
        protected static ILog _log = LogManager.GetLogger(typeof(Request));
        #endregion

        #region constructor
        /// <summary>
        /// This constructor sets the Request.Id property to the string returned by System.Guid.NewGuid().ToString("D") and starts the timing trail. 
        /// </summary>
        public Request()
        {
            // create a new timing trail and start it.
            _timingTrail = new TimingTrail(true);
        }

        /// <summary>
        /// This constructor sets the Request.Id property to the string returned by System.Guid.NewGuid().ToString("D") and the Request.LookupID property to the given value.
        /// </summary>
        /// <param name="lookupID">the Lookup ID of the request</param>
        public Request(string lookupID) : this()
        {
            // The chained default constructor has already assigned the GUID Id and started the
            // timing trail before the lookup ID is set.
            _lookupID = lookupID;
        }

        [OnDeserialized]
        private void OnDeserializedRequest(StreamingContext context)
        {
            if (_timingTrail == null)
                _timingTrail = new TimingTrail(true);
        }
        #endregion

        #region properties

        /// <summary>
        /// Gets the unique identifier the Request
        /// </summary>
        public string Id
        {
            // The Id is fixed at construction and has no setter, so two requests never share an Id
            // unless one is deserialized from the other.
            get { return _id; }
        }

        /// <summary>
        /// Gets or sets the timing trail of the request as a JSON string.
        /// </summary>
        public string Duration
        {
            // The timing trail is marked NonSerialized, so after binary deserialization it is
            // recreated as a new trail; Duration is the form in which
            // the timing data can travel.
            get
            {
                return _timingTrail.ToJSON();
            }
            set
            {
                // Restores the timing trail from the JSON text produced by the getter, which lets
                // timing follow a request across a process boundary.
                _timingTrail.FromJSON(value);
            }
        }

        /// <summary>
        /// This property is used to store and lookup pending Requests and their
        /// Results in an IAnalysisCenter. IAnalysisCenters must use the unique value
        /// of the LookupID to perform its de-duplication logic.
        /// </summary>
        public string LookupID
        {
            get { return _lookupID; }
            // LookupID, unlike Id, can be changed after construction; an analysis center that keys
            // pending work on it sees the new value only on its next lookup.
            set { _lookupID = value; }
        }
        #endregion

        #region public methods

        /// <summary>
        /// Called by subclasses that wish to use the debugging tools provided by this class.
        /// This method is a no-op if _log.IsDebugEnabled == false.
        /// Otherwise, OnDebugOut is called to visit the subclasses code path to dispatch
        /// debugging output.
        /// </summary>
        public void DebugOut()
        {
            // The level check comes first so subclasses never build their debug strings when debug
            // logging is off.
            if (_log.IsDebugEnabled)
                OnDebugOut();
        }
        #endregion

    }
}
