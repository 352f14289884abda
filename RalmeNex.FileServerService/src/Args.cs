/*
 * Turns command-line switches into one console action plus service install settings (start mode,
 * account, prompt, identity flag, config file), which callers read through read-only properties
 * once the constructor returns. Switches are matched case-insensitively and handled left to right,
 * so a later switch of the same kind overrides an earlier one. Any argument no switch matches goes
 * to the overridable OnProcessArg hook. Install and uninstall also fill PList with this assembly's
 * path and, for uninstall, "/u".
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.IO;

namespace RalmeNex.Transfer {
    public class Args {
        /// <summary>
        /// Unknown is only an in-progress state: the constructor always replaces it with another
        /// action before returning.
        /// </summary>
        public enum ConsoleAction { Unknown, Install, Uninstall, Execute, Help, Configure };

        /// <summary>
        /// Each -i or -u switch appends to this list, so repeating a switch repeats its entries.
        /// </summary>
        List<string> pList = new List<string>();
        private ConsoleAction _action = ConsoleAction.Unknown;
        /// <summary>
        /// Manual start and LocalSystem are the values kept when no start-mode or account switch is
        /// given.
        /// </summary>
        private ServiceStartMode _startMode = ServiceStartMode.Manual;
        private ServiceAccount _account = ServiceAccount.LocalSystem;
        private bool _prompt = false;
        private bool _configFileSupplied = false;
        private string _suppliedConfigFile = null;
        private bool _forceIdentity = false;

        public Args(string[] args) {
            string thisAssemblyLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;

            if (args != null && args.Length > 0) {
                // Process Arguments with variable length
                foreach (string arg in args) {
                    // Process Switch Arguments (Arguments with a fixed lengts)
                    switch (arg.ToLower()) {
                        // Each argument is lowercased before matching, so "-I" and "-Install"
                        // behave like "-i".
                        case @"-i":
                        case @"-install":
                            _action = ConsoleAction.Install;
                            pList.Add(thisAssemblyLocation);
                            break;

                        case @"-u":
                        case @"-uninstall":
                            _action = ConsoleAction.Uninstall;
                            pList.Add(thisAssemblyLocation);
                            pList.Add(@"/u");
                            break;

                        case @"-f":
                        case @"-forceidendity":
                            _forceIdentity = true;
                            break;

                        case @"-p":
                        case @"-prompt":
                            _prompt = true;
                            break;

                        case @"-a":
                        case @"-autostart":
                            _startMode = ServiceStartMode.Automatic;
                            break;

                        case @"-d":
                        case @"-disablestart":
                            _startMode = ServiceStartMode.Disabled;
                            break;

                        case @"-m":
                        case @"-manualstart":
                            _startMode = ServiceStartMode.Manual;
                            break;

                        case @"-lsys":
                        case @"-localsystem":
                            _account = ServiceAccount.LocalSystem;
                            break;

                        case @"-lsvc":
                        case @"-localservice":
                            _account = ServiceAccount.LocalService;
                            break;

                        case @"-nsvc":
                        case @"-networkservice":
                            _account = ServiceAccount.NetworkService;
                            break;

                        // Only the account kind is set here; no user name or password is read from
                        // the arguments.
                        case @"-user":
                            _account = ServiceAccount.User;
                            break;

                        case @"-c":
                        case @"-console":
                            _action = ConsoleAction.Execute;
                            break;

                        case @"-h":
                        case @"-help":
                        case @"-?":
                            _action = ConsoleAction.Help;
                            break;

                        default:
                            OnProcessArg(arg);
                            break;
                    }
                    // Cause the Loop to break if 'Help' is requested
                    if (_action == ConsoleAction.Help) {
                        // Help ends the loop, so later arguments are never read: "-a -h -i" leaves
                        // start mode Automatic and the action Help.
                        break;
                    }
                }
                // When arguments were given but no action switch, -p alone selects Configure: "-a"
                // yields Help while "-p -a" yields Configure.
                if (_action == ConsoleAction.Unknown) {
                    if (_prompt) {
                        _action = ConsoleAction.Configure;
                    } else {
                        _action = ConsoleAction.Help;
                    }
                }
            }
            else {
                // Null or empty arguments always mean Help.
                _action = ConsoleAction.Help;
            }
            return;
        }


        /// <summary>
        /// Receives every argument that no switch matched. Here it recognizes -cf:path and
        /// -configfile:path, matching the prefix case-insensitively while keeping the path in its
        /// original case.
        /// </summary>
        protected virtual void OnProcessArg(string arg) {
            string tmp = null;
            if (arg.ToLower().StartsWith("-cf:")) {
                // Example: "-CF:app.config" gives Substring(4) = "app.config"; the 12 used below
                // is the length of "-configfile:".
                tmp = arg.Substring(4);
            } else if (arg.ToLower().StartsWith("-configfile:")) {
                tmp = arg.Substring(12);
            }

            // ConfigFileSupplied records that the prefix was present even if the file does not
            // exist; SuppliedConfigFile is assigned only when File.Exists finds the file, and is
            // otherwise left unchanged.
            _configFileSupplied = (null != tmp);
            if (_configFileSupplied &&  File.Exists(tmp)) {
                _suppliedConfigFile = tmp;
            }
        }

        public ServiceStartMode StartMode => _startMode;

        public ServiceAccount Account => _account;

        public ConsoleAction Action => _action;

        public bool Prompt => _prompt;

        public bool ConfigFileSupplied => _configFileSupplied; 

        public string SuppliedConfigFile => _suppliedConfigFile; 

        public bool ForceIdentity => _forceIdentity;

        /// <summary>
        /// Returns the list itself, not a copy, so changes made by a caller show up in this object.
        /// </summary>
        public List<string> PList => pList;
    }
}
