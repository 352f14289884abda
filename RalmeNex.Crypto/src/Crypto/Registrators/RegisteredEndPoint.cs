/*
 * Read-only pairing of a registration request with the source it arrived from, stored by
 * RegistratorBase under the request's registration context and handed back by lookups.
 */
namespace RalmeNex.Crypto.Registrators {
    public class RegisteredEndPoint {
        
        private RegistrationRequest _registration = null;
        
        private string _source = null;
        
        public RegisteredEndPoint(RegistrationRequest registration, string source) {
            this._registration = registration;
            this._source = source;
        }

        public RegistrationRequest Registration {
            get {
                return _registration;
            }
        }

        public string Source {
            get {
                return _source;
            }
        }
    }
}
