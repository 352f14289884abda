using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.Configuration;
using System.Configuration.Install;
using RalmeNex.Transfer.FileServer.Configuration;
using RalmeNex.Configuration;
using RalmeNex.Configuration.Installation;
using log4net;

namespace RalmeNex.Transfer
{
    static class Program
    {
        #region members
        public static ServiceStartMode StartMode = ServiceStartMode.Manual;
        public static ServiceAccount Account = ServiceAccount.User;

        private static ILog _log = LogManager.GetLogger("RalmeNex.Transfer");
        private static Args _clArgs;

        public static string Name = ProcessIdentity.Name;
        public static string Description = ProcessIdentity.Description;
        public static FileServerHost _host = null;
        #endregion

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Under the Service Control Manager there is no interactive user, so the process runs
            // as the service itself and ignores any console arguments. Under Mono UserInteractive is
            // always false: mono-service runs Main in an AppDomain of its own, a console run in the default one.
            if (!Environment.UserInteractive && !(Type.GetType("Mono.Runtime") != null && AppDomain.CurrentDomain.IsDefaultAppDomain()))
            {
                ServiceBase.Run(new ServiceBase[] { new FileServerService() });
            }
            else
            {
                // The stage text is updated before each action so the catch block below can report
                // which step failed.
                string stage = "processing arguments";
                _clArgs = new Args(args);

                try
                {
                    switch (_clArgs.Action)
                    {
                        case Args.ConsoleAction.Help:
                            stage = "presenting help";
                            showUsage();
                            break;
                        case Args.ConsoleAction.Install:
                            {
                                stage = "installing";

                                StartMode = _clArgs.StartMode;
                                Account = _clArgs.Account;

                                if (RalmeNex.Configuration.Installation.Utilities.EnsureConfigFileExists(_clArgs.SuppliedConfigFile))
                                {
                                    Console.WriteLine("ProcessIdentity.Loaded: {0} == {1}", ProcessIdentity.Loaded, ProcessIdentity.Name);
                                    if (ProcessIdentity.Loaded)
                                    {
                                        Console.WriteLine("Checking to see if configuration file needs to be upgraded....");
                                        // No backup copy is made of the settings file before the
                                        // upgrade.
                                        UpgradeConfig(false, _clArgs.ForceIdentity);
                                        // ProcessIdentity is reloaded after the upgrade because
                                        // the forced identity may have changed the name that the
                                        // installer and the service use.
                                        ProcessIdentity.Refresh();

                                        if (_clArgs.Prompt)
                                        {
                                            //configuration file has been verified to exist so skip the check and load the collection.
                                            collectConfigInputs(true);
                                        }

                                        // The installer runs after the prompts, so a prompt that
                                        // ends early through its own return still lets the install
                                        // go ahead with whatever was saved before.
                                        ManagedInstallerClass.InstallHelper(_clArgs.PList.ToArray());
                                    }
                                    else
                                    {
                                        Console.WriteLine("Install aborted; ProcessIdentity section could not be loaded - check your configuration file.");
                                        System.Console.WriteLine("\nPress any key to quit...");
                                        System.Console.ReadKey(true);
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("Install aborted; unable to obtain a valid configuration file.");
                                    System.Console.WriteLine("\nPress any key to quit...");
                                    System.Console.ReadKey(true);
                                }
                            }
                            break;
                        case Args.ConsoleAction.Uninstall:
                            stage = "uninstalling";
                            ManagedInstallerClass.InstallHelper(_clArgs.PList.ToArray());
                            break;
                        case Args.ConsoleAction.Execute:
                            stage = "executing as console";
                            StartHost(_clArgs);
                            break;
                        case Args.ConsoleAction.Configure:
                            collectConfigInputs(suppliedConfigFile: _clArgs.SuppliedConfigFile);
                            break;
                    }
                }
                catch (Exception x)
                {
                    System.Console.WriteLine();
                    System.Console.WriteLine("An unexpected error occurred while {0} service.\n{1}", stage, x);
                    _log.ErrorFormat("An unexpected error occurred while {0} service.\n{1}", stage, x);
                    System.Console.WriteLine("\nPress any key to quit...");
                    System.Console.ReadKey(true);
                }
                finally
                {
                    // Console execution is stopped here rather than inside the switch so the host
                    // is shut down even when StartHost threw; the key press keeps the host running
                    // until the operator chooses to quit.
                    if (_clArgs != null && _clArgs.Action == Args.ConsoleAction.Execute)
                    {
                        try
                        {
                            System.Console.WriteLine("\nPress any key to quit...");
                            System.Console.ReadKey(true);
                            StopHost(_clArgs);
                        }
                        catch (Exception x)
                        {
                            _log.ErrorFormat("An unexpected error occured while stopping service.\n{0}", x);
                        }
                    }
                }
            }
        }

