/*
 * Keeps an in-memory, thread-safe table of registered endpoints keyed by registration context.
 * Register, lookup and unregister are public methods that delegate to protected virtual On* hooks,
 * so subclasses can add behaviour and call the base to keep the table up to date. Register rejects
 * a null request before any hook runs. Separately, EncodeContext and DecodeContext convert between
 * a major/minor pair and the bracketed form "[major][minor]", and DecodeContext stores the parts
 * in instance fields read through ContextMajor and ContextMinor.
 */
namespace RalmeNex.Crypto.Registrators {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using log4net;
    
    
    public abstract class RegistratorBase : IRegistrationProvider {
        
        private static ILog _log = LogManager.GetLogger(typeof(RegistratorBase));
        
        private ConcurrentDictionary<string, RegisteredEndPoint> _registered = new ConcurrentDictionary<string, RegisteredEndPoint>();
        
        private string _contextMajor;
        
        private string _contextMinor;
        
        #region IRegistrator Members
        public string ContextMajor {
            get {
                return _contextMajor;
            }
        }
        
        public string ContextMinor {
            get {
                return _contextMinor;
            }
        }
        
        public RegisteredEndPoint IsRegistered(string key) {
            return OnIsRegistered(key);
        }
        
        public bool Register(RegistrationRequest registration, string source) {
            if ((registration == null)) {
                throw new ArgumentNullException("registration");
            }
            return OnRegister(registration, source);
        }
        #endregion
        
        protected virtual bool OnRegister(RegistrationRequest registration, string source) {
            RegisteredEndPoint endPoint = new RegisteredEndPoint(registration, source);
            // A repeat registration under the same context replaces the stored endpoint with the
            // newest one, and the result is true either way; a null RegistrationContext makes the
            // dictionary throw ArgumentNullException.
            RegisteredEndPoint registered = _registered.AddOrUpdate(registration.RegistrationContext, endPoint, (k, existing) => endPoint);
            return true;
        }
        
        protected virtual RegisteredEndPoint OnIsRegistered(string key) {
            RegisteredEndPoint registered = null;
            // Returns null for an unknown key; a null key makes the dictionary throw.
            _registered.TryGetValue(key, out registered);
            return registered;
        }
        
        public string EncodeContext(string major, string minor) {
            return string.Format("[{0}][{1}]", major, minor);
        }

        /// <summary>
        /// Both parts are reset to empty first, so a blank context or a missing part leaves empty
        /// strings rather than values from an earlier call. Splitting on both bracket characters
        /// with empty entries removed turns "[a][b]" into a and b. Because empty entries are
        /// dropped, "[][b]" yields b as the major part, and any parts beyond the second are
        /// ignored.
        /// </summary>
        public void DecodeContext(string context)
        {
            _contextMajor = string.Empty;
            _contextMinor = string.Empty;
            if ((string.IsNullOrEmpty(context) == false) 
                        && (string.IsNullOrWhiteSpace(context) == false)) {
                char[] charSeparators = new char[] {
                    '[',
                    ']'};
                string[] result = context.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
                if ((result.Length >= 1)) {
                    _contextMajor = result[0];
                }
                if ((result.Length >= 2)) {
                    _contextMinor = result[1];
                }
            }
        }

        public bool UnRegister(string key) {
            return OnUnRegister(key);
        }
        
        protected virtual bool OnUnRegister(string key) {
            if (_log.IsDebugEnabled) {
                _log.DebugFormat("Trying to unregister [{0}],  [{1}] registrations exist.", key, _registered.Count);
            }
            RegisteredEndPoint removedKey;
            // Returns false when no registration has that key.
            return _registered.TryRemove(key, out removedKey);
        }

        public List<string> GetAllPossibleRegitrations(string rootPath, string context) {
            return OnGetAllPossibleRegitrations(rootPath, context);
        }
        
        protected virtual List<string> OnGetAllPossibleRegitrations(string rootPath, string context) {
            if (_log.IsDebugEnabled) {
                _log.DebugFormat("Determining all possible registrations in root path [{0}] for context [{1}].", rootPath, context);
            }
            // The base version finds no registrations and returns an empty list.
            return new List<string>();
        }
    }
}
