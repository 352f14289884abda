/*
 * Entry point that either runs the process as a Windows service under the service control manager
 * or, when started interactively, turns command-line flags into one action: install, uninstall,
 * help or hosting the server in the console. Args parses the flags into that action plus a start
 * mode, an account, a prompt switch and the argument list for the installer. For an install, Main
 * copies the start mode and account into the static StartMode and Account fields before calling
 * the installer, whose BeforeInstall handler reads them, and with -p it first asks for settings
 * and writes them into the configuration file. Console mode keeps the server running until a key
 * is pressed, then stops it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Install;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.ServiceProcess;
using System.Xml;
using System.Xml.Serialization;
using RalmeNex.RemoteDepositService.Configuration;

using log4net;

namespace RalmeNex.RemoteDepositService
{
    static class Program
    {
        /// <summary>
        /// Read by the installer's BeforeInstall handler, which runs inside InstallHelper in this
        /// same process; Main assigns both from the parsed flags just before that call.
        /// </summary>
        public static ServiceStartMode StartMode = ServiceStartMode.Manual;
        public static ServiceAccount Account = ServiceAccount.User;

        private static ILog _log = LogManager.GetLogger("RemoteDepositFileServer");
        /// <summary>
        /// Server hosted in console mode; startHost sets it and stopHost stops it, so stopHost
        /// relies on startHost having run first.
        /// </summary>
        private static RemoteDepositFileServer _rdfs = null;

        /// <summary>
        /// Parses all flags once in its constructor; the properties only expose the result.
        /// </summary>
        class Args {
            /// <summary>
            /// Arguments handed to ManagedInstallerClass.InstallHelper: the assembly path, plus /u
            /// for an uninstall; it stays empty for help and console runs.
            /// </summary>
            List<string> pList = new List<string>();

            public enum ConsoleAction {
                Unknown, Install, Uninstall, Execute, Help
            }

            ConsoleAction _action = ConsoleAction.Unknown;
            ServiceStartMode _startMode = ServiceStartMode.Manual;
            /// <summary>
            /// Account used for an install when no account flag is given.
            /// </summary>
            ServiceAccount _account = ServiceAccount.LocalSystem;
            bool _prompt = false;

            public Args(string[] args) {
                string path = Assembly.GetExecutingAssembly().Location;

                // Flags are matched case-insensitively and read left to right, so a later
                // start-mode, account or action flag overrides an earlier one; for example "-i -a
                // -m" installs with manual start.
                if (args != null && args.Length > 0) {
                    foreach (string arg in args) {
                        switch (arg.ToLower()) {
                            case "-i":
                            case "-install":
                                _action = ConsoleAction.Install;
                                pList.Add(path);
                                break;
                            case "-u":
                            case "-uninstall":
                                _action = ConsoleAction.Uninstall;
                                pList.Add(path);
                                pList.Add("/u");
                                break;
                            case "-p":
                            case "-prompt":
                                _prompt = true;
                                break;
                            case "-a":
                            case "-autostart":
                                _startMode = ServiceStartMode.Automatic;
                                break;
                            case "-d":
                            case "-disablestart":
                                _startMode = ServiceStartMode.Disabled;
                                break;
                            case "-m":
                            case "-manualstart":
                                _startMode = ServiceStartMode.Manual;
                                break;
                            case "-lsys":
                            case "-localsystem":
                                _account = ServiceAccount.LocalSystem;
                                break;
                            case "-lsvc":
                            case "-localservice":
                                _account = ServiceAccount.LocalService;
                                break;
                            case "-nsvc":
                            case "-networkservice":
                                _account = ServiceAccount.NetworkService;
                                break;
                            case "-user":
                                _account = ServiceAccount.User;
                                break;
                            case "-c":
                            case "-console":
                                _action = ConsoleAction.Execute;
                                break;
                            case "-h":
                            case "-help":
                            case "-?":
                                _action = ConsoleAction.Help;
                                break;
                            default:
                                processArg(arg);
                                break;
                        }

                        // Help ends parsing at once: "-h -i" shows help because the loop stops
                        // before reaching -i, and "-i -h" shows help because -h replaces the
                        // install action.
                        if (_action == ConsoleAction.Help)
                            break;
                    }

                    // Flags such as -a or -p given alone set no action, so they fall back to help
                    // instead of doing nothing.
                    if (_action == ConsoleAction.Unknown)
                        _action = ConsoleAction.Help;
                }
                else {
                    _action = ConsoleAction.Help; // default action for no arguments
                }
            }

            void processArg(string arg) {
            }

            public ServiceStartMode StartMode {
                get { return _startMode; }
            }

            public ServiceAccount Account {
                get { return _account; }
            }

            public ConsoleAction Action {
                get { return _action; }
            }

            public List<string> PList {
                get { return pList; }
            }

            public bool Prompt {
                get { return _prompt; }
            }
        }
        
        private static Args a = null;
        static void Main(string[] args) {
            // This is false when the service control manager launches the process; the process
            // then runs as a service and arguments are not parsed. Under Mono it is always false:
            // mono-service runs Main in an AppDomain of its own, a console run in the default one.
            if (Environment.UserInteractive || (Type.GetType("Mono.Runtime") != null && AppDomain.CurrentDomain.IsDefaultAppDomain())) {
                // Kept current so the error message names the step that failed.
                string action = "processing arguments";
                a = new Args(args);
                try {
                    switch (a.Action) {
                        case Args.ConsoleAction.Help:
                            action = "presenting help";
                            showUsage();
                            break;
                        case Args.ConsoleAction.Install:
                            action = "installing";
                            // Must be set before InstallHelper runs, since the installer reads
                            // them during its BeforeInstall event.
                            StartMode = a.StartMode;
                            Account = a.Account;
                            if (a.Prompt)
                                GatherSettings();
                            // Runs the installers in the assembly at the path held in PList; if
                            // GatherSettings threw, this is never reached and nothing is
                            // installed.
                            ManagedInstallerClass.InstallHelper(a.PList.ToArray());
                            break;
                        case Args.ConsoleAction.Uninstall:
                            action = "uninstalling";
                            // Start-mode, account and prompt flags have no effect on an uninstall.
                            ManagedInstallerClass.InstallHelper(a.PList.ToArray());
                            break;
                        case Args.ConsoleAction.Execute:
                            action = "executing as console";
                            // startHost returns once OnStart has configured remoting; the process
                            // then stays alive in the finally block until a key is pressed.
                            startHost(a);
                            break;
                    }
                }
                catch (Exception e) {
                    // Any failure, including bad input typed at the install prompts, ends up here
                    // and is only written to the console.
                    Console.WriteLine();
                    Console.WriteLine("An unexpected error occurred while {0} service.\n{1}", action, e);
                }
                finally {
                    // Runs even when startHost threw, so the user still gets the prompt before the
                    // process quits; a failure while stopping is logged rather than printed.
                    if (a != null && a.Action == Args.ConsoleAction.Execute) {
                        try {
                            Console.WriteLine("\nPress any key to quit...");
                            Console.ReadKey(true);
                            stopHost(a);
                        }
                        catch (Exception e) {
                            _log.ErrorFormat("An unexpected error occured while stopping service.\n{0}", e);
                        }
                    }
                }
            }
            else {
                // Launched by the service control manager: ServiceBase.Run blocks until the
                // service stops, and no flags are read.
                ServiceBase[] ServicesToRun = new ServiceBase[] 
                { 
                    new RemoteDepositFileServer () 
                };

                ServiceBase.Run(ServicesToRun);
            }
        }

        static void startHost(Args args) {
            _log.Debug("Creating new RemoteDepositFileServer.");
            Console.WriteLine("Creating new RemoteDepositFileServer.");
            _rdfs = new RemoteDepositFileServer();
            Console.WriteLine("Starting RemoteDepositFileServer.");
            // Passes null arguments; OnStart does not read them.
            _rdfs.ConsoleStart(null);
        }

        static void stopHost(Args args) {
            _log.Debug("Stopping RemoteDepositFileServer.");
            Console.WriteLine("Stopping RemoteDepositFileServer.");
            _rdfs.Stop();
        }

        static void showUsage() {
            Console.WriteLine();
            Console.WriteLine("Contoso Ltd.");
            Console.WriteLine();
            Console.WriteLine("Console runner for the Remote Deposit File Server service defined by configuration file.");
            Console.WriteLine("There are four modes of execution: (1) help (this screen), (2) install, (3)");
            Console.WriteLine("uninstall, (4) console execution.  All flags are case-insensitive.");
            Console.WriteLine();
            Console.WriteLine("Usages:\n\n(1) {0} -h | -? | -help", Path.GetFileName(Assembly.GetEntryAssembly().GetName().Name));
            Console.WriteLine();
            Console.WriteLine("(2) {0} -i [-a | -m | -d] [-lsys | -lsvc | -nsvc | -user]", Path.GetFileName(Assembly.GetEntryAssembly().GetName().Name));
            Console.WriteLine();
            Console.WriteLine("Flags:");
            Console.WriteLine();
            Console.WriteLine("-h | -? | -help  = invokes this help screen.");
            Console.WriteLine();
            Console.WriteLine("-i | -install  =  invokes the service installer to register with the SCM.");
            Console.WriteLine();
            Console.WriteLine("\tSubflags for installation:");
            Console.WriteLine("\t-p | -prompt = prompt for configuration parameters.");
            Console.WriteLine("\t-a | -autostart  =  set the service to automatic start mode.");
            Console.WriteLine("\t-m | -manualstart  =  (default) set the service to manual start mode.");
            Console.WriteLine("\t-d | -disablestart  =  set the service to disabled start mode.");
            Console.WriteLine("\n\t-lsys | -localsystem = set the service to run under Local System account.");
            Console.WriteLine("\t-lsvc | -localservice = set the service to run under Local Service account.");
            Console.WriteLine("\t-nsvc | -networkservice = set the service to run under Network Service account.");
            Console.WriteLine("\t-user = (default) set the service to run under a User account.");
            Console.WriteLine();
            Console.WriteLine("-u | -uninstall  =  invokes the service installer to un-register with the SCM.");
            Console.WriteLine();
            Console.WriteLine("-c | -console  =  starts execution as a console application.");
            Console.WriteLine();
        }

        /// <summary>
        /// Asks for the remoting settings and writes them into this executable's configuration file
        /// in two passes: first the ralmenex.RDFS section through the configuration API, then the
        /// remoting channel's port and allowed-address attribute by editing the saved XML directly.
        /// </summary>
        private static void GatherSettings() {
            Console.Write("Enter server address: ");
            string serverAddress = Console.ReadLine();

            Console.Write("Enter server port [8001]: ");
            string serverPort = Console.ReadLine();
            // An empty answer takes the bracketed default; any other text is kept as typed and
            // only checked when it is used.
            if (string.IsNullOrEmpty(serverPort))
                serverPort = "8001";

            string serverFilePath = string.Empty;
            Console.Write("Enter path to files [C:\\Upload]: ");
            // Repeats until the entered path, or the default when the answer is empty, names an
            // existing directory; no directory is ever created.
            while (string.IsNullOrEmpty(serverFilePath)) {
                serverFilePath = Console.ReadLine();
                if (string.IsNullOrEmpty(serverFilePath))
                    serverFilePath = @"C:\Upload";

                if (!Directory.Exists(serverFilePath)) {
                    serverFilePath = string.Empty;
                    Console.Write("Invalid path! Enter path to files [C:\\Upload]: ");
                }
            }

            Console.Write("Enter number of seconds to wait prior to file transfer [1]: ");
            string fileDelay = Console.ReadLine();
            // The delay is parsed later by Convert.ToInt32, so an answer such as "2.5" or "abc"
            // throws there, before any setting is saved; Main then reports the error and does not
            // install.
            if (string.IsNullOrEmpty(fileDelay))
                fileDelay = "1";

            // When no configuration file exists beside the executable, the defaults are unpacked
            // from defaultconfigs.zip in the same directory so the steps below have a file to
            // edit.
            if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"RemoteDepositFileServer.exe.config")))
                ZipFile.ExtractToDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"defaultconfigs.zip"), AppDomain.CurrentDomain.BaseDirectory);

            // Now update our configs
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The ralmenex.RDFS section must exist; otherwise this yields null and the next line
            // throws.
            var api = (RDFSConfig)config.Sections["ralmenex.RDFS"];
            api.RemotedProxy.FilesPath = serverFilePath;
            api.RemotedProxy.FilesInterval = Convert.ToInt32(fileDelay);
            config.Save();

            // Loads the file only after config.Save has written it, so the section changes above
            // are kept in what is saved below.
            var xmldoc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            xmldoc.XmlResolver = null;
            xmldoc.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);

            // Only the first channel element is changed, and it must carry a port attribute, since
            // the attribute indexer yields null otherwise and the assignment throws.
            XmlNode wellknown = xmldoc.SelectSingleNode("//configuration/system.runtime.remoting/application/channels/channel");
            if (wellknown != null) wellknown.Attributes["port"].InnerText = serverPort;

            XmlNode allowedIPs = xmldoc.SelectSingleNode("//configuration/system.runtime.remoting/application/channels/channel/serverProviders/provider/customData");
            // The address typed at the first prompt is stored as entered, even when empty,
            // replacing the allowed-address value.
            if (allowedIPs != null) allowedIPs.Attributes["AllowedIPAddresses"].InnerText = serverAddress;

            xmldoc.Save(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
        }
    }
}
