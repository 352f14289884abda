namespace RalmeNex.Licensing {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    resourceMan = new global::System.Resources.ResourceManager("RalmeNex.Licensing.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>A key may not use the wildcard for both its context ID and its node ID.</summary>
        internal static string ERR_FULLYWILDCARD {
            get {
                return ResourceManager.GetString("ERR_FULLYWILDCARD", resourceCulture);
            }
        }
        
        /// <summary>The key set is locked.</summary>
        internal static string ERR_KEYSETLOCKED {
            get {
                return ResourceManager.GetString("ERR_KEYSETLOCKED", resourceCulture);
            }
        }
        
        /// <summary>Unable to find the feature type; {0} is its name.</summary>
        internal static string ERR_UNABLETOFINDTYPE {
            get {
                return ResourceManager.GetString("ERR_UNABLETOFINDTYPE", resourceCulture);
            }
        }
        
        /// <summary>The licensing assembly was tampered with; {0} is the location of the key's assembly.</summary>
        internal static string VERIFY_LICENSINGASSEMBLYTAMPERED {
            get {
                return ResourceManager.GetString("VERIFY_LICENSINGASSEMBLYTAMPERED", resourceCulture);
            }
        }
    }
}
