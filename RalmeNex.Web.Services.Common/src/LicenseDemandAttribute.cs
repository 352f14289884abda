/*
 * Request filter that lets a request through only when a licensing client confirms that the
 * caller's API context holds a given feature; otherwise it answers 403 and ends the response. The
 * feature is fixed per attribute instance from a type, and Execute finds the context in the
 * request headers or items, then asks checkLicense, which calls the LicensingClient. Any exception
 * on the way is logged and counts as not licensed.
 */
using System;
using log4net;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using RalmeNex.Licensing;
using RalmeNex.SecurityManagement;

namespace RalmeNex.Web.Services.Common
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class LicenseDemandAttribute : RequestFilterAttribute
    {
        #region Constructors and Destructors

        public LicenseDemandAttribute(Type featureToMatch)
            : this(featureToMatch, ApplyTo.All)
        {
        }


        private string _featureToMatch = String.Empty;
        public LicenseDemandAttribute(Type featureToMatch, ApplyTo applyTo)
            : base(applyTo)
        {
            // Keeps the assembly-qualified name, so the licence check matches the full type
            // identity including its assembly; a null type throws here.
            _featureToMatch = featureToMatch.AssemblyQualifiedName;
        }
        #endregion


        #region Fields and Constants

        private static ILog _log = LogManager.GetLogger(typeof(PrincipalDemandAttribute));

        #endregion


        #region Properties

        /// <summary>
        /// Must be set before requests arrive; while it is null, checkLicense logs an error and
        /// every request gets 403.
        /// </summary>
        public LicensingClient LicenseClient { get; set;}
        #endregion


        #region Public Methods and Operators

        public override void Execute(IHttpRequest req, IHttpResponse res, object requestDto)
        {
            bool isSuccess = false;

            try
            {
                var context = string.Empty;
                // Only the first value found by LocateApiToken is used, as the licence context; if
                // no token is found, isSuccess stays false and the request is refused.
                if ( Utilities.LocateApiToken(req.Items, req.Headers, out context, out _) )
                {
                    isSuccess = checkLicense(context, req.UserHostAddress);
                }
            }
            catch ( Exception exp )
            {
                _log.Error(exp);
                isSuccess = false;
            }

            if ( !isSuccess )
            {
                res.StatusCode = 403;
                res.StatusDescription = "Forbidden - Not Licensed";
                res.End();
            }
        }

        #endregion


        #region Methods

        private bool checkLicense(string context, string nodeId)
        {
            if ( LicenseClient == null)
            {
                _log.Error("Unable to resolve LicensingClient.");
                return false;
            }

            bool isSuccess;
            DateTime enrolledAt;

            // The caller's host address is passed as the only node id.
            isSuccess = LicenseClient.IsFeatureLicensed(context, new[] { nodeId }, _featureToMatch, out enrolledAt);

            if ( _log.IsDebugEnabled )
            {
                _log.Debug(string.Format("Check for license key for request with API key context [{0}]: {1}", context, isSuccess));
            }
            return isSuccess;
        }
        #endregion
    }
}
