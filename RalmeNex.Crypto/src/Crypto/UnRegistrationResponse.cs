/*
 * Empty response object with no properties; only a static logger is declared.
 */
namespace RalmeNex.Crypto {
    using log4net;
    
    
    public class UnRegistrationResponse {
        
        private static ILog _log = LogManager.GetLogger(typeof(UnRegistrationResponse));
        
        public UnRegistrationResponse() {
        }
    }
}
