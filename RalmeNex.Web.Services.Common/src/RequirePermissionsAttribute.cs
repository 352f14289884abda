/*
 * Request filter that lets a request through only when the caller is an authenticated principal
 * holding every listed permission; otherwise it answers 401 and ends the response. It follows the
 * same flow as RequireAnyPermissionAttribute: the user name comes from an API token checked by
 * AuthNZ.IsValidUser or from a forms authentication cookie, AuthNZ.PeekPrincipal supplies the
 * principal, and Authorized decides. A true "BypassSecurity" request item skips the checks, and
 * ApplyOnRequest set to false turns the filter off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using log4net;
using ServiceStack.Common;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.ServiceModel;
using RalmeNex.Security;

namespace RalmeNex.Web.Services.Common
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class RequirePermissionsAttribute : RequestFilterAttribute
    {
        // Private Fields (2) 

        private bool _useApiToken = false;
        /// <summary>
        /// Defaults to true; when false, Execute only logs at debug level and lets every request
        /// through.
        /// </summary>
        private bool _applyOnRequest = true;

        // Constructors (1) 

        #region Constructors and Destructors
        public RequirePermissionsAttribute(params string[] requiredPermissions)
        {
            // The permission names are copied into a list; with none listed, any authenticated
            // principal that is found passes.
            this.PermissionsRequired = requiredPermissions.ToList();
        }
        #endregion


        #region Fields and Constants

        private static readonly ILog _log = LogManager.GetLogger(typeof(RequirePermissionsAttribute));
        #endregion


        #region Properties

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

        public bool ApplyOnRequest
        {
            set
            {
                this._applyOnRequest = value;
            }
            get
            {
                return _applyOnRequest;
            }
        }
        public List<string> PermissionsRequired { get; set; }
        #endregion


        #region Public Methods and Operators

        public bool Authorized(IJSDPrincipal principal)
        {
            bool auth;

            // Null is rejected before the empty-list check, so, unlike the any-permission filter,
            // Authorized(null) is false even when no permissions are listed.
            if ( principal == null )
                return false;

            if ( this.PermissionsRequired.Count == 0 )
                return true;

            auth = true;
            // Every permission is ANDed in with no early stop; for ["Read","Write"], a principal
            // holding only "Read" gives true & true & false = false.
            this.PermissionsRequired.ForEach(permission => {
                auth &= (principal.CanPerformTask(permission, null));
            });

            return auth;
        }


        public override void Execute(IHttpRequest req, IHttpResponse res, object requestDto)
        {
            bool isSuccess = false;
            IJSDPrincipal principal = null;
            String apiToken = null;

            if ( _applyOnRequest )
            {
                // The cast throws if the item is not a bool, and with no catch in this method the
                // exception leaves Execute.
                if ( req.Items.ContainsKey("BypassSecurity")
                    && (bool)req.Items["BypassSecurity"] )
                {
                    isSuccess = true;
                    _log.InfoFormat("Authorization skipped for request [{0}]; BypassSecurity present and true on request.", req.AbsoluteUri);
                }
                else
                {
                    var session = req.GetSession(false);

                    // See if you are authenticated by looking for a cookie/http-header.
                    // If you are authenticated programmatically (e.g. Within a manual Flex AMF method),
                    // you need to re-establish the identity/principal. You authenticate by finding an
                    // appropriate cookie. In this case, its the cookie value of the '.Web.Auth' cookie.
                    // Reference the ServiceClientBase.HttpWebResponse property in ServiceStack.ServiceClient.Web
                    // for an example of pulling out relevant cookie info
                    if ( _useApiToken )
                    {
                        _log.Debug(string.Format("Using API token. Priority = {0}", Priority));
                        string apiKey = null;
                        // On this path the first token value is the user name later passed to
                        // PeekPrincipal, and AuthNZ.IsValidUser checks it together with the key.
                        isSuccess = Utilities.LocateApiToken(req.Items, req.Headers, out apiToken, out apiKey)
                            && AuthNZ.IsValidUser(apiToken, apiKey);
                    }
                    else
                    {
                        if ( session == null )
                        {
                            _log.Warn("Authentication failed; unable to obtain session to retrieve security cookie.");
                        }
                        else
                        {
                            String ticket;

                            isSuccess = Utilities.LocateAuthCookie(req.Cookies, req.Headers, out ticket);
                            if ( isSuccess )
                            {
                                // On the cookie path, the value read from the cookie is what
                                // PeekPrincipal looks up.
                                isSuccess = Utilities.EvaluateAuthCookie(ticket, out apiToken);
                            }
                        }
                    }
                }

                if ( isSuccess )
                {
                    principal = AuthNZ.PeekPrincipal(apiToken);
                    if ( principal == null || principal.Identity == null )
                    {
                        isSuccess = false;
                        _log.WarnFormat("Authentication failed; principal not found or invalid identity: [{0}]", apiToken);
                    }
                    else
                    {
                        isSuccess = Authorized(principal);
                        // Both every permission and IsAuthenticated must hold; a principal holding
                        // all permissions but with an unauthenticated identity is refused.
                        isSuccess &= principal.Identity.IsAuthenticated;
                    }
                }

                if ( !isSuccess )
                {
                    // Logs "unknown" when no principal was found.
                    var name = (principal == null) ? "unknown" : principal.Identity.Name;

                    _log.Warn("Principal [" + name + "] not authorized for any [" + StringExtensions.Join(PermissionsRequired, ",") + "]");

                    res.StatusCode = 401;
                    res.StatusDescription = "Not Authorized";
                    res.End();
                }
            }
            else
            {
                if ( _log.IsDebugEnabled )
                {
                    _log.Debug("No authorizations checked; instance is marked ApplyToRequest = false");
                }
            }
        }
        #endregion
    }
}