        private static void UpgradeConfig(bool backup, bool forceIdendity)
        {
            System.Configuration.Configuration cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            if (backup)
            {
                string landingPath = cfg.FilePath;
                System.IO.File.Copy(landingPath, string.Format("{0}.{1}", landingPath, DateTime.Now.ToString("yyyyMMdd_HHmmss")));
            }

            // The identity is rewritten only when it differs, compared case-insensitively, so
            // running with -f twice does not save the file again.
            if (forceIdendity && !ProcessIdentity.Name.Equals("RalmeNex.ATMAgent", StringComparison.InvariantCultureIgnoreCase))
            {
                // The section type is refreshed before it is read so that the object taken from
                // cfg can be edited and saved back.
                ProcessIdentityConfigSection.Refresh();
                ProcessIdentityConfigSection oldProcessIdSection = cfg.GetSection(ProcessIdentityConfigSection.DefaultConfigSectionName) as ProcessIdentityConfigSection;
                oldProcessIdSection.Name = "RalmeNex.ATMAgent";
                cfg.Save();
                ConfigurationManager.RefreshSection(ProcessIdentityConfigSection.DefaultConfigSectionName);
            }            

            FileServerConfigurationSection oldFileServerSection = cfg.GetSection(FileServerConfigurationSection.DefaultConfigSectionName) as FileServerConfigurationSection;

            if (oldFileServerSection != null)
            {
                Console.WriteLine("Upgrading configuration file...");

                var newSection = new FileServerV2ConfigurationSection();
                // The upgrade is driven only by the presence of the V1 section; once it has been
                // converted and removed, later runs find nothing and take the "up to date" branch.
                var newElement = FileServerV2ConfigurationElement.Upgrade(oldFileServerSection.FileServerConfig);
                newSection.FileServerConfig = newElement;
                
                // The V1 section is removed before the V2 one is added and both changes go into a
                // single Save, so the file never holds both sections at once.
                cfg.Sections.Remove(FileServerConfigurationSection.DefaultConfigSectionName);
                cfg.Sections.Add(FileServerV2ConfigurationSection.DefaultConfigSectionName, newSection);
                cfg.Save();
                // The old section is refreshed as well as the new one so that a cached copy of the
                // removed V1 section is not served to later reads in this process.
                ConfigurationManager.RefreshSection(FileServerConfigurationSection.DefaultConfigSectionName);
                ConfigurationManager.RefreshSection(FileServerV2ConfigurationSection.DefaultConfigSectionName);

                Console.WriteLine("Configuration file upgraded.");
            }
            else
            {
                Console.WriteLine("Configuration file up to date, no upgrade needed.");
            }
        }

        /// <summary>
        /// Starts the console servicehost.
        /// </summary>
        public static void StartHost(Args args)
        {
            _log.Debug("Starting Service Console.");

            // The host is created only once, so a second start reuses the same instance.
            if (_host == null)
            {
                _host = new FileServerHost();
            }

            _host.Start(args);
        }

        /// <summary>
        /// Stops the console servicehost.
        /// </summary>
        public static void StopHost(Args args)
        {
            _log.Debug("Stopping Service Console.");

            // Stopping before the host was ever created does nothing.
            if (_host != null)
            {
                _host.Stop(args);
            }
        }

