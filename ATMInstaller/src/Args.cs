using System;
using System.IO;
using System.Text;

namespace ATMInstaller
{
    /// <summary>
    /// Parses installer switches once, in the constructor. After that the object is read-only
    /// through its properties. Action is never Unknown once construction finishes.
    /// </summary>
    public class Args
    {
        #region Member Data
        private ConsoleAction _action = ConsoleAction.Unknown;
        private string[] _inputs = null;
        private bool _provision = false;

        private bool _fileServerConfigFileSupplied = false;
        private string _suppliedFileServerConfigFile = null;

        private bool _adminServiceConfigFileSupplied = false;
        private string _suppliedAdminServiceConfigFile = null;

        private bool _adminHostedServicesConfigFileSupplied = false;
        private string _suppliedAdminHostedServicesConfigFile = null;

        private bool _promptSteps = false;

        private string _vendor = "NCRv1"; // Default to NCR for backward compatibility
        private bool _silentInstall = false; // Hidden parameter - silent installation mode
        #endregion // Member Data

        #region Types
        public enum ConsoleAction
        {
            /// <summary>
            /// Unknown is the starting value. It only means "no action switch seen yet" during
            /// parsing.
            /// </summary>
            Unknown             = 0,
            Help                = 1,
            Install             = 2,
            Uninstall           = 3,
            TestInstall         = 4,
            TestUninstall       = 5,
            Version             = 6,
            Revert              = 7,
        }
        #endregion // Types

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="args">Arguments supplied, can be null</param>
        public Args(string[] args)
        {
            // The raw array is kept only so ToString can echo it back.
            _inputs = args;

            if (args != null && args.Length > 0)
            {
                // Each argument is matched whole and in lower case. A switch and its value must
                // therefore be one argument, as in "-cf:path" and not "-cf path".
                foreach (string arg in args)
                {
                    // Process common functionality
                    switch (arg.ToLower())
                    {
                        case "-r":
                        case "-revert":
                        case "/r":
                        case "/revert":
                            {
                                // Action switches overwrite each other. For example, "-u -i" ends
                                // as Install.
                                _action = Args.ConsoleAction.Revert;
                                break;
                            }
                        case "-v":
                        case "-version":
                        case "/v":
                        case "/version":
                            {
                                _action = Args.ConsoleAction.Version;
                                break;
                            }

                        case "-i":
                        case "-install":
                        case "/i":
                        case "/install":
                            {
                                _action = Args.ConsoleAction.Install;
                                break;
                            }
                        case "-u":
                        case "-uninstall":
                        case "/u":
                        case "/uninstall":
                            {
                                _action = Args.ConsoleAction.Uninstall;
                                break;
                            }
                        case "-t":
                        case "-test":
                        case "/t":
                        case "/test":
                            {
                                _action = Args.ConsoleAction.TestInstall;
                                break;
                            }
                        case "-tu":
                        case "-testuninstall":
                        case "/tu":
                        case "/testuninstall":
                            {
                                _action = Args.ConsoleAction.TestUninstall;
                                break;
                            }
                        case "-p":
                        case "-provision":
                        case "/p":
                        case "/provision":
                            {
                                _provision = true;
                                break;
                            }
                        case "-s":
                        case "-silent":
                        case "/s":
                        case "/silent":
                            {
                                _silentInstall = true;
                                break;
                            }
                        case "-h":
                        case "-help":
                        case "-?":
                        case "/h":
                        case "/help":
                        case "/?":
                            {
                                _action = Args.ConsoleAction.Help;
                                break;
                            }
                        // This switch has only the dash form. "/d" reaches OnProcessArg and is
                        // ignored.
                        case "-d":
                            {
                                _promptSteps = true;
                                break;
                            }
                        default:
                            // Now the ones with values, these take the form of
                            // -x:<value>
                            {
                                // Arguments that match no switch here or in OnProcessArg are
                                // ignored without error.
                                OnProcessArg(arg);
                                break;
                            }
                    }

                    // For these options, we can just bail when we encounter it
                    if (_action == Args.ConsoleAction.Help)
                    {
                        // Help stops parsing, so any arguments after it are never looked at. Other
                        // action switches do not stop parsing, so the last one given wins.
                        break;
                    }
                }

                // Nothing was specified, so just choose the default
                if (_action == Args.ConsoleAction.Unknown)
                    _action = Args.ConsoleAction.Install;
            }
            else
            {
                // A null or empty argument list means Install. Arguments that set only flags, such
                // as "-p", also end as Install with Provision set, because of the Unknown check
                // above.
                _action = Args.ConsoleAction.Install;
            }
        }
        #endregion // Constructor

