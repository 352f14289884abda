/*
 * Plain property bag for an unregistration, holding calling and registration contexts, a public
 * key hash and a remote IP, with no behaviour of its own.
 */
namespace RalmeNex.Crypto {
    using log4net;
    
    
    public class UnRegistrationRequest {
        
        private static ILog _log = LogManager.GetLogger(typeof(UnRegistrationRequest));
        
        public UnRegistrationRequest() {
        }

        public string CallingContext {
            get;
            set;
        }

        public string RegistrationContext {
            get;
            set;
        }

        public string PublicKeyHash {
            get;
            set;
        }
        
        public string RemoteIp {
            get;
            set;
        }
    }
}
