/*
 * Registrator that accepts every registration: it logs the source and calling context at debug
 * level, then leaves storage and the result to RegistratorBase, whose OnRegister always returns
 * true.
 */
namespace RalmeNex.Crypto.Registrators {
    using log4net;
    
    
    public class AlwaysTrueRegistrator : RegistratorBase {
        
        private static ILog _log = LogManager.GetLogger(typeof(AlwaysTrueRegistrator));
        
        public AlwaysTrueRegistrator() {
            if (_log.IsDebugEnabled) {
                _log.Debug("AlwaysTrueRegistrator created.");
            }
        }
        
        protected override bool OnRegister(RegistrationRequest registration, string source) {
            if (_log.IsDebugEnabled) {
                _log.DebugFormat("Received registration request from [{0}] with context [{1}]. Returning result [{2}]", source, registration.CallingContext, true);
            }
            return base.OnRegister(registration, source);
        }
    }
}
