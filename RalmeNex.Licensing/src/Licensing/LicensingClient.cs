using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using log4net;

namespace RalmeNex.Licensing
{
  /// <summary>
  /// Remembers each acquisition that got at least one lease, so it can renew those leases on a
  /// timer and release them on Dispose.
  /// </summary>
  public class LicensingClient : IDisposable
    {
        #region Public members
        public static LicensingClient CreateLicensingClient()
        {
            string url = RalmeNex.Licensing.KeyManager.GetLicenseManagerUrl();
            // An empty URL is only logged here. The constructor then falls back to an in-process
            // KeyManager.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(url.Trim()))
            {
                _log.WarnFormat("Unable to determine the URL for the licensing service using [{0}] application setting.", RalmeNex.Licensing.KeyManager.KeyManagerUrlSetting);
            }
            return new LicensingClient(url);
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Client request for a lock on the specified feature.  
        /// </summary>
        /// <param name="contextId">Context identifier to use with this lock black. Context identifiers are not checked for duplicates.</param>
        /// <param name="nodeIds">Array of machine identifier strings.</param>
        /// <param name="feature">Specification of feature being requested.</param>
        /// <returns>Transitional response value with ability to account for granted lease count when some may have been successful</returns>
        public AcquisitionResponse RequestLock(string contextId, string[] nodeIds, LicensedFeatures feature)
        {
            AcquisitionRequest req = new AcquisitionRequest(contextId, nodeIds);
            req.AddFeatureRequest(feature, 1);
            return RequestLocks(req);
        }

        /// <summary>
        /// Client request for a lock on the specified feature.  
        /// </summary>
        /// <param name="contextId">Context identifier to use with this lock black. Context identifiers are not checked for duplicates.</param>
        /// <param name="nodeIds">Array of machine identifier strings.</param>
        /// <param name="featureTypeName">Specification of feature being requested.</param>
        /// <returns>Transitional response value with ability to account for granted lease count when some may have been successful</returns>
        public AcquisitionResponse RequestLock(string contextId, string[] nodeIds, string featureTypeName)
        {
            AcquisitionRequest req = new AcquisitionRequest(contextId, nodeIds); 
            req.AddFeatureRequest(featureTypeName, 1);
            return RequestLocks(req);
        }

        public bool IsFeatureLicensed(string contextId, string[] nodeIds, string featureTypeName)
        {
            return _manager.IsFeatureLicensed(contextId, nodeIds, featureTypeName);
        }

        public bool IsFeatureLicensed(string contextId, string[] nodeIds, string featureTypeName, out DateTime expirationDate)
        {
            return _manager.IsFeatureLicensed(contextId, nodeIds, featureTypeName, out expirationDate);
        }

        /// <summary>
        /// Client request for a lock on the specified feaure.
        /// </summary>
        /// <param name="contextId">Context identifier to use with this lock black. Context identifiers are not checked for duplicates.</param>
        /// <param name="nodeIds">Array of machine identifier strings.</param>
        /// <param name="featureType">Type of feature being requested.</param>
        /// <returns>Transitional response value with ability to account for granted lease count when some may have been successful</returns>
        public AcquisitionResponse RequestLock(string contextId, string[] nodeIds, Type featureType)
        {
            if (featureType == null) throw new ArgumentNullException("featureType");
            AcquisitionRequest req = new AcquisitionRequest(contextId, nodeIds);
            req.AddFeatureRequest(featureType, 1);
            return RequestLocks(req);
        }

        /// <summary>
        /// Client request for locks on the features in the specified request.
        /// </summary>
        /// <param name="request">Acquisition request holding the context, machine identifiers and requested features.</param>
        /// <returns>Transitional response value with ability to account for granted lease count when some may have been successful</returns>
        public AcquisitionResponse RequestLocks(AcquisitionRequest request)
        {
            _requests.Add(request);
            AcquisitionResponse resp = _manager.AcquireLicenseLock(request);
            // Responses with no granted lease are not tracked, so they are never renewed or
            // released by this client.
            if (resp.SuccessfulResponses > 0)
            {
                _responses.Add(resp);
                // Does this acquisition contain any timeout-enabled features?
                if (resp.LockLeaseTimeout > 0 && (_timer == null || !_timer.Enabled))
                {
                    // Renewal interval = Timeout (in minutes) / 3
                    int interval = resp.LockLeaseTimeout * 20 * 1000;
                    // Example: a 15-minute lease timeout gives 15 * 20 * 1000 = 300000 ms, a
                    // renewal every 5 minutes. The interval is only changed while the timer is
                    // stopped.
                    if (_timer == null)
                    {
                        // AutoReset keeps the timer firing until it is stopped. Elapsed runs on a
                        // thread-pool thread.
                        _timer = new System.Timers.Timer(interval);
                        _timer.AutoReset = true;
                        _timer.Elapsed += new System.Timers.ElapsedEventHandler(_timer_Elapsed);
                    }
                    else
                    {
                        // Ensure that the renewal interval is as small as needed based on the lease duration
                        if (_timer.Interval > interval)
                            _timer.Interval = interval;
                    }
                    // Start also re-enables a timer that already exists but is stopped.
                    _timer.Start();
                }
            }
            // A partial grant is logged as a warning.
            if (resp.AllSuccessful)
                _log.DebugFormat("License acquisition response: {0}", resp.ToString());
            else
                _log.WarnFormat("License acquisition response: {0}", resp.ToString());

            return resp;
        }

        /// <summary>
        /// Clent request to release the specified application lock.
        /// </summary>
        /// <param name="acquisitionId">Identifier for the acquisition to be released; provided in response to lock request.</param>
        /// <returns>Transitional response information for lock leases.</returns>
        public ReleaseResponse ReleaseLock(string acquisitionId)
        {
            // in theory, this could be one or many, thus the response with a lease count held
            return _manager.ReleaseLicenseLock(acquisitionId);
        }

        /// <summary>
        /// Client request to release all application leases that are currently held by this client and has not specified
        /// the nonvolatile flag.
        /// </summary>
        public void ReleaseAllVolatileLocks()
        {
            // Releases every tracked acquisition by id. The list is not emptied afterwards.
            foreach (AcquisitionResponse resp in _responses)
            {
                _manager.ReleaseLicenseLock(resp.AcquisitionId);
            }
        }

        /// <summary>
        /// Client request to release locks of the specified feature tupe. 
        /// </summary>
        /// <param name="contextId">Context identifier to use with this lock black. Context identifiers are not checked for duplicates.</param>
        /// <param name="nodeIds">Array of machine identifier strings.</param>
        /// <param name="feature">Feature to release.</param>
        /// <param name="count">Number of leases to release.</param>
        public void ReleaseNonvolatileLocks(string contextId, string[] nodeIds, LicensedFeatures feature, int count)
        {
            _manager.ReleaseLicenseLock(contextId, nodeIds, feature, count);
        }

        /// <summary>
        /// Releases exactly one lease and passes on the caller's count of leases held.
        /// </summary>
        public void ReleaseNonvolatileLock(string contextId, string[] nodeIds, LicensedFeatures feature, int numLeasesHeld)
        {
            _manager.ReleaseLicenseLock(contextId, nodeIds, feature, 1, numLeasesHeld);
        }

        public int RequestLockCount(string contextId, string[] nodeIds, LicensedFeatures feature)
        {
            return _manager.GetNumLeases(contextId, nodeIds, feature);
        }

        /// <summary>
        /// Gets the KeyManager implmentation that this client is using.
        /// </summary>
        public IKeyManager KeyManager
        {
            get { return _manager; }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// A single try covers the whole loop. One failed renewal skips the remaining acquisitions
        /// until the next tick.
        /// </summary>
        void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Iterate all acquisitions
                foreach (AcquisitionResponse response in _responses)
                {
                    _manager.RenewLicenseLocks(response.AcquisitionId);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failure while renewing lock leases.", ex);
            }
        }

    #endregion

        #region Constructors
    /// <summary>
    /// Constructor for an instance of a licensing client.
    /// </summary>
    public LicensingClient(string managerUrl)
    {
            _responses = new List<AcquisitionResponse>();
            _requests = new List<AcquisitionRequest>();

            if (string.IsNullOrEmpty(managerUrl) || string.IsNullOrEmpty(managerUrl.Trim()))
            {
                // Default to in-process key manager.
                _log.Warn("Defaulting to in-process KeyManager because the manager URL evaluated to empty.");
                _manager = new KeyManager();
            }
            else
            {
                // With .NET Remoting this returns a proxy. No call reaches the server until the
                // first method is invoked.
                _manager = System.Activator.GetObject(typeof(IKeyManager), managerUrl) as IKeyManager;
            }
        }
        #endregion

        #region Private members
        private static ILog _log = LogManager.GetLogger(typeof(LicensingClient));
        private List<AcquisitionResponse> _responses;
        private List<AcquisitionRequest> _requests;
        private IKeyManager _manager;
        private System.Timers.Timer _timer;
        #endregion

        #region IDisposable Members

        ~LicensingClient()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Leases are released only on an explicit Dispose. The finalizer path does nothing.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseAllVolatileLocks();
            }
        }
        #endregion
    }
}
