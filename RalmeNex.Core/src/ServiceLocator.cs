/*
 * Static properties hand out services: a new hash function on each read, and a security-info
 * provider loaded by type name at run time, or null with a logged warning.
 */
using System;
using log4net;
using RalmeNex.Security;
using RalmeNex.Collections.Hashing;

namespace RalmeNex {
    // A very simplistic service locator implementation
    public static class ServiceLocator {
        static ILog _log = LogManager.GetLogger(typeof(ServiceLocator));
        private static ISecurityInfo _securityInfo = null;

        public static RalmeNex.Collections.Hashing.IHashFunction HashFunction {
            get { 
                return new MurmurHash2();
            }
        }

        public static ISecurityInfo SecurityInfo { 
            get {
                string configuredProvider = "RalmeNex.Providers.SecurityInfo, RalmeNex.Providers";
                // Type.GetType returns null instead of throwing when the type or its assembly
                // can't be found.
                Type t = Type.GetType(configuredProvider);
                if (t == null) {
                    _log.WarnFormat("The configured provider was not found [{0}]; principals will be loaded without detailed security context information (xrefs)", configuredProvider);
                } else {
                    // Uses the type's parameterless constructor, building a new instance on each
                    // read.
                    return (ISecurityInfo)Activator.CreateInstance(t);
                }
                return null;
            }
        }
    }
}
