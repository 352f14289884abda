/*
 * Authenticates a ServiceStack request from a single header carrying "clientId:secretKey", checked
 * against the IUserAuthRepository resolved from the service. Authenticate resolves the repository,
 * reads the header, decodes it with Utilities.FromBase64, splits it, and asks the repository's
 * TryAuthenticate. On success it fills the existing session in place and marks it authenticated;
 * otherwise it throws. IsAuthorized later accepts any session that is authenticated and has a user
 * auth name.
 */
using System;
using System.Globalization;
using System.Web;
using ServiceStack.Common;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.Auth;
using ServiceStack.ServiceInterface.ServiceModel;

using log4net;

namespace RalmeNex.SecurityManagement
{
    public class ApiKeyAuthProvider : IAuthProvider
    {
        #region fields

        static ILog _log = LogManager.GetLogger(typeof(ApiKeyAuthProvider));

        public static readonly string Name = "apikey";
        /// <summary>
        /// Header name read by Authenticate; its value is decoded with Utilities.FromBase64 before
        /// it is split.
        /// </summary>
        public static readonly string ApiKeyHeader = "x-api-key";

        #endregion

        #region Properties

        /// <summary>
        /// AuthRealm, Provider and CallbackUrl return fixed values, and their setters discard
        /// whatever is assigned.
        /// </summary>
        public string AuthRealm
        {
            get { return string.Empty; }
            set { }
        }

        public string Provider
        {
            get { return Name; }
            set { }
        }

        public string CallbackUrl
        {
            get { return string.Empty; }
            set { }
        }
        #endregion

        #region IAuthProvider Members

        /// <summary>
        /// This authentication provider will check for an api-key header, where this header holds a secret token.
        /// </summary>
        /// <param name="authService"></param>
        /// <param name="session"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public object Authenticate(IServiceBase authService, IAuthSession session, Auth request)
        {
            var authResp = new AuthResponse();

            // auth the repo
            IUserAuthRepository authRepo = authService.TryResolve<IUserAuthRepository>();

            // A missing repository fails every request with a 401 before the header is even read.
            if (authRepo == null)
            {
                _log.Error("Unable to authenticate any API token requests; cannot to resolve IUserAuthReposity. Check the provided authentication repository type parameter.");
                throw new HttpException(401, "Authentication failed");
            }

            // no apikey in header means no authentication
            string apikey = authService.RequestContext.GetHeader(ApiKeyHeader);

            // Only a null header is caught here; any present value goes on to decoding and the
            // token count check.
            if (apikey == null)
            {
                _log.ErrorFormat("Unable to authenticate; no {0} token provided.", ApiKeyHeader);
                throw new HttpException(401, "Authentication failed");
            }

            apikey = Utilities.FromBase64(apikey);

            // api-keys should be encapsulated in the header and looks like [clientId:secretKey]
            string[] apiTokens = apikey.Split(new char[] { ':' });

            // Exactly one colon is required. "client:secret" splits into two parts, while "client"
            // or "client:sec:ret" give one or three parts and raise a plain Exception rather than
            // a 401.
            if (apiTokens.Length != 2)
            {
                _log.ErrorFormat("Unable to authenticate with provided token; incorrect number of subtokens.");
                throw new Exception("Invalid api token");
            }

            UserAuth user;
            // The two parts are passed as user name and password, so the check is whatever the
            // configured repository's TryAuthenticate does.
            if (authRepo.TryAuthenticate(apiTokens[0], apiTokens[1], out user))
            {
                // Create the cachced user session, we'll remain 'authenticated', even without cookies.
                string tempsessionid = session.Id;
                // PopulateWith copies matching properties from the user record, so the session id
                // is saved beforehand and put back afterwards to keep the existing session.
                session.PopulateWith(user);
                session.Id = tempsessionid;
                session.IsAuthenticated = true;
                session.UserAuthId = user.Id.ToString(CultureInfo.InvariantCulture);

                // Always return a valid response
                authResp.UserName = user.UserName;
                // The response carries no session id; the session itself has already been updated
                // in place above.
                authResp.SessionId = null;
                authResp.ResponseStatus = new ResponseStatus("0");

                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("API token access confirmed for clientId [{0}]", apiTokens[0]);
                }
            }
            else
            {
                _log.ErrorFormat("Authentication failed for clientId: [{0}].", apiTokens[0]);
                throw new HttpException(401, "Authentication failed");
            }

            return authResp;
        }

        public bool IsAuthorized(IAuthSession session, IOAuthTokens tokens, Auth request = null)
        {
            // Requires a session that is authenticated and has a non-empty UserAuthName; the
            // tokens and request arguments are not consulted.
            return (session != null && session.IsAuthenticated && !session.UserAuthName.IsNullOrEmpty()); 
        }

        public object Logout(IServiceBase service, Auth request)
        {
            // Returns an empty response without touching the session.
            return new AuthResponse();
        }

        #endregion
    }
}
