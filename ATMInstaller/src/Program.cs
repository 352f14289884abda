/*
 * Installs, updates, uninstalls and reverts two Windows services from a console: an ATM agent and
 * an administration agent, each shipped as a zip embedded in this assembly. Main reads Args,
 * validates them and dispatches to install, uninstall or revert. Install and revert first call
 * resolvePaths, so the per-agent folders follow InstallRootPath, which the test actions point
 * elsewhere. Installing an agent stops any existing service, moves its folder aside as a
 * timestamped backup, extracts the package into a fresh folder, carries over .config files from
 * that backup, and registers and starts the service by running its own exe. Revert lists those
 * backup folders and copies a chosen one back. Messages written through writeInstallerMessage are
 * also appended to the log file.
 */
using Microsoft.Win32;
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;

namespace ATMInstaller
{

    /// <summary>
    /// All installer state lives in static fields, so the order of calls matters: InstallRootPath
    /// must be final before resolvePaths runs, and the two derived install paths stay empty until
    /// it does.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Older name of the ATM agent service. Install and uninstall remove a service registered
        /// under this name as well as one under AtmAgentServiceName, so after an update only the
        /// current name is registered.
        /// </summary>
        private static string LegacyAtmAgentServiceName = "Jaguar ATM Agent";
        private static string AtmAgentServiceName = "RalmeNex.ATMAgent";
        private static string AdminAgentServiceName = "Jaguar.Administration.Service";

        /// <summary>
        /// Main overwrites this with Args.Vendor. Install and uninstall run the vendor-specific
        /// step only when it equals the vendor constant below.
        /// </summary>
        private static string TargetVendor = "NCRv1";

        /// <summary>
        /// Root under which both agents, their backup folders and the written packages live. The
        /// test actions in Main replace it before any path is derived from it.
        /// </summary>
        private static string InstallRootPath = @"C:\Program Files\RalmeNex";
        /// <summary>
        /// Both install paths are filled by resolvePaths from InstallRootPath and stay empty until
        /// install or restoreBackupAtmAgent calls it.
        /// </summary>
        private static string AtmAgentInstallPath = "";
        private static string AdminAgentInstallPath = "";

        /// <summary>
        /// This is a constant, so it does not follow the test root and test runs still log here.
        /// Main creates the folder before the first entry because File.AppendAllText creates a
        /// missing file but not a missing folder.
        /// </summary>
        private const string LogPath = @"c:\Program Files\RalmeNex\ATMInstaller.log";

        /// <summary>
        /// Timeout for every stop and start wait. WaitForStatus throws when it elapses, which ends
        /// the run in Main's catch.
        /// </summary>
        private const double SvcActionWaitMinutes = 2;
        /// <summary>
        /// Suffix format for backup folders and packages. FFF drops trailing zeros of the fraction:
        /// a time with 550 ms ends in 55, and one at exactly 0 ms gets no fractional digits, so
        /// suffix lengths vary.
        /// </summary>
        private const string BackupFileDataFmt = "yyyyMMddHHmmssFFF";
        private const string DefaultConfigsZip = "defaultconfigs.zip";
        private const string AtmAgentInstallDir = "ATMAgent";
        private const string AdminAgentInstallDir = "AdministrationAgent";

        public const string Vendor_NCr = "NCRv1";

        private const string AtmAgentZipName = "fileserver.zip";
        private const string AtmAgentExeName = "RalmeNex.FileServerService.exe";
        /// <summary>
        /// Name of the embedded manifest resource that the package is streamed from. The zip names
        /// above are only the names given to the copy written to disk.
        /// </summary>
        private const string AtmAgentResourceName = "ATMInstaller.Packages.fileserver.zip";

        private const string AdminAgentZipName = "admin.agent.service.zip";
        /// <summary>
        /// Includes the Service subfolder, so both the exe that is run and the exe.config check in
        /// installService look inside that subfolder.
        /// </summary>
        private const string AdminAgentExeName = "Service\\RalmeNex.AdministrationService.exe";
        private const string AdminAgentResourceName = "ATMInstaller.Packages.admin.agent.service.zip";

