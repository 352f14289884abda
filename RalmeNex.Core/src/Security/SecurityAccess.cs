using System;

namespace RalmeNex.Security {

    /// <summary>
    /// Immutable after construction: one allowed or denied entry for a group, role, task,
    /// operation, location or account, identified by its key and name.
    /// </summary>
    [Serializable]
    public class SecurityAccess : ISecurityAccess, IEquatable<SecurityAccess> {
        private AccessTypes _accesstype;
        private string _name = null;
        private AuthorizationAccess _authaccess = AuthorizationAccess.Denied;
        private object _key = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="key">An arbitrary key value for identifying the object</param>
        /// <param name="name">The name; required when the key is a string</param>
        /// <param name="accesstype">The Accessable type, AccessTypes.Location, AccessTypes.Role, etc</param>
        /// <param name="authaccess">Authorized, Denied</param>
        public SecurityAccess(object key, string name, AccessTypes accesstype, AuthorizationAccess authaccess) {
            // Either a key or a non-empty name must be given. A null key with a name skips the
            // type checks below and leaves Key null.
            if (Utilities.IsNullOrEmpty(name) && key == null) {
                throw new ArgumentNullException("key and name");
            }

            if (key != null) {
                // A string key still needs a non-empty name; only keys of other types may come
                // without one.
                if (Utilities.IsNullOrEmpty(name) && key.GetType() == typeof(string)) {
                    throw new ArgumentNullException("key and name");
                }

                switch (accesstype) {
                    case AccessTypes.Group:
                        RalmeNex.Providers.GroupInfo ginfo = key as RalmeNex.Providers.GroupInfo;
                        if (ginfo == null) {
                            throw new ArgumentOutOfRangeException("key",
                                string.Format("{0} AccessType received, expected a GroupInfo",
                                        accesstype.ToString()));
                        }
                        // For groups any name passed in is discarded and replaced by the group's
                        // XRef.
                        name = ginfo.XRef;
                        break;
                    case AccessTypes.Role:
                    case AccessTypes.Task:
                    case AccessTypes.Operation:
                        // Types are compared exactly, so a key must be boxed as the listed type. A
                        // Location key of (short)5 passes; a plain int 5 is rejected.
                        if (key.GetType() != typeof(string)) {
                            throw new ArgumentOutOfRangeException("key",
                                string.Format("{0} AccessType received, expected a string",
                                        accesstype.ToString()));
                        }
                        break;

                    case AccessTypes.Location:
                        if (key.GetType() != typeof(System.Int16)) {
                            throw new ArgumentOutOfRangeException("key",
                                string.Format("{0} AccessType received, expected a short",
                                        accesstype.ToString()));
                        }
                        break;

                    case AccessTypes.Account:
                        if (key.GetType() != typeof(System.Int32)) {
                            throw new ArgumentOutOfRangeException("key",
                                string.Format("{0} AccessType received, expected a integer",
                                        accesstype.ToString()));
                        }
                        break;

                   // This also rejects undefined access types, so the IsDefined check below only
                   // has an effect when the key is null.
                   default:
                        throw new ArgumentOutOfRangeException("key",
                                         "Invalid key object receivied");
                }
                _key = key;
            }


            _name = name;

            if (!Enum.IsDefined(typeof(AccessTypes), accesstype)) {
                throw new ArgumentOutOfRangeException(string.Format(Resources.ERR_INVALID_AUTHORIZATION_ACCESS, (int)accesstype));
            }
            _accesstype = accesstype;

            if (!Enum.IsDefined(typeof(AuthorizationAccess), authaccess)) {
                throw new ArgumentOutOfRangeException(string.Format(Resources.ERR_INVALID_AUTHORIZATION_ACCESS, (int)authaccess));
            }
            _authaccess = authaccess;
        }

        public object Key {
            get { return _key; }
        }

        /// <summary>
        /// The descriptive name of the object being secured
        /// </summary>
        public string Name {
            get { return _name; }
        }

        /// <summary>
        /// The access for the granted for the object
        /// </summary>
        public AuthorizationAccess Access {
            get { return _authaccess; }
        }

        /// <summary>
        /// The access - access types includes Location, Role, Task and Operation
        /// </summary>
        public AccessTypes AccessType {
            get { return _accesstype; }
        }
        #region IEquatable<ISecurityAccess> Members

        /// <summary>
        /// Determines is the passed in object is equal to the invokable instance
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(SecurityAccess other) {
            // Access is not compared, so an allowed and a denied entry for the same object are
            // equal.
            if (other == null) return false;

            // object.Equals compares boxed keys by value, but only within one type: a short 5 and
            // an int 5 are not equal.
            return object.Equals(_key, other.Key) &&
                   Name == other.Name &&
                   AccessType == other.AccessType;
        }
        #endregion

        #region object overrides
        /// <summary>
        /// The hashcode for the instance based up the name and access type
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode() {
            // Equal instances share Name and AccessType, so this agrees with Equals even though
            // the key is left out.
            return (Name == null ? 0 : Name.GetHashCode()) + AccessType.GetHashCode();
        }

        /// <summary>
        /// Determines equality (see Equals(ISecurityAccess))
        /// </summary>
        /// <param name="obj">An ISecurityAccess object to test for equality against</param>
        /// <returns>TRUE on equal; otherwise False</returns>
        public override bool Equals(object obj) {
            SecurityAccess a = obj as SecurityAccess;
            if (a != null) {
                return Equals(a);
            } else {
                return false;
            }
        }

        /// <summary>
        /// Overrides ToString and returns a string conforming to the format {Key} - {Name} - {AccessType}
        /// </summary>
        /// <returns>string</returns>
        public override string ToString() {
            return string.Format("{0} - {1} - {2}", _key, _name, _accesstype.ToString());
        }

        #endregion
    }
}