        /// <summary>
        /// configFileCheckedOK is null when the caller has not yet checked for the settings file;
        /// in that case suppliedConfigFile is passed on to EnsureConfigFileExists.
        /// </summary>
        private static void collectConfigInputs(bool? configFileCheckedOK = null, string suppliedConfigFile = null)
        {
            //prompt for override input
            string input = null;
            Int32 intInput = 0;

            Console.WriteLine();
            Console.WriteLine("You chose to input configuration settings, use CTRL-C to cancel setup.");
            Console.WriteLine();

            bool checkConfigFile = false;

            if (configFileCheckedOK != null)
            {
                checkConfigFile = (bool)configFileCheckedOK;
            }
            else
            {
                checkConfigFile = RalmeNex.Configuration.Installation.Utilities.EnsureConfigFileExists(suppliedConfigFile);
            }

            if (checkConfigFile)
            {
                System.Configuration.Configuration cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                FileServerV2ConfigurationSection section = cfg.GetSection(FileServerV2ConfigurationSection.DefaultConfigSectionName) as FileServerV2ConfigurationSection;
                if (section == null)
                {
                    UpgradeConfig(false, false);
                    cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    section = cfg.GetSection(FileServerV2ConfigurationSection.DefaultConfigSectionName) as FileServerV2ConfigurationSection;
                }
                // A file that still holds only the V1 section is upgraded above before the V2
                // section is read.
                var fsConfig = section.FileServerConfig;

                Console.WriteLine();
                Console.Write("Financial Insituion Code: [{0}]", fsConfig.Name);
                input = Console.ReadLine();
                if (!Utilities.IsNullOrEmpty(input)) fsConfig.Name = input;
                if (Utilities.IsNullOrEmpty(fsConfig.Name))
                {
                    Console.WriteLine("Invalid Financial Insituation Code. Press any key to exit.");
                    Console.ReadKey();
                    return;
                }

                Console.WriteLine("-------------------Pusher Configuration--------------------------");

                PusherV2ConfigurationElement pusherConfig = null;

                if (fsConfig.PusherConfigurations.Count == 0)
                {
                    // A new pusher element made here is added to PusherConfigurations once it
                    // has its name, the key of the collection.
                    pusherConfig = new PusherV2ConfigurationElement();
                }
                else
                {
                    pusherConfig = fsConfig.PusherConfigurations[0];
                }

                Console.Write("Enable pusher: [{0}]", pusherConfig.Enabled);
                input = Console.ReadLine();
                if (!Utilities.IsNullOrEmpty(input))
                {
                    // Any non-empty answer other than "true", such as "yes", turns the pusher off.
                    if (input.Trim().Equals("true", StringComparison.InvariantCultureIgnoreCase))
                    {
                        pusherConfig.Enabled = true;
                    }
                    else
                    {
                        pusherConfig.Enabled = false;
                    }
                }

                if (pusherConfig.Enabled)
                {
                    var filesetConfig = pusherConfig.FileSetConfig;

                    // When the pusher has no name, the local host's id is offered as the default.
                    if (Utilities.IsNullOrEmpty(pusherConfig.Name))
                    {
                        IIdResolver localIdNameResolver = new HostNameLocalIdResolver();
                        pusherConfig.Name = localIdNameResolver.DetermineLocalId();
                    }

                    Console.Write("Pusher Name: [{0}]", pusherConfig.Name);
                    input = Console.ReadLine();
                    if (!Utilities.IsNullOrEmpty(input)) pusherConfig.Name = input;
                    if (Utilities.IsNullOrEmpty(pusherConfig.Name))
                    {
                        Console.WriteLine("Invalid Pusher Name. Press any key to exit.");
                        Console.ReadKey();
                        return;
                    }
                    if (fsConfig.PusherConfigurations.Count == 0) fsConfig.PusherConfigurations[pusherConfig.Name] = pusherConfig;

                    Console.Write("File Search Timer Interval: D.HH:MM:SS [{0}]", pusherConfig.TimerInterval);
                    input = Console.ReadLine();
                    if (!Utilities.IsNullOrEmpty(input))
                    {
                        // TimeSpan.TryParse follows the current culture; for example "0.00:05:00"
                        // means five minutes. Bad input ends setup without saving anything.
                        if (!TimeSpan.TryParse(input, out TimeSpan timerInterval))
                        {
                            Console.WriteLine("Invalid File Search Timer Interval. Press any key to exit.");
                            Console.ReadKey();
                            return;
                        }
                        pusherConfig.TimerInterval = timerInterval;
                    }

                    Console.Write("Registration Timer Interval: D.HH:MM:SS [{0}]", pusherConfig.RegistrationTimerInterval);
                    input = Console.ReadLine();
                    if (!Utilities.IsNullOrEmpty(input))
                    {
                        if (!TimeSpan.TryParse(input, out TimeSpan regTimerInterval))
                        {
                            Console.WriteLine("Invalid Registration Timer Interval. Press any key to exit.");
                            Console.ReadKey();
                            return;
                        }
                        pusherConfig.RegistrationTimerInterval = regTimerInterval;
                    }

                    Console.Write("Fileset Name: [{0}]", filesetConfig.SetName);
                    input = Console.ReadLine();
                    if (!Utilities.IsNullOrEmpty(input)) filesetConfig.SetName = input;
                    if (Utilities.IsNullOrEmpty(filesetConfig.SetName))
                    {
                        Console.WriteLine("Invalid Fileset Name. Press any key to exit.");
                        Console.ReadKey();
                        return;
                    }

                    Console.Write("Pickup Directory: [{0}]", pusherConfig.SourceDir);
                    input = Console.ReadLine();
                    if (!Utilities.IsNullOrEmpty(input)) pusherConfig.SourceDir = input;
                    if (Utilities.IsNullOrEmpty(pusherConfig.SourceDir))
                    {
                        Console.WriteLine("Invalid Pickup Directory. Press any key to exit.");
                        Console.ReadKey();
                        return;
                    }

                    Console.Write("Search Sub Directories: [{0}]", pusherConfig.SearchSubDirs);
                    input = Console.ReadLine();
                    if (!Utilities.IsNullOrEmpty(input))
                    {
                        if (!bool.TryParse(input, out bool searchSubDirs))
                        {
                            Console.WriteLine("Invalid Search Sub Directories. Press any key to exit.");
                            Console.ReadKey();
                            return;
                        }
                        pusherConfig.SearchSubDirs = searchSubDirs;
                    }

                    Console.Write("File Age Interval: D.HH:MM:SS [{0}]", filesetConfig.FileInterval);
                    input = Console.ReadLine();
                    if (!Utilities.IsNullOrEmpty(input))
                    {
                        if (!TimeSpan.TryParse(input, out TimeSpan fileInterval))
                        {
                            Console.WriteLine("Invalid Timer Interval. Press any key to exit.");
                            Console.ReadKey();
                            return;
                        }
                        filesetConfig.FileInterval = fileInterval;
                    }

                    // Includes and excludes are only listed here; they cannot be edited from this
                    // prompt.
                    foreach (var item in filesetConfig.Includes)
                    {
                        Console.WriteLine("Fileset Include: Name - [{0}].",
                            ((RalmeNex.FileHandler.Fileset.Configuration.QualifierV2ConfigurationElement)item).Name);
                    }

                    foreach (var item in filesetConfig.Excludes)
                    {
                        Console.WriteLine("Fileset Exclude: Name - [{0}].",
                            ((RalmeNex.FileHandler.Fileset.Configuration.QualifierV2ConfigurationElement)item).Name);
                    }

                    Console.Write("Listener URL: [{0}]", pusherConfig.ListenerUrl);
                    input = Console.ReadLine();
                    if (!Utilities.IsNullOrEmpty(input)) pusherConfig.ListenerUrl = input;
                    if (Utilities.IsNullOrEmpty(pusherConfig.ListenerUrl))
                    {
                        Console.WriteLine("Invalid Listener URL. Press any key to exit.");
                        Console.ReadKey();
                        return;
                    }

                    //parse listener url to make sure there is no issue connecting to url
                    if (!Utilities.IsNullOrEmpty(pusherConfig.ListenerUrl))
                    {
                        IPAddress listenerIp = null;
                        // A literal IP address skips DNS lookup and goes straight to the ping.
                        if (!IPAddress.TryParse(pusherConfig.ListenerUrl, out listenerIp))
                        {
                            IPAddress[] listenerIpAddresses = null;
                            try
                            {
                                listenerIpAddresses = Dns.GetHostAddresses(pusherConfig.ListenerUrl);
                            }
                            catch (System.Net.Sockets.SocketException)
                            {
                            }

                            // test if the address is of the form http://server/some/path
                            if (listenerIpAddresses == null || listenerIpAddresses.Length == 0)
                            {
                                // create Url object and retrieve host portion
                                var uri = new Uri(pusherConfig.ListenerUrl);
                                listenerIpAddresses = Dns.GetHostAddresses(uri.Host);
                            }

                            // if there's more than one, list them; the first one is tested below
                            if (listenerIpAddresses != null && listenerIpAddresses.Length > 1)
                            {
                                Console.Write("Listener URL resolved to multiple IP Addresses.");

                                // list all elements of the returned IP array
                                foreach (var ipAddress in listenerIpAddresses)
                                {
                                    Console.WriteLine("{0}", ipAddress);
                                }
                            }

                            // At this point the resolved array holds at least one address: DNS
                            // resolution that yields nothing throws rather than returning an empty array.
                            listenerIp = listenerIpAddresses[0];
                        }

                        // make sure there's an IP to ping
                        try
                        {
                            // A failed ping only warns the user; it does not stop setup, because
                            // ICMP may be blocked even when the listener can be reached.
                            if (listenerIp != null)
                            {
                                Console.WriteLine("Testing Listener URL .....");
                                var pingSender = new Ping();
                                PingReply reply = pingSender.Send(listenerIp);
                                if (reply.Status == IPStatus.Success)
                                {
                                    Console.WriteLine("Test Succeeded.");
                                }
                                else
                                {
                                    Console.Write("Listener URL ping failed: [{0}]{1}. Press any key to exit.", reply.Status, Environment.NewLine);
                                    Console.ReadKey();
                                }
                            }
                            else
                            {
                                Console.WriteLine("Could not determine ip address to check. This may not be an issue for this environment.");
                                Console.ReadKey();
                            }
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("Test failed to check Listener URL. This may not be an issue for this environment.");
                            Console.ReadKey();
                        }
                    }
                }

                // The crypto prompts also run when the pusher is disabled, and they act on the
                // same pusher element.
                var cryptoConfig = pusherConfig.CryptoConfiguration;

                if (cryptoConfig == null)
                {
                    // A fresh crypto element is never attached back to pusherConfig, so edits made
                    // to it are not saved.
                    cryptoConfig = new RalmeNex.Crypto.Configuration.CryptoConfigurationElement();
                }
                
                Console.WriteLine("-------------------Crypto Configuration--------------------------");

                Console.Write("Registrator: [{0}]", cryptoConfig.Registrator);
                input = Console.ReadLine();
                if (!Utilities.IsNullOrEmpty(input)) cryptoConfig.Registrator = input;

                Console.Write("KeySize: [{0}]", cryptoConfig.KeySize);
                input = Console.ReadLine();
                // A KeySize that is not a number is ignored without warning, and the old value
                // stays.
                if (!Utilities.IsNullOrEmpty(input) && int.TryParse(input, out intInput))
                    cryptoConfig.KeySize = intInput;

                Console.Write("KeyType: [{0}]", cryptoConfig.KeyType);
                input = Console.ReadLine();
                if (!Utilities.IsNullOrEmpty(input)) cryptoConfig.KeyType = input;

                Console.WriteLine("-----------------------------------------------------------------");

                Console.WriteLine("-----------------------------------------------------------------");

                Console.WriteLine("------------------Listener Configuration-------------------------");
                var listenerConfig = fsConfig.ListenerConfiguration;

                Console.Write("Enable listener: [{0}]", listenerConfig.Enabled);
                input = Console.ReadLine();
                if (!Utilities.IsNullOrEmpty(input))
                {
                    // Any answer other than "true" turns the listener off, following the same rule
                    // as the pusher switch.
                    if (input.Trim().Equals("true", StringComparison.InvariantCultureIgnoreCase))
                    {
                        listenerConfig.Enabled = true;
                    }
                    else
                    {
                        listenerConfig.Enabled = false;
                    }
                }

                if (listenerConfig.Enabled)
                {
                    Console.Write("Base Url: [{0}]", listenerConfig.BaseUrl);
                    input = Console.ReadLine();
                    if (!Utilities.IsNullOrEmpty(input)) listenerConfig.BaseUrl = input;
                    if (Utilities.IsNullOrEmpty(listenerConfig.BaseUrl))
                    {
                        Console.WriteLine("Invalid Base URL. Press any key to exit.");
                        Console.ReadKey();
                        return;
                    }

                    Console.Write("Audit: [{0}]", listenerConfig.Audit);
                    input = Console.ReadLine();
                    if (!Utilities.IsNullOrEmpty(input))
                    {
                        bool tmpAudit;
                        // When the text cannot be parsed, TryParse sets tmpAudit to false, so any
                        // unrecognised input turns Audit off.
                        bool.TryParse(input, out tmpAudit);
                        listenerConfig.Audit = tmpAudit;
                    }
                }

                Console.WriteLine("-----------------------------------------------------------------");

                Console.WriteLine("Saving Configuration...");

                // Every answer is written in this single Save, so a return taken earlier leaves
                // the file exactly as it was. The section is written in full: a save of the
                // modified values alone leaves its unchanged inner elements out under Mono.
                cfg.Save(ConfigurationSaveMode.Full);

                Console.WriteLine("Configuration Saved.");
            }
            else
            {
                Console.WriteLine("Unable to perform configuration; could not obtain a valid configuration file.");
            }

            Console.WriteLine("Press any key to complete...");
            Console.ReadKey(true);
        }

