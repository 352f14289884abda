/*
 * Base service guarded by PrincipalDemand, so callers must authenticate, with a lazily created
 * logger shared by all instances.
 */
using log4net;
using ServiceStack.ServiceInterface;

namespace RalmeNex.Web.Services.Common
{
    [PrincipalDemand]
    public class SecuredService
        : Service
    {
        private static ILog _log = null;
        protected ILog Log
        {
            get {
                if ( _log == null )
                {
                    // Named after SecuredService, even when used from a derived service.
                    _log = LogManager.GetLogger(typeof(SecuredService));
                }

                return _log;
            }
        }
    }
}
