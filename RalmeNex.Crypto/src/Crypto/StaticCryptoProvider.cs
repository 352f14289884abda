/*
 * Builds a registration provider from a registrator name through the Injector and never returns
 * null: a blank name, or an injector result of null, raises InvalidRegistratorException.
 */
namespace RalmeNex.Crypto {
    using RalmeNex.Crypto.Registrators;
    using RalmeNex.Injection;
    using log4net;
    
    
    public static class StaticCryptoProvider {
        
        private static ILog _log = LogManager.GetLogger(typeof(StaticCryptoProvider));

        public static IRegistrationProvider GetRegistrationProvider(string registratorAssembly) {
            IRegistrationProvider registrator = null;
            if ((string.IsNullOrEmpty(registratorAssembly) == false) 
                        && (string.IsNullOrWhiteSpace(registratorAssembly) == false)) {
                // The name is passed to the injector unchanged; a blank name skips this step and
                // leads straight to the exception below.
                registrator = Injector.GetReference<IRegistrationProvider>(registratorAssembly);
            }
            if ((registrator == null)) {
                throw new InvalidRegistratorException(string.Format("Could not create supplied registrator [{0}]", registratorAssembly));
            }
            if (_log.IsDebugEnabled) {
                _log.DebugFormat("Created new registrator [{0}]", registratorAssembly);
            }
            return registrator;
        }
    }
}