        /// <summary>
        /// Captured once during type initialisation. writeInstallerMessage resets to this colour,
        /// not to whatever colour was set before the call.
        /// </summary>
        private static readonly ConsoleColor BaseFGColor = Console.ForegroundColor;
        /// <summary>
        /// Evaluated once, when static fields are initialised. That happens no later than Main's
        /// assignment to TargetVendor and so before Main's own console output, which is why an
        /// untouched cursor and a title equal to the exe path can mark a freshly opened console
        /// window. When this is true, Main waits for a key at the end, after success or a fatal
        /// error alike, so the window does not close before the output is read.
        /// </summary>
        private static bool StartedFromGui = 
            (
                // If any input/ output stream is redirected this is an indication this has been launched from an IDE/ Build tool
                !Console.IsOutputRedirected && !Console.IsInputRedirected && !Console.IsErrorRedirected &&
                // Also user should be interactive
                Environment.UserInteractive &&
                // Current working directory should be where the assembly is
                Environment.CurrentDirectory == Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) &&
                // No cursor movement till now
                Console.CursorTop == 0 && Console.CursorLeft == 0 &&
                // The console title should still be the exe name with location
                Console.Title == Environment.GetCommandLineArgs()[0] && Environment.GetCommandLineArgs()[0] == Assembly.GetEntryAssembly().Location
            );
        
        /// <summary>
        /// Work done before the try (creating the log folder, parsing Args and logging them) is not
        /// covered by the catch, so a failure there ends the process without the fatal-error
        /// message. Everything after it is caught: the exception message is printed in red and the
        /// full exception is written to the log.
        /// </summary>
        public static void Main(string[] args)
        {
            // create the log directory
            var logDir = Path.GetDirectoryName(LogPath);
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            var jArgs = new Args(args);
            TargetVendor = jArgs.Vendor;

            // The parsed arguments are logged before validation, so even a rejected command line
            // is recorded.
            writeLogEntry(jArgs.ToString());

            try
            {
                Console.WriteLine();
                Console.WriteLine(Resources.Msg_Introduction);
                Console.WriteLine();

                validateArgs(jArgs);

                switch (jArgs.Action)
                {
                    // The test actions only swap InstallRootPath. Service lookups, stops and
                    // unregistrations still use the same service names, so existing services with
                    // those names are affected as in a normal run.
                    case Args.ConsoleAction.TestInstall:
                        InstallRootPath = @"C:\temp\ATMInstallerTest";
                        install(jArgs);
                        break;

                    case Args.ConsoleAction.TestUninstall:
                        InstallRootPath = @"C:\temp\ATMInstallerTest";
                        uninstall(jArgs);
                        break;

                    // Prints the assembly's title attribute; a build without one gets the
                    // bad-assembly error instead.
                    case Args.ConsoleAction.Version:
                        var asm = Assembly.GetExecutingAssembly();
                        var asmattrs = asm.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);

                        if (asmattrs.Length > 0)
                        {
                            var asmtitle = (AssemblyTitleAttribute)asmattrs[0];
                            Console.WriteLine(asmtitle.Title);
                        }
                        else
                        {
                            writeInstallerMessage(ATMInstaller.Resources.Msg_BadInstallAssembly, true, false, false);
                        }
                        break;

                    case Args.ConsoleAction.Help:
                        showUsage();
                        break;

                    case Args.ConsoleAction.Uninstall:
                        uninstall(jArgs);
                        break;

                    case Args.ConsoleAction.Install:
                        install(jArgs);
                        break;

                    case Args.ConsoleAction.Revert:
                        revert(jArgs);
                        break;

                    // args is passed as the params array itself, so {0} in the message takes the
                    // first argument, {1} the second, and so on.
                    default:
                        writeInstallerMessage(ATMInstaller.Resources.Msg_UnknownInput, false, true, false, args);
                        Console.WriteLine();
                        showUsage();
                        break;
                }

                Console.WriteLine();
            }
            catch (Exception ex)
            {
                // Only the message is shown on screen; writeErrorEntry puts the stack trace and
                // inner exceptions in the log.
                writeInstallerMessage(ATMInstaller.Resources.Msg_FatalError, true, false, true, ex.Message);
                writeInstallerMessage(ATMInstaller.Resources.Msg_RefErrorLog, true, false, false, LogPath);
                writeErrorEntry(ex);
            }

            if (StartedFromGui)
            {
                // This will ensure that if the app has been run as a GUI both the earlier output messages and this one are seen in a console which will be displayed
                writePrompt(Resources.Msg_UserAck);
                Console.ReadKey(true);
            }
        }

        /// <summary>
        /// Only Install and Revert are checked, and only for a flag given with no value. The
        /// FileNotFoundException then carries an empty path and is reported by Main's catch.
        /// Whether a named file exists is checked later, in getNormalizedConfigFileParam.
        /// </summary>
        private static void validateArgs(Args a)
        {
            if(a.Action == Args.ConsoleAction.Install || a.Action == Args.ConsoleAction.Revert)
            {
                if(a.FileServerConfigFileSupplied && string.IsNullOrEmpty(a.SuppliedFileServerConfigFile))
                {
                    var msg = string.Format(Resources.Msg_SpecifiedConfigFileNotFound, "-cf", string.Empty);
                    throw new FileNotFoundException(msg);
                }
                if(a.AdminServiceConfigFileSupplied && string.IsNullOrEmpty(a.SuppliedAdminServiceConfigFile))
                {
                    var msg = string.Format(Resources.Msg_SpecifiedConfigFileNotFound, "-ascf", string.Empty);
                    throw new FileNotFoundException(msg);
                }
                if(a.AdminHostedServicesConfigFileSupplied && string.IsNullOrEmpty(a.SuppliedAdminHostedServicesConfigFile))
                {
                    var msg = string.Format(Resources.Msg_SpecifiedConfigFileNotFound, "-ahscf", string.Empty);
                    throw new FileNotFoundException(msg);
                }
            }
        }

        /// <summary>
        /// Both overloads prefix a round-trip ("o") timestamp. The second runs string.Format, so
        /// its placeholders must match data and any literal brace in the format must be doubled.
        /// </summary>
        private static void writeLogEntry(string entry)
        {
            File.AppendAllText(LogPath, $"{DateTime.Now.ToString("o")} : {entry}{Environment.NewLine}");
        }

        private static void writeLogEntry(string format, params string[] data)
        {
            File.AppendAllText(LogPath, $"{DateTime.Now.ToString("o")} : {string.Format(format, data)}{Environment.NewLine}");
        }

        /// <summary>
        /// Must run after InstallRootPath is final. install and restoreBackupAtmAgent call it
        /// first, while uninstall and getBackups work from InstallRootPath directly and need no
        /// derived path.
        /// </summary>
        private static void resolvePaths()
        {
            ATMInstaller.Program.AtmAgentInstallPath = Path.Combine(ATMInstaller.Program.InstallRootPath, Program.AtmAgentInstallDir);
            ATMInstaller.Program.AdminAgentInstallPath = Path.Combine(ATMInstaller.Program.InstallRootPath, Program.AdminAgentInstallDir);
            writeLogEntry("Paths resolved - ATMAgent: [{0}], AdminAgent: [{1}]", ATMInstaller.Program.AtmAgentInstallPath, ATMInstaller.Program.AdminAgentInstallPath);
        }

        /// <summary>
        /// Lists the backup folders numbered from 1 and reads a choice until it is valid. An empty
        /// line, or end of input where ReadLine returns null, aborts. Anything that is not a whole
        /// number between 1 and the count asks again. With three backups, "4", "0", "-1" or "x" ask
        /// again, and "2" restores backups[1].
        /// </summary>
        private static void revert(Args a)
        {
            // identify the backups to revert from

            List<DirectoryInfo> backups = getBackups();

            if (backups.Count == 0)
            {
                Console.WriteLine(Resources.Msg_NoBackupsToRevert);
                return;
            }

            // show the list of backups to the user & prompt the user to choose
            var i = 1;
            foreach(var d in backups)
            {
                Console.WriteLine(Resources.Menu_RevertChoice, i++, d.Name);
            }
            Console.WriteLine();

            var chosen = false;
            var choice = -1;
            while (!chosen)
            {
                Console.Write(Resources.Msg_ChooseBackupToRevert);
                var x = Console.ReadLine();

                if(string.IsNullOrEmpty(x))
                {
                    choice = -1;
                    chosen = true;
                    continue;
                }

                // validate the entered value
                chosen = Int32.TryParse(x, out choice);
                // TryParse sets choice to 0 on failure, so resetting chosen is what keeps the loop
                // going. Choice -1 can only come from the empty-line branch, because a typed -1
                // fails the range check.
                if (!chosen || choice < 1 || choice > backups.Count)
                {
                    chosen = false;
                    Console.WriteLine(Resources.Msg_InvalidBackupChoice, backups.Count);
                }
            }

            if(choice == -1)
            {
                Console.WriteLine(Resources.Msg_RevertAborted);
                return;
            }

            restoreBackupAtmAgent(backups[choice-1], a);
        }

        /// <summary>
        /// Stops and unregisters the current ATM agent without deleting files, moves its folder
        /// aside as a new backup, copies the chosen backup into the live folder, then re-registers
        /// and starts it. The chosen backup is copied, not moved, so it stays in the list for later
        /// reverts, and the replaced install becomes one more entry.
        /// </summary>
        private static void restoreBackupAtmAgent(DirectoryInfo backup, Args a)
        {
            resolvePaths();

            // With PromptSteps each pause accepts Y, N or Enter, but its action only prints "ok.",
            // so answering N does not skip the step that follows.
            if (a.PromptSteps)
            {
                promptAction("Uninstalling service. Hit any key to continue...", () =>
                {
                    writeInstallerMessage("ok.");
                });
            }
            // doCleanup is false, so the folders stay in place for the backup step. If no service
            // is registered, this only prints a warning.
            uninstallService(AtmAgentServiceName, AtmAgentInstallPath, string.Empty, string.Empty, false);

            if (a.PromptSteps)
            {
                promptAction("Backing up installed service. Hit any key to continue...", () =>
                {
                    writeInstallerMessage("ok.");
                });
            }
            var backupFolderName = string.Empty;
            // Tries three times, one second apart. It also returns true when no live folder
            // exists, in which case nothing is moved.
            var success = backUpServiceDirectory(AtmAgentInstallPath, 3, ref backupFolderName);

            var doRestore = false;
            // The user is asked only when the move failed and the live folder is still there.
            // Otherwise the copy goes ahead, including when the folder is simply absent.
            if (!success && Directory.Exists(AtmAgentInstallPath))
            {
                // the current production folder exists and we failed to back it up
                // need to prompt the user to proceed with overwriting the folder with the backup
                promptAction(Resources.Prompt_RestoreOverFailedBackup, () =>
                {
                    doRestore = true;
                });
            }
            else
            {
                doRestore = true;
            }

            if (doRestore)
            {
                if (a.PromptSteps)
                {
                    promptAction("Copying backup into production. Hit any key to continue...", () =>
                    {
                        writeInstallerMessage("ok.");
                    });
                }
                // Copies the backup's contents into the live folder path, creating the folder when
                // the move above took it away.
                FileSystem.CopyDirectory(backup.FullName, AtmAgentInstallPath);

                // we may only need to re-register the service at this point as there shouldn't
                // have been any changes to the config files or folder structure between when
                // the backup was created and when the revert was performed
                var svcConfigFileParam = string.Empty;
                // -cf is honoured here as it is on install; the administration flags play no part
                // in revert.
                if (a.FileServerConfigFileSupplied) svcConfigFileParam = getNormalizedConfigFileParam("-cf", a.SuppliedFileServerConfigFile);

                var exeFileName = Path.Combine(AtmAgentInstallPath, AtmAgentExeName);
                writeInstallerMessage(Resources.Msg_InstallingService, false, false, true, AtmAgentServiceName);

                if (a.PromptSteps)
                {
                    promptAction("Hit any key to continue...", () =>
                    {
                        writeInstallerMessage("ok.");
                    });
                }

                // With Provision set and -cf:x supplied this gives -i -a -p "-cf:<full path of x>",
                // as install passes it; empty parts only leave extra spaces.
                var svcInstallFlags = $"-i -a {(a.Provision ? "-p" : string.Empty)} {svcConfigFileParam}";

                // Registers the restored exe with the same flags install uses; runProcess waits
                // for it to finish.
                runProcess(exeFileName, svcInstallFlags);

                var restoredAtmSvc = getInstalledService(AtmAgentServiceName, false);

                if (a.PromptSteps)
                {
                    promptAction("Hit any key to continue...", () =>
                    {
                        writeInstallerMessage("ok.");
                    });
                }

                // Status comes from the lookup taken just after registration. A service in any
                // state other than Stopped, including one already running, gets the not-installed
                // message.
                if (restoredAtmSvc != null && restoredAtmSvc.Status == ServiceControllerStatus.Stopped)
                {
                    writeInstallerMessage(Resources.Msg_StartingService, false, false, true, AtmAgentServiceName);
                    if (a.PromptSteps)
                    {
                        promptAction("Hit any key to continue...", () =>
                        {
                            writeInstallerMessage("ok.");
                        });
                    }
                    restoredAtmSvc.Start();
                    // On timeout this throws before the running message, and Main's catch reports
                    // it.
                    restoredAtmSvc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(SvcActionWaitMinutes));
                    writeInstallerMessage(Resources.Msg_ServiceRunning, AtmAgentServiceName, AtmAgentInstallPath);
                }
                else
                {
                    writeInstallerMessage(Resources.Msg_ServiceNotInstalled, true, false, true, AtmAgentServiceName);
                }
            }
            else
            {
                writeInstallerMessage(Resources.Msg_RevertAborted);
            }
        }

        /// <summary>
        /// Returns every folder under InstallRootPath whose name starts with the ATM agent folder
        /// name, except the live folder itself. backUpServiceDirectory names backups by appending a
        /// timestamp, so they match the pattern; any other folder starting with that name counts
        /// too. DirectoryInfo.GetDirectories throws if InstallRootPath does not exist, and Main
        /// reports that as a fatal error.
        /// </summary>
        private static List<DirectoryInfo> getBackups()
        {
            var rootFolder = new DirectoryInfo(InstallRootPath);
            var currentFolders = rootFolder.GetDirectories($"{AtmAgentInstallDir}*");
            var backupFolders = new List<DirectoryInfo>();

            // Shortcut for the no-backup cases; the loop below would give the same empty list.
            if (currentFolders.Length < 1 || (currentFolders.Length == 1 && currentFolders[0].Name == AtmAgentInstallDir)) return backupFolders;

            // go through the current folders
            for (var i = 0; i < currentFolders.Length; i++)
            {
                // the backups will have datetime suffix, e.g. some name like this: ATMAgent20221021073443550
                // so we only want to include the directory if it is not the directory of the actual current ATM Agent
                var curName = currentFolders[i].Name;
                if (curName != AtmAgentInstallDir)
                {
                    backupFolders.Add(currentFolders[i]);
                }
            }

            return backupFolders;
        }

        /// <summary>
        /// Handles vendor setup, then the ATM agent, then the administration agent. Each step
        /// chooses an install or update prompt by checking whether the service is registered. An
        /// update first unregisters the old service, so installService finds no service and
        /// registers the new exe. The legacy name only affects the ATM agent step.
        /// </summary>
        private static void install(Args a)
        {
            resolvePaths();

            switch(ATMInstaller.Program.TargetVendor)
            {
                case Vendor_NCr:
                    doNcrSetup();
                    break;
            }

            string action = ATMInstaller.Resources.Prompt_AtmAgentInstall;
            // The current name is checked first. If both names are registered, the warning names
            // only the current one, but both are removed below.
            if(serviceExists(AtmAgentServiceName))
            {
                writeInstallerMessage(Resources.Msg_ServiceAlreadyInstalled, false, true, false, AtmAgentServiceName);
                action = ATMInstaller.Resources.Prompt_AtmAgentUpdate;
            }
            else if(serviceExists(LegacyAtmAgentServiceName))
            {
                writeInstallerMessage(Resources.Msg_ServiceAlreadyInstalled, false, true, false, LegacyAtmAgentServiceName);
                action = ATMInstaller.Resources.Prompt_AtmAgentUpdate;
            }

            writeLogEntry("Executing Action [{0}]", action);

            if(a.SilentInstall)
            {
                // The update decision compares the chosen prompt string with the update resource,
                // so the install and update prompt resources must differ.
                if(action == Resources.Prompt_AtmAgentUpdate)
                {
                    writeLogEntry("User opted to update {0} service, uninstalling old version now.", AtmAgentServiceName);
                    // Both names are uninstalled whichever one was found; the absent one only
                    // prints a not-installed warning. doCleanup is false, so installService can
                    // still move the old folder aside as a backup.
                    uninstallService(LegacyAtmAgentServiceName, AtmAgentInstallPath, string.Empty, string.Empty, false);
                    uninstallService(AtmAgentServiceName, AtmAgentInstallPath, string.Empty, string.Empty, false);
                }

                var configFileParam = string.Empty;
                if(a.FileServerConfigFileSupplied)
                {
                    configFileParam = getNormalizedConfigFileParam("-cf", a.SuppliedFileServerConfigFile);
                }

                // Silent mode installs the ATM agent without asking, using the same arguments as
                // the prompted branch below.
                installService(AtmAgentServiceName,
                               AtmAgentInstallPath,
                               AtmAgentZipName,
                               AtmAgentExeName,
                               AtmAgentResourceName,
                               a.Provision,
                               configFileParam);
            }
            else
            {
                promptAction(action, () =>
                {
                    if (action == ATMInstaller.Resources.Prompt_AtmAgentUpdate)
                    {
                        writeLogEntry("User opted to update {0} service, uninstalling old version now.", AtmAgentServiceName);
                        uninstallService(LegacyAtmAgentServiceName, AtmAgentInstallPath, string.Empty, string.Empty, false);
                        uninstallService(AtmAgentServiceName, AtmAgentInstallPath, string.Empty, string.Empty, false);
                    }

                    var configFileParam = string.Empty;
                    if (a.FileServerConfigFileSupplied)
                    {
                        configFileParam = getNormalizedConfigFileParam("-cf", a.SuppliedFileServerConfigFile);
                    }

                    installService(AtmAgentServiceName, 
                                   AtmAgentInstallPath, 
                                   AtmAgentZipName, 
                                   AtmAgentExeName,
                                   AtmAgentResourceName, 
                                   a.Provision,
                                   configFileParam);
                });
            }
            Console.WriteLine();

            action = ATMInstaller.Resources.Prompt_AdminAgentInstall;
            if (serviceExists(AdminAgentServiceName))
            {
                writeInstallerMessage(Resources.Msg_ServiceAlreadyInstalled, false, true, false, AdminAgentServiceName);
                action = ATMInstaller.Resources.Prompt_AdminAgentUpdate;
            }

            writeLogEntry("Executing Action [{0}]", action);

            // The administration agent is handled only in the prompted branch. With SilentInstall
            // set, nothing runs for it beyond the log entry above.
            if(!a.SilentInstall)
            {
                promptAction(action, () =>
                {
                    if (action == ATMInstaller.Resources.Prompt_AdminAgentUpdate)
                    {
                        writeLogEntry("User opted to update {0} service, uninstalling old version now.", AdminAgentServiceName);
                        uninstallService(AdminAgentServiceName, AdminAgentInstallPath, string.Empty, string.Empty, false);
                    }

                    var fileServerConfigFileParam = string.Empty;
                    var hostedSvcsConfigFileParam = string.Empty;
                    if (a.AdminServiceConfigFileSupplied)
                    {
                        // The installer's -ascf and -ahscf options reach the service as -scf and
                        // -hscf.
                        fileServerConfigFileParam = getNormalizedConfigFileParam("-scf", a.SuppliedAdminServiceConfigFile);
                    }
                    if(a.AdminHostedServicesConfigFileSupplied)
                    {
                        hostedSvcsConfigFileParam = getNormalizedConfigFileParam("-hscf", a.SuppliedAdminHostedServicesConfigFile);
                    }

                    // Provisioning is always on here, and the config restore looks in the backup's
                    // Service subfolder, where the exe and its config live. With both files
                    // supplied the extra flags read "-scf:<path>" "-hscf:<path>"; with neither
                    // they are a single space.
                    installService(AdminAgentServiceName,
                                   AdminAgentInstallPath,
                                   AdminAgentZipName,
                                   AdminAgentExeName,
                                   AdminAgentResourceName,
                                   true,
                                   $"{fileServerConfigFileParam} {hostedSvcsConfigFileParam}",
                                   "Service");
                });
            }
            Console.WriteLine();

            writeInstallerMessage(Resources.Msg_InstallComplete);
        }

        /// <summary>
        /// Resolves a relative name against the current directory, checks that the file exists, and
        /// quotes the whole flag:path pair so a path with spaces stays one argument. For flag -cf
        /// and fs.config run from C:\x, the result is "-cf:C:\x\fs.config" including the quotes. A
        /// missing file throws, naming the flag and the full path.
        /// </summary>
        private static string getNormalizedConfigFileParam(string flag, string fileName)
        {
            var fullPath = Path.GetFullPath(fileName);
            if (File.Exists(fullPath))
            {
                return $"\"{flag}:{fullPath}\"";
            }
            else
            {
                throw new FileNotFoundException(string.Format(Resources.Msg_SpecifiedConfigFileNotFound, flag, fullPath));
            }
        }

        /// <summary>
        /// Looks the service up without stopping it, so this check has no side effects.
        /// </summary>
        private static bool serviceExists(string serviceName)
        {
            var svc = getInstalledService(serviceName, false);
            return svc != null;
        }

        /// <summary>
        /// Does not call resolvePaths, because cleanup works from InstallRootPath with name
        /// patterns. For each agent the service is stopped and unregistered. Then every folder
        /// starting with the agent's folder name (the live install and all backups) and every
        /// package file starting with the zip's base name (including timestamped copies) is
        /// deleted. Cleanup runs only for a name found registered.
        /// </summary>
        private static void uninstall(Args a)
        {
            Console.WriteLine();

            switch (ATMInstaller.Program.TargetVendor)
            {
                case Vendor_NCr:
                    doNcrCleanup();
                    break;
            }

            if(a.SilentInstall)
            {
                var fileServerArchiveBaseName = Path.GetFileNameWithoutExtension(AtmAgentZipName);
                // With fileserver.zip the patterns are ATMAgent* and fileserver*.zip. The legacy
                // name runs first, so when both names are registered the first pass already
                // removes the folders.
                uninstallService(LegacyAtmAgentServiceName, InstallRootPath, $"{AtmAgentInstallDir}*", $"{fileServerArchiveBaseName}*.zip", true);
                uninstallService(AtmAgentServiceName, InstallRootPath, $"{AtmAgentInstallDir}*", $"{fileServerArchiveBaseName}*.zip", true);
            } 
            else
            {
                promptAction(ATMInstaller.Resources.Prompt_AtmAgentUninstall, () =>
                {
                    var fileServerArchiveBaseName = Path.GetFileNameWithoutExtension(AtmAgentZipName);
                    uninstallService(LegacyAtmAgentServiceName, InstallRootPath, $"{AtmAgentInstallDir}*", $"{fileServerArchiveBaseName}*.zip", true);
                    uninstallService(AtmAgentServiceName, InstallRootPath, $"{AtmAgentInstallDir}*", $"{fileServerArchiveBaseName}*.zip", true);
                });
            }

            Console.WriteLine();

            if(a.SilentInstall)
            {
                var adminAgentArchBaseName = Path.GetFileNameWithoutExtension(AdminAgentZipName);
                uninstallService(AdminAgentServiceName, InstallRootPath, $"{AdminAgentInstallDir}*", $"{adminAgentArchBaseName}*.zip", true);
            }
            else
            {
                promptAction(ATMInstaller.Resources.Prompt_AdminAgentUninstall, () =>
                {
                    var adminAgentArchBaseName = Path.GetFileNameWithoutExtension(AdminAgentZipName);
                    uninstallService(AdminAgentServiceName, InstallRootPath, $"{AdminAgentInstallDir}*", $"{adminAgentArchBaseName}*.zip", true);
                });
            }

            Console.WriteLine();

            writeInstallerMessage(ATMInstaller.Resources.Msg_InstallComplete);


            // The log is deleted last. The removal message is logged just before, so it goes with
            // the file. In prompted mode the log is kept unless the user answers Y.
            if (a.SilentInstall)
            {
                writeInstallerMessage(ATMInstaller.Resources.Msg_RemovingErrorLog, false, false, true);
                File.Delete(LogPath);
            }
            else
            {
                promptAction(ATMInstaller.Resources.Prompt_UninstallErrorLog, () =>
                {
                    writeInstallerMessage(ATMInstaller.Resources.Msg_RemovingErrorLog, false, false, true);
                    File.Delete(LogPath);
                });
            }
        }

        /// <summary>
        /// Prints the question once, then reads keys without echo until Y, N or Enter. Y echoes Y
        /// and runs action once before the loop ends; N or Enter echo N and skip it; any other key
        /// is swallowed with no new prompt. key starts as NoName, so at least one key is always
        /// read. Exceptions from action propagate to the caller.
        /// </summary>
        private static void promptAction(string question, Action action)
        {
            var key = ConsoleKey.NoName;
            writePrompt("{0} Y/[N]: ", question);
            while (userInputInvalid(key))
            {
                key = Console.ReadKey(true).Key;

                if (key == ConsoleKey.Y)
                {
                    Console.WriteLine("Y");
                    action();
                }
                else if(key == ConsoleKey.N || key == ConsoleKey.Enter)
                {
                    Console.WriteLine("N");
                }
                else
                {
                    // invalid, but we just want another prompt/ consume when invalid, not error so need nothing else here
                }
            }
        }

        /// <summary>
        /// Prints the usage line with the entry assembly's name, then one tab-indented help
        /// resource per option.
        /// </summary>
        private static void showUsage()
        {
            Console.WriteLine(ATMInstaller.Resources.Opt_PlainUsage, Assembly.GetEntryAssembly().GetName().Name);
            Console.WriteLine();
            Console.WriteLine("\t{0}", Resources.Opt_VersionHelp);
            Console.WriteLine("\t{0}", Resources.Opt_HelpHelp);
            Console.WriteLine("\t{0}", Resources.Opt_InstallHelp);
            Console.WriteLine("\t{0}", Resources.Opt_UninstallHelp);
            Console.WriteLine("\t{0}", Resources.Opt_FileServerConfigFile_Help);
            Console.WriteLine("\t{0}", Resources.Opt_AdminServiceConfigFile_Help);
            Console.WriteLine("\t{0}", Resources.Opt_AdminHostedServicesConfigFile_Help);
            Console.WriteLine("\t{0}", Resources.Opt_PromptHelp);
            Console.WriteLine("\t{0}", Resources.Opt_RestoreHelp);
        }

        /// <summary>
        /// True for every key except Y, N and Enter, which keeps promptAction reading.
        /// </summary>
        private static bool userInputInvalid(ConsoleKey key)
        {
            return key != ConsoleKey.Y && key != ConsoleKey.N && key != ConsoleKey.Enter;
        }

        /// <summary>
        /// Makes sure the upload folder exists and grants the named account or group read, write,
        /// append, execute, delete and attribute rights on it, inherited by subfolders and files.
        /// If the name cannot be translated to a SID, the exception goes to the log, the folder
        /// keeps its existing rules, a message points to the log, and install continues.
        /// </summary>
        private static void doNcrSetup()
        {
            writeInstallerMessage(ATMInstaller.Resources.Msg_NcrSetup);
            Console.WriteLine();

            var ncrDownloadPath = @"c:\Upload";
            if(!Directory.Exists(ncrDownloadPath))
            {
                writeLogEntry("[{0}] does not exist, creating it.", ncrDownloadPath);
                Directory.CreateDirectory(ncrDownloadPath);
            }
            // Reads the folder's current rules, so the new rule is added to them rather than
            // replacing them.
            var uploadPermissions = Directory.GetAccessControl(ncrDownloadPath);
            var everyone = new NTAccount("SSTAuto");
            SecurityIdentifier sid = null;
            try
            {
                writeLogEntry("The SSTAuto group does not exist, creating it.");
                sid = (SecurityIdentifier)everyone.Translate(typeof(SecurityIdentifier));
            }
            catch (Exception x)
            {
                writeErrorEntry(x);
            }
            if(sid != null)
            {
                writeLogEntry("Setting file system rights for the SSTAuto group on [{0}].", ncrDownloadPath);
                // ContainerInherit with ObjectInherit and PropagationFlags.None applies the rule
                // to the folder itself and to everything created below it. The rights to change
                // permissions or take ownership are not included.
                uploadPermissions.AddAccessRule(new FileSystemAccessRule(sid,
                                                                         FileSystemRights.ReadData |
                                                                         FileSystemRights.WriteData |
                                                                         FileSystemRights.AppendData | 
                                                                         FileSystemRights.ReadExtendedAttributes |
                                                                         FileSystemRights.WriteExtendedAttributes |
                                                                         FileSystemRights.ExecuteFile |
                                                                         FileSystemRights.ReadAttributes |
                                                                         FileSystemRights.WriteAttributes |
                                                                         FileSystemRights.Delete |
                                                                         FileSystemRights.ReadPermissions | 
                                                                         FileSystemRights.Synchronize, 
                                                                         InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, 
                                                                         PropagationFlags.None, 
                                                                         AccessControlType.Allow));
                // AddAccessRule changes only the in-memory security object; nothing changes on
                // disk until SetAccessControl writes it back.
                Directory.SetAccessControl(ncrDownloadPath, uploadPermissions);
            }
            else
            {
                Console.WriteLine(ATMInstaller.Resources.Msg_NcrGroupMissing);
                Console.WriteLine(ATMInstaller.Resources.Msg_RefErrorLog, LogPath);
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Prints the vendor cleanup message only; nothing on disk is changed.
        /// </summary>
        private static void doNcrCleanup()
        {
            writeInstallerMessage(ATMInstaller.Resources.Msg_NcrCleanup);
            Console.WriteLine();
        }

        /// <summary>
        /// Stops the service if it is running and unregisters it by running, with -u, the exe
        /// recorded in the registry. When doCleanup is set it then deletes matching folders
        /// recursively and matching files directly under rootPath. If the service is not
        /// registered, cleanup is switched off, so that agent's files stay in place.
        /// </summary>
        private static void uninstallService(string serviceName, string rootPath, string dirFilter, string fileFilter, bool doCleanup)
        {
            writeInstallerMessage(ATMInstaller.Resources.Msg_UninstallingService, serviceName);

            var currentSvc = getInstalledService(serviceName, true);

            if (currentSvc == null)
            {
                writeInstallerMessage(Resources.Msg_ServiceNotInstalled, false, true, true, serviceName);
                doCleanup = false;
            }
            else 
            {
                var serviceExePath = getServiceExePath(serviceName);
                // runProcess waits for the exe to exit and ignores its exit code. If the path does
                // not exist nothing runs, and the message below is printed either way.
                ATMInstaller.Program.runProcess(serviceExePath, "-u");
                writeInstallerMessage(ATMInstaller.Resources.Msg_ServiceUnregistered, serviceName);
            }

            if(doCleanup)
            {
                var verRootPath = new DirectoryInfo(rootPath);
                
                foreach (var svcDir in verRootPath.EnumerateDirectories(dirFilter))
                {
                    // Delete(true) removes the folder together with all its contents.
                    svcDir.Delete(true);
                    writeInstallerMessage(ATMInstaller.Resources.Msg_InstanceRemoved, serviceName, svcDir.FullName);
                }

                foreach(var svcPackage in verRootPath.GetFiles(fileFilter))
                {
                    svcPackage.Delete();
                }
            }
        }

        /// <summary>
        /// Runs in this order: stop any running service, move the install folder aside (up to three
        /// tries), recreate it empty, write the embedded package beside it, extract, copy .config
        /// files back from the backup when it came from the current agent, register when no service
        /// is registered, then start. If every move attempt fails, nothing is extracted and the
        /// abort message is shown; a service stopped at the start is not restarted.
        /// </summary>
        private static void installService(string serviceName, 
                                           string installPath, 
                                           string svcZipName, 
                                           string exeName,
                                           string resourceName,
                                           bool provision,
                                           string additionalInstallFlags = "",
                                           string defaultConfigsRelativePath = ".")
        {
            var currentSvc = getInstalledService(serviceName, true);

            var backUpFolderPath = string.Empty;
            // Moving the old folder away leaves installPath empty for ZipFile.ExtractToDirectory,
            // which throws when a file it would write already exists.
            if (ATMInstaller.Program.backUpServiceDirectory(installPath, 3, ref backUpFolderPath))
            {
                if (!Directory.Exists(installPath))
                {
                    Directory.CreateDirectory(installPath);
                }

                // The package is written beside the install folder, not inside it: for
                // ...\RalmeNex\ATMAgent it goes to ...\RalmeNex\fileserver.zip. Any earlier copy
                // is renamed first so FileMode.Create does not overwrite it.
                var localPackagePath = Path.Combine(installPath, Path.Combine("..", svcZipName));
                ATMInstaller.Program.backupFile(localPackagePath);

                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                using (var archive = new FileStream(localPackagePath, FileMode.Create))
                {
                    stream.CopyTo(archive);
                    archive.Flush();

                    stream.Close();
                }

                if(currentSvc != null)
                    writeInstallerMessage(Resources.Msg_UpdatingService, false, false, true, serviceName);
                // Extracts into the freshly created, empty folder; the update message above shows
                // only when a service was found at the start.
                ZipFile.ExtractToDirectory(localPackagePath, installPath);

                // if backUpFolderPath is not blank then it means that there was an existing
                // install of the service, and so we may take the config files from it and place them into the
                // new install folder
                if (!string.IsNullOrEmpty(backUpFolderPath))
                {
                    // Only restore the config files when the backup holds the current agent, recognised by its
                    // exe's config file (RalmeNex.FileServerService.exe.config, Service\RalmeNex.AdministrationService.exe.config);
                    // an older agent's config is not carried over.
                    var installedNewAgent = File.Exists(System.IO.Path.Combine(backUpFolderPath, exeName + ".config"));
                    if (installedNewAgent)
                    {
                        writeInstallerMessage("Restoring config files from backup...");

                        // copy all of the config files from the backup's config folder
                        foreach (var configFile in System.IO.Directory.GetFiles(System.IO.Path.Combine(backUpFolderPath, defaultConfigsRelativePath), "*.config"))
                        {
                            // Overwrite is true: the installed config replaces the package's copy of it
                            // (the admin agent's package holds its exe's config, the ATM agent's none).
                            System.IO.File.Copy(configFile, System.IO.Path.Combine(installPath, defaultConfigsRelativePath, System.IO.Path.GetFileName(configFile)), true);
                        }
                        
                    }
                    else
                    {
                        writeInstallerMessage("Upgrading from old version so not restoring config files from backup...");
                    }
                }

                var exeFileName = Path.Combine(installPath, exeName);

                // currentSvc is null both on a first install and after the caller's update step
                // has unregistered the old service, so registration runs in both cases; a service
                // still registered here keeps its registration. With provision true and flags
                // "-cf:C:\x\fs.config", the command line is -i -a -p "-cf:C:\x\fs.config".
                if (currentSvc == null)
                {
                    writeInstallerMessage(Resources.Msg_InstallingService, false, false, true, serviceName);
                    var svcInstallParams = $"-i -a {(provision ? "-p" : string.Empty)} {additionalInstallFlags}";
                    writeInstallerMessage(Resources.Msg_ServiceParams, svcInstallParams);
                    runProcess(exeFileName, svcInstallParams);
                    // get the currentSvc reference again
                    currentSvc = getInstalledService(serviceName, false);
                }

                // For a service stopped at the start, WaitForStatus refreshed Status, so it reads
                // Stopped and the service is started again. Any other state, or no service, gets
                // the not-installed message.
                if (currentSvc != null && currentSvc.Status == ServiceControllerStatus.Stopped)
                {
                    writeInstallerMessage(Resources.Msg_StartingService, false, false, true, serviceName);
                    currentSvc.Start();
                    currentSvc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(SvcActionWaitMinutes));
                    writeInstallerMessage(Resources.Msg_ServiceRunning, serviceName, installPath);
                }
                else
                {
                    writeInstallerMessage(Resources.Msg_ServiceNotInstalled, true, false, true, serviceName);
                }
            }
            else
            {
                writeInstallerMessage(Resources.Msg_ServiceInstallAborted, true, false, true, serviceName);
            }
        }

        /// <summary>
        /// Writes in dark grey without a newline and restores the colour found on entry. Unlike
        /// writeInstallerMessage, it does not log.
        /// </summary>
        private static void writePrompt(string format, params string[] inputs)
        {
            var c = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.Write(format, inputs);
            Console.ForegroundColor = c;
        }

        private static void writeInstallerMessage(string message)
        {
            writeInstallerMessage(message, false, false, false);
        }

        private static void writeInstallerMessage(string format, params string[] inputs)
        {
            writeInstallerMessage(format, false, false, false, inputs);
        }

        /// <summary>
        /// Colour precedence is error, then warning, then green. The same format and inputs are
        /// then logged, so a format with placeholders needs matching inputs for both the console
        /// and the log.
        /// </summary>
        private static void writeInstallerMessage(string format, bool error, bool warn, bool lineBefore, params string[] inputs)
        {
            if (lineBefore)
                Console.WriteLine();

            if (error)
                Console.ForegroundColor = ConsoleColor.Red;
            else if (warn)
                Console.ForegroundColor = ConsoleColor.Yellow;
            else
                Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(format, inputs);
            Console.ForegroundColor = BaseFGColor;

            writeLogEntry(format, inputs);
        }

        /// <summary>
        /// Renames an existing file by inserting an underscore and a timestamp before the
        /// extension, so fileserver.zip becomes fileserver_&lt;timestamp&gt;.zip in the same
        /// folder; a missing file is left alone. The new name still matches fileserver*.zip, so
        /// uninstall removes these copies.
        /// </summary>
        private static void backupFile(string fileName)
        {
            var fileInfo = new FileInfo(fileName);
            if (fileInfo.Exists)
            {
                var fileBaseName = Path.GetFileNameWithoutExtension(fileName);
                var fileDirName = Path.GetDirectoryName(fileName);
                fileBaseName = $"{fileBaseName}_{DateTime.Now.ToString(BackupFileDataFmt)}{fileInfo.Extension}";
                fileInfo.MoveTo(Path.Combine(fileDirName, fileBaseName));
            }
        }

        /// <summary>
        /// Renames servicePath to servicePath plus a timestamp, with no separator, under the same
        /// parent, and returns true. A missing folder also counts as success and leaves backupPath
        /// unchanged, which installService uses to recognise a fresh install. Each failure is
        /// logged and retried after one second with a new timestamp; with retriesBeforeFail 3 the
        /// move is tried three times. backupPath is set before the move, so after a failed try it
        /// holds the attempted name.
        /// </summary>
        private static bool backUpServiceDirectory(string servicePath, int retriesBeforeFail, ref string backupPath)
        {
            var success = false;
            var attempts = 0;
            while (attempts < retriesBeforeFail)
            {
                success = false;
                try
                {
                    if (Directory.Exists(servicePath))
                    {
                        writeInstallerMessage(Resources.Msg_BackingUp, false, false, true, servicePath);
                        backupPath = servicePath + DateTime.Now.ToString(BackupFileDataFmt);
                        Directory.Move(servicePath, backupPath);
                        success = true;
                        break;
                    }
                    else
                    {
                        success = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    attempts += 1;
                    writeInstallerMessage(ATMInstaller.Resources.Msg_BackupFailed, true, false, true, attempts.ToString(), ex.Message);
                    writeErrorEntry(ex);
                    Thread.Sleep(1000);
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Writes the full exception, including stack trace and inner exceptions, with its own
        /// timestamp layout and a blank line after. Unlike writeInstallerMessage, it prints nothing
        /// to the console.
        /// </summary>
        private static void writeErrorEntry(Exception e)
        {
            File.AppendAllText(LogPath, $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")}  {e.ToString()}\n\n");
        }

        /// <summary>
        /// Finds a service by exact, case-sensitive ServiceName among the installed services and
        /// returns null when none matches. With stopIfRunning it stops only a Running service and
        /// waits up to SvcActionWaitMinutes, throwing on timeout; a service that is pending start
        /// or stop is returned as it is.
        /// </summary>
        private static ServiceController getInstalledService(string svcName, bool stopIfRunning)
        {
            var svcLookup = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == svcName);

            if (svcLookup != null)
            {
                if (stopIfRunning && svcLookup.Status == ServiceControllerStatus.Running)
                {
                    svcLookup.Stop();
                    svcLookup.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(SvcActionWaitMinutes));
                    writeInstallerMessage(ATMInstaller.Resources.Msg_ServiceStopped, svcName);
                }
            }

            return svcLookup;
        }

        /// <summary>
        /// Starts the exe from its own folder in a visible window and blocks until it exits. The
        /// exit code is not read and a missing file is skipped without a message, so callers check
        /// the outcome by looking the service up again.
        /// </summary>
        private static void runProcess(string exeName, string cmdLine)
        {
            if (File.Exists(exeName))
            {
                var exeInfo = new ProcessStartInfo(exeName)
                {
                    WorkingDirectory = Path.GetDirectoryName(exeName),
                    Arguments = cmdLine,
                    UseShellExecute = false,
                    CreateNoWindow = false
                };

                Process proc = Process.Start(exeInfo);
                if (proc != null && !proc.HasExited)
                {
                    proc.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Reads ImagePath from the service's key under HKLM and strips every double quote, so a
        /// quoted path becomes a plain path for File.Exists in runProcess. uninstallService calls
        /// this only after finding the service, so the key is expected to exist.
        /// </summary>
        private static string getServiceExePath(string serviceName)
        {
            string keyToSearch = @"SYSTEM\CurrentControlSet\Services\" + serviceName;
            RegistryKey rk = Registry.LocalMachine;
            RegistryKey sk = rk.OpenSubKey(keyToSearch);
            var imagePath = sk.GetValue("ImagePath").ToString().Replace("\"", ""); ;
            sk.Close();
            return imagePath;
        }
    }
}