        #region Methods
        /// <summary>
        /// Supplied to allow overriding the basic functionality for parameter processing
        /// </summary>
        /// <param name="arg"></param>
        protected virtual void OnProcessArg(string arg)
        {
            // -cf FileServer configuration file
            string lookingfor = null;
            // Only the first matching switch counts. Once the flag is set, a repeated -cf or
            // -configfile argument falls through to the checks below.
            if (!_fileServerConfigFileSupplied)
            {
                // The prefix is matched in lower case, but the value is cut from the original
                // argument so the path keeps its case. For example, "-CF:C:\Cfg\fs.config" gives
                // "C:\Cfg\fs.config" (4 characters skipped). The long forms skip 12 characters.
                if (arg.ToLower().StartsWith("-cf:"))
                    lookingfor = arg.Substring(4);
                else if (arg.ToLower().StartsWith("/cf:"))
                    lookingfor = arg.Substring(4);
                else if (arg.ToLower().StartsWith("-configfile:"))
                    lookingfor = arg.Substring(12);
                else if (arg.ToLower().StartsWith("/configfile:"))
                    lookingfor = arg.Substring(12);

                // Supplied means a matching switch was seen, not that the file exists. When
                // File.Exists fails the flag stays true while the path stays null, and later
                // switches of this kind are then ignored.
                _fileServerConfigFileSupplied = (lookingfor != null);

                if (_fileServerConfigFileSupplied && File.Exists(lookingfor))
                {
                    _suppliedFileServerConfigFile = lookingfor;
                    // Returning here stops the same argument from being tested against the other
                    // switches. On a missing file there is no return, and the remaining checks run
                    // harmlessly.
                    return;
                }
            }

            // -ascf AdminService configuration file
            lookingfor = null;
            if (!_adminServiceConfigFileSupplied)
            {
                // The short forms skip 6 characters and the long forms skip 24
                // ("-adminserviceconfigfile:").
                if (arg.ToLower().StartsWith("-ascf:"))
                    lookingfor = arg.Substring(6);
                else if (arg.ToLower().StartsWith("/ascf:"))
                    lookingfor = arg.Substring(6);
                else if (arg.ToLower().StartsWith("-adminserviceconfigfile:"))
                    lookingfor = arg.Substring(24);
                else if (arg.ToLower().StartsWith("/adminserviceconfigfile:"))
                    lookingfor = arg.Substring(24);

                _adminServiceConfigFileSupplied = (lookingfor != null);

                if (_adminServiceConfigFileSupplied && File.Exists(lookingfor))
                {
                    _suppliedAdminServiceConfigFile = lookingfor;
                    return;
                }
            }

            // -ahscf AdminHostedServices configuration file
            lookingfor = null;
            if (!_adminHostedServicesConfigFileSupplied)
            {
                // The short forms skip 7 characters and the long forms skip 31
                // ("-adminhostedservicesconfigfile:").
                if (arg.ToLower().StartsWith("-ahscf:"))
                    lookingfor = arg.Substring(7);
                else if (arg.ToLower().StartsWith("/ahscf:"))
                    lookingfor = arg.Substring(7);
                else if (arg.ToLower().StartsWith("-adminhostedservicesconfigfile:"))
                    lookingfor = arg.Substring(31);
                else if (arg.ToLower().StartsWith("/adminhostedservicesconfigfile:"))
                    lookingfor = arg.Substring(31);

                _adminHostedServicesConfigFileSupplied = (lookingfor != null);

                if (_adminHostedServicesConfigFileSupplied && File.Exists(lookingfor))
                {
                    _suppliedAdminHostedServicesConfigFile = lookingfor;
                    return;
                }
            }

            // -vendor Vendor name (default: NCRv1)
            if (arg.ToLower().StartsWith("-vendor:") || arg.ToLower().StartsWith("/vendor:"))
            {
                // Both "-vendor:" and "/vendor:" are 8 characters long.
                lookingfor = arg.Substring(8);
                // Only NCRv1 is supported
                if (lookingfor.Equals("NCRv1", StringComparison.OrdinalIgnoreCase))
                {
                    // The value is compared ignoring case but stored in its canonical spelling.
                    // Any other value leaves the default in place without a message.
                    _vendor = "NCRv1";
                }
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // A null argument list prints as empty brackets rather than throwing.
            sb.AppendLine(string.Format("Created from parameters: [{0}]", string.Join(", ", _inputs ?? new string[0])));
            sb.AppendLine();
            sb.AppendLine(string.Format("Action: [{0}]", this.Action.ToString()));
            sb.AppendLine(string.Format("Provision: [{0}]", this.Provision));
            sb.AppendLine(string.Format("Vendor: [{0}]", this.Vendor));
            sb.AppendLine(string.Format("File server config supplied: [{0}]", this.FileServerConfigFileSupplied));
            // A path line is printed whenever the flag is set. If the file was missing, the
            // brackets are empty because the path is null.
            if (this.FileServerConfigFileSupplied)
                sb.AppendLine(string.Format("File server config file: [{0}]", this.SuppliedFileServerConfigFile));
            sb.AppendLine(string.Format("Admin service config supplied: [{0}]", this.AdminServiceConfigFileSupplied));
            if (this.AdminServiceConfigFileSupplied)
                sb.AppendLine(string.Format("Admin service config file: [{0}]", this.SuppliedAdminServiceConfigFile));
            sb.AppendLine(string.Format("Admin hosted services config supplied: [{0}]", this.AdminHostedServicesConfigFileSupplied));
            if (this.AdminHostedServicesConfigFileSupplied)
                sb.AppendLine(string.Format("Admin hosted services config file: [{0}]", this.SuppliedAdminHostedServicesConfigFile));

            return sb.ToString();
        }
        #endregion // Methods

        #region Properties
        /// <summary>
        /// The Action determined from the supplied console inputs
        /// </summary>
        public ConsoleAction Action { get { return _action; } }

        /// <summary>
        /// Indicates that we should provision the database
        /// </summary>
        public bool Provision { get { return _provision; } }

        /// <summary>
        /// Indicates file server configuration file supplied
        /// </summary>
        public bool FileServerConfigFileSupplied { get { return _fileServerConfigFileSupplied; } }

        /// <summary>
        /// Returns the supplied file server configuration file, if any
        /// </summary>
        public string SuppliedFileServerConfigFile { get { return _suppliedFileServerConfigFile; } }

        /// <summary>
        /// Indicates admin service configuration file supplied
        /// </summary>
        public bool AdminServiceConfigFileSupplied { get { return _adminServiceConfigFileSupplied; } }

        /// <summary>
        /// Returns the supplied admin service configuration file, if any
        /// </summary>
        public string SuppliedAdminServiceConfigFile { get { return _suppliedAdminServiceConfigFile; } }

        /// <summary>
        /// Indicates admin hosted services configuration file supplied
        /// </summary>
        public bool AdminHostedServicesConfigFileSupplied { get { return _adminHostedServicesConfigFileSupplied; } }

        /// <summary>
        /// Returns the supplied admin hosted services configuration file, if any
        /// </summary>
        public string SuppliedAdminHostedServicesConfigFile { get { return _suppliedAdminHostedServicesConfigFile; } }

        /// <summary>
        /// Running the application in debug mode, showing all steps as dialogs
        /// </summary>
        public bool PromptSteps { get { return _promptSteps; } }

        /// <summary>
        /// Vendor name (NCRv1 only)
        /// </summary>
        public string Vendor { get { return _vendor; } }

        /// <summary>
        /// Silent installation mode (hidden parameter)
        /// </summary>
        public bool SilentInstall { get { return _silentInstall; } }
        #endregion // Properties
    }
}
