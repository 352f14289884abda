/*
 * Request filter that authenticates the caller and sets Thread.CurrentPrincipal, or answers 401
 * and ends the response. Execute first honours a true "BypassSecurity" request item, which the
 * listener's request filter adds when the host is not secure. Otherwise it checks either an API
 * token, through evaluateApiHeader and the membership provider, or a forms authentication cookie
 * turned into a principal by AuthNZ. Any exception during these steps is logged and counts as
 * failure.
 */
using System;
using System.Threading;
using System.Web;
using log4net;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using System.Security.Principal;
using System.Web.Security;
using RalmeNex.Security;

namespace RalmeNex.Web.Services.Common
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class PrincipalDemandAttribute : RequestFilterAttribute
    {
        #region Constructors and Destructors

        public PrincipalDemandAttribute()
            : base(ApplyTo.All)
        {
        }


        public PrincipalDemandAttribute(ApplyTo applyTo)
            : base(applyTo)
        {
        }
        #endregion


        #region Fields and Constants
        private bool _useApiToken = false;

        private static ILog _log = LogManager.GetLogger(typeof(PrincipalDemandAttribute));
        #endregion


        #region Properties

        /// <summary>
        /// Chooses the check: true uses the API token's user name and password and ignores the
        /// session; false, the default, needs a session and an auth cookie.
        /// </summary>
        public bool UseApiToken
        {
            set
            {
                this._useApiToken = value;
            }
            get
            {
                return _useApiToken;
            }
        }
        #endregion


        #region Public Methods and Operators

        public override void Execute(IHttpRequest req, IHttpResponse res, object requestDto)
        {
            bool isSuccess = false;

            try
            {
                // The cast throws if the item is not a bool; the catch below turns that into a
                // 401.
                if ( req.Items.ContainsKey("BypassSecurity") && (bool)req.Items["BypassSecurity"] )
                {
                    isSuccess = true;
                    _log.InfoFormat("Authentication skipped for request [{0}]; BypassSecurity present and true on request.", req.AbsoluteUri);
                }
                else
                {
                    // The session is only tested for null on the cookie path; without one that
                    // path fails.
                    var session = req.GetSession(false);

                    // See if you are authenticated by looking for a cookie/http-header.
                    // If you are authenticated programmatically (e.g. Within a manual Flex AMF method),
                    // you need to re-establish the identity/principle. You authenticate by finding an
                    // appropriate cookie. In this case, its the cookie value of the '.Web.Auth' cookie.
                    // Reference the ServiceClientBase.HttpWebResponse property in ServiceStack.ServiceClient.Web
                    // for an example of pulling out relevant cookie info
                    if ( _useApiToken )
                    {
                        isSuccess = evaluateApiHeader(req);
                    }
                    else
                    {
                        if ( session == null )
                        {
                            _log.Warn("Authentication failed; unable to obtain session to retrieve security cookie.");
                        }
                        else
                        {
                            // If no cookie is found or it fails evaluation, isSuccess stays false
                            // and a 401 follows with no specific log line.
                            if ( Utilities.LocateAuthCookie(req.Cookies, req.Headers, out string ticket) )
                            {
                                if ( Utilities.EvaluateAuthCookie(ticket, out string principalUsername) )
                                {
                                    IJSDPrincipal principal = AuthNZ.GetPrincipal(new GenericIdentity(principalUsername));
                                    if ( principal == null )
                                    {
                                        _log.WarnFormat("Authentication failed; security cookie [{0}] contains unknown principal: {1}.",
                                            FormsAuthentication.FormsCookieName, principalUsername);
                                        isSuccess = false;
                                    }
                                    else
                                    {
                                        isSuccess = true;
                                        // Set only on success, so later code on this thread sees
                                        // the authenticated principal.
                                        Thread.CurrentPrincipal = principal;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch ( Exception exp )
            {
                _log.Error(exp);
                isSuccess = false;
            }

            if ( !isSuccess )
            {
                res.StatusCode = 401;
                res.StatusDescription = "Not Authenticated";
                res.End();
            }
        }


        private bool evaluateApiHeader(IHttpRequest req)
        {
            bool success;

            _log.Debug(string.Format("Using API token. Priority = {0}", Priority));
            // The && means ValidateUser runs only when a token was found; the user name and
            // password both come from that token.
            success = Utilities.LocateApiToken(req.Items, req.Headers, out var username, out var password)
                && Membership.ValidateUser(username, password);
            if ( success )
            {
                // PeekPrincipal looks up an existing principal; when it is missing or not
                // authenticated, the credentials are validated again and a new principal is built
                // from a GenericIdentity with authentication type "x-api-key".
                IJSDPrincipal principal = AuthNZ.PeekPrincipal(username);

                if ( principal == null || principal.Identity.IsAuthenticated == false )
                {
                    // The Membership provider implements caching, so I'm not too concerned about high frequency use DB selects,
                    // that may happen with the API token being passed around with every request.
                    success = Membership.ValidateUser(username, password);
                    if ( success )
                    {
                        var identity = new GenericIdentity(username, "x-api-key");
                        principal = AuthNZ.GetPrincipal(identity);
                    }
                }
                // A null principal after both lookups fails the request.
                if ( principal == null )
                {
                    success = false;
                   if ( _log.IsInfoEnabled )
                    {
                       _log.Info("Authentication failed; API token contains unknown principal: [" + username + "]");
                   }
                }
                else
                {
                    Thread.CurrentPrincipal = principal;
                }
            }
            return success;
        }
        #endregion
    }
}