        private static void showUsage()
        {
            Console.WriteLine();
            Console.WriteLine("RalmeNex Development, Inc.");
            Console.WriteLine();
            Console.WriteLine(string.Format("Console runner for {0}.", Name));
            Console.WriteLine("There are four modes of execution: (1) help (this screen), (2) install, (3)");
            Console.WriteLine("uninstall, (4) console execution.  All flags are case-insensitive.");
            Console.WriteLine();
            Console.WriteLine("Usages:\n\n(1) {0} -h | -? | -help",
                System.IO.Path.GetFileName(
                    Assembly.GetEntryAssembly().GetName().Name));
            Console.WriteLine();
            Console.WriteLine("(2) {0} -i [-a | -m | -d] [-lsys | -lsvc | -nsvc | -user] [-cf:<configfile>]",
                System.IO.Path.GetFileName(
                    Assembly.GetEntryAssembly().GetName().Name));
            Console.WriteLine();
            Console.WriteLine("(3) {0} -u",
                System.IO.Path.GetFileName(
                    Assembly.GetEntryAssembly().GetName().Name));
            Console.WriteLine();
            Console.WriteLine("(4) {0} -c -o:<schedule offset> /\n\t[-s:<schedule stagger>] [-un]",
                System.IO.Path.GetFileName(
                    Assembly.GetEntryAssembly().GetName().Name));
            Console.WriteLine("(5) {0} -p",
                System.IO.Path.GetFileName(
                    Assembly.GetEntryAssembly().GetName().Name));
            Console.WriteLine();
            Console.WriteLine("Flags:");
            Console.WriteLine();
            Console.WriteLine("-h | -? | -help  = invokes this help screen.");
            Console.WriteLine();
            Console.WriteLine("-i | -install  =  invokes the service installer to register with the SCM.");
            Console.WriteLine();
            Console.WriteLine("  Subflags for installation:");
            Console.WriteLine("  -f | -forceIdenity =  will force the process identity to be set to RalmeNex.ATMAgent. Should only be used when installing on an ATM.");
            Console.WriteLine("  -a | -autostart  =  set the service to automatic start mode.");
            Console.WriteLine("  -m | -manualstart  =  (default) set the service to manual start mode.");
            Console.WriteLine("  -d | -disablestart  =  set the service to disabled start mode.");
            Console.WriteLine();
            Console.WriteLine("  -lsys | -localsystem = set the service to run under Local System account.");
            Console.WriteLine("  -lsvc | -localservice = set the service to run under Local Service account.");
            Console.WriteLine("  -nsvc | -localsystem = set the service to run under Network Service account.");
            Console.WriteLine("  -user = (default) set the service to run under a User account. You will be");
            Console.WriteLine("     prompted for the credentials during the installation.");
            Console.WriteLine();
            Console.WriteLine("  -cf | -configfile = provides the path to the configuration file to use.");
            Console.WriteLine();
            Console.WriteLine("-u | -uninstall  =  invokes the service installer to un-register with the SCM.");
            Console.WriteLine();
            Console.WriteLine("-c | -console  =  starts execution as a console application.");
            Console.WriteLine();
            Console.WriteLine("-p | -prompt = prompt for configuration parameters.  Can be combined with -i.");
            Console.WriteLine();
        }
    }
}
