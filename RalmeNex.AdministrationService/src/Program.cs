/*
 * Serves as the process entry point for a service that runs under the service control manager or,
 * when started from a console, parses the command line into an Args object and branches on its
 * action: help, install or uninstall through the managed installer, console execution of the host,
 * or interactive configuration. Install with prompting and Configure both lead into
 * collectConfigInputs. That method finds the hosted services directory, makes sure an
 * administration.config exists there, offers its current values as defaults and saves the answers
 * to both the exe configuration and the administration configuration. One Host instance is kept in
 * a static field shared by StartHost and StopHost, so console execution starts it, waits for a key
 * in the finally block and then stops it. The install path copies StartMode and Account from the
 * arguments into public static fields before it calls the installer.
 */
using log4net;
using System;
using System.Configuration;
using System.Configuration.Install;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.ServiceProcess;
using RalmeNex.Configuration.Installation;
using RalmeNex.Administration.Configuration;

using _Uri = RalmeNex.Web.Services.Common.Uri;

namespace RalmeNex.Services {
	static class Program {

		#region Member variables

		/// <summary>
		/// Static so that the finally block in Main can still read the chosen action after the
		/// switch, including when an action threw.
		/// </summary>
		private static Args a;

		/// <summary>
		/// Defaults that stay in place unless the install action overwrites them from the parsed
		/// arguments, which it does before InstallHelper runs.
		/// </summary>
		public static ServiceStartMode StartMode = ServiceStartMode.Manual;
		public static ServiceAccount Account = ServiceAccount.User;

		private static ILog _log = LogManager.GetLogger("RalmeNex.Services");

		/// <summary>
		/// Name is printed in the usage text shown by showUsage.
		/// </summary>
		public static string Name = ProcessIdentity.Name;
		public static string Description = ProcessIdentity.Description;

		#endregion Member variables

		#region Host object

		/// <summary>
		/// Created lazily by StartHost and reused on later calls; StopHost does nothing while it is
		/// still null.
		/// </summary>
		private static Host _host = null;

		#endregion Host object

		#region Main

		// The main entry point for the process
		static void Main(string[] args) {

			// UserInteractive is false only when the service control manager starts the process;
			// every console mode runs in this branch. Under Mono it is always false: mono-service
			// runs Main in an AppDomain of its own, a console run in the default one.
			if (Environment.UserInteractive || (Type.GetType("Mono.Runtime") != null && AppDomain.CurrentDomain.IsDefaultAppDomain())) {
				// started from console or other
				string processCode = "processing arguments";

				a = new Args(args);
				Console.WriteLine(a.ToString());

				// A flag that was given but resolved to a null file means the file was not found,
				// so no action runs at all.
				if (a.ServiceConfigFileSupplied && a.SuppliedServiceConfigFile == null) {
					Console.WriteLine("The supplied service configuration file was not found.");
				} else
				if (a.HostedServicesConfigFileSupplied && a.SuppliedHostedServicesConfigFile == null) {
					Console.WriteLine("The supplied hosted services configuration file was not found.");
				} else {
					try {
						// Each case sets processCode before it does any work, so the catch below
						// can report which step failed.
						switch (a.Action) {
							case Args.ConsoleAction.Help:
								processCode = "presenting help";
								showUsage();
								break;

							case Args.ConsoleAction.Install:
								processCode = "installing";
								StartMode = a.StartMode;
								Account = a.Account;

								// The service configuration file must be confirmed before
								// ProcessIdentity.Loaded is read, because that section comes from
								// this file.
								if (RalmeNex.Configuration.Installation.Utilities.EnsureConfigFileExists(a.SuppliedServiceConfigFile)) {
									Console.WriteLine("ProcessIdentity.Loaded: " + ProcessIdentity.Loaded);
									if (ProcessIdentity.Loaded) {
										// Install needs an existing hosted services file; a blank
										// or missing path throws FileNotFoundException, which the
										// catch reports as an error while installing, and the
										// installer is never called.
										if (!String.IsNullOrWhiteSpace(a.SuppliedHostedServicesConfigFile)
											&& File.Exists(a.SuppliedHostedServicesConfigFile)) {

											Console.WriteLine("External hosted services config file provided [{0}].", a.SuppliedHostedServicesConfigFile);

										} else {
											throw new FileNotFoundException(String.Format("Unable to install with specific hosted services config file [{0}]; it cannot be found.", a.SuppliedHostedServicesConfigFile));
										}
										if (a.Prompt) {
											// True is passed because the configuration file was
											// already checked above, so collectConfigInputs skips
											// a second EnsureConfigFileExists call.
											collectConfigInputs(true, null, a.SuppliedHostedServicesConfigFile);
										}
										// PList holds the argument list handed to the managed
										// installer; uninstall passes the same list.
										ManagedInstallerClass.InstallHelper(a.PList.ToArray());
									} else {
										Console.WriteLine("Install aborted; ProcessIdentity section could not be loaded - check your configuration file.");
										Console.WriteLine("\nPress any key to quit...");
										Console.ReadKey(true);
									}
								} else {
									// no config file available...
									Console.WriteLine("Install aborted; unable to obtain a valid configuration file.");
									Console.WriteLine("\nPress any key to quit...");
									Console.ReadKey(true);
								}
								break;

							case Args.ConsoleAction.Uninstall:
								processCode = "uninstalling";
								ManagedInstallerClass.InstallHelper(a.PList.ToArray());
								break;

							case Args.ConsoleAction.Execute:
								processCode = "executing as console";
								StartHost(a);
								break;

							case Args.ConsoleAction.Configure:
								// Null makes collectConfigInputs run EnsureConfigFileExists on the
								// supplied service file itself; processCode stays at "processing
								// arguments" for this case.
								collectConfigInputs(null, a.SuppliedServiceConfigFile, a.SuppliedHostedServicesConfigFile);
								break;
						}
					} catch (Exception ex) {
						Console.WriteLine();
						Console.WriteLine("An unexpected error occurred while {0} service.\n{1}", processCode, ex);
					} finally {
						// Only console execution waits for a key and then stops the host; this
						// also runs after StartHost threw, and StopHost then acts on whatever
						// _host holds.
						if (a != null && a.Action == Args.ConsoleAction.Execute) {
							// do not want when installing or uninstalling...
							try {
								Console.WriteLine("\nPress any key to quit...");
								Console.ReadKey(true);
								StopHost(a);
							} catch (Exception ex) {
								_log.ErrorFormat("An unexpected error occured while stopping service.\n{0}", ex);
							}
						}
					}
				}
			} else {
				// started by service control manager
				ServiceBase[] servicesToRun;
				// Under the service control manager the arguments are not parsed here; Service1 is
				// the only service handed to ServiceBase.Run.
				servicesToRun = new ServiceBase[] { new Service1() };

				ServiceBase.Run(servicesToRun);
			}

		}

		public static void StartHost(Args args) {
			_log.Debug("Starting Service Console.");

			if (_host == null)
				_host = new Host();

			// Args is passed through to Host.Start unchanged.
			_host.Start(args);
		}

		public static void StopHost(Args args) {
			_log.Debug("Stopping Service Console.");

			if (_host != null)
				_host.Stop(args);
		}
		/// <summary>
		/// configFileCheckedOK set to true or false skips the file check and uses that value; null
		/// runs EnsureConfigFileExists on suppliedServiceConfigFile.
		/// </summary>
		private static void collectConfigInputs(bool? configFileCheckedOK, string suppliedServiceConfigFile, string suppliedHostedServicesConfigFile) {
			Console.WriteLine();
			Console.WriteLine("You chose to input configuration settings, use CTRL-C to cancel setup.");
			Console.WriteLine();

			bool done = false;
			bool checkedOK = false;
			if (configFileCheckedOK != null) {
				checkedOK = (bool)configFileCheckedOK;
			} else {
				checkedOK = RalmeNex.Configuration.Installation.Utilities.EnsureConfigFileExists(suppliedServiceConfigFile);
			}
			if (checkedOK) {
				System.Configuration.Configuration hostedServicesConfiguration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
				// The hosted services path is stored as an appSetting in the exe's own
				// configuration, and an empty value falls back to a relative default.
				string hostedServicesPath = hostedServicesConfiguration.AppSettings.Settings[Host.HostedServicesPathSettingName].Value;
				if (String.IsNullOrEmpty(hostedServicesPath))
					hostedServicesPath = @"..\HostedServices";
				string hostedServicesPathLocation = hostedServicesPath;
				string adminConfigFile = string.Empty;

				while (!done) {
					Console.Write("Enter Hosted Services path [{0}]: ", hostedServicesPath);
					hostedServicesPathLocation = Console.ReadLine();
					if (String.IsNullOrEmpty(hostedServicesPathLocation)) {
						hostedServicesPathLocation = hostedServicesPath;
					}
					// Relative input is resolved against the current directory; with a current
					// directory of C:\Svc\bin, "..\HostedServices" becomes C:\Svc\HostedServices.
					hostedServicesPathLocation = Path.GetFullPath(hostedServicesPathLocation);
					if (Directory.Exists(hostedServicesPathLocation)) {
						string serviceExePath = Path.GetFullPath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
						// The hosted services directory may not be the service's own directory;
						// both full paths are compared with String.Compare, which is
						// case-sensitive.
						if (string.Compare(serviceExePath, hostedServicesPathLocation) == 0) {
							Console.WriteLine("The {0} directory is the same as the Windows service path, try again.", hostedServicesPathLocation);
						} else {

							// The lookup goes in this order: an existing administration.config,
							// then a copy of administration.config.default, then extraction of
							// defaultconfigs.zip.
							adminConfigFile = Path.Combine(hostedServicesPathLocation, "administration.config");
							if (File.Exists(adminConfigFile)) {
								done = true;
							} else {
								// missing administration.config file, maybe default config for uncompressing exists 
								// and we can save a little time...
								if (File.Exists(Path.Combine(hostedServicesPathLocation, "administration.config.default"))) {
									File.Copy(Path.Combine(hostedServicesPathLocation, "administration.config.default"), adminConfigFile);
									done = true;
								} else {
									// widen search to our bootstrapping zip file...
									string adminConfigZipFile = Path.Combine(hostedServicesPathLocation, "defaultconfigs.zip");
									if (File.Exists(adminConfigZipFile)) {
										Console.WriteLine("administration.config not found and no default config file present to bootstrap; extracting from defaultconfigs.zip.");
										ZipFile.ExtractToDirectory(adminConfigZipFile, hostedServicesPathLocation);
										adminConfigFile = Path.Combine(hostedServicesPathLocation, "administration.config");
										if (File.Exists(adminConfigFile)) {
											done = true;
										} else {
											// An empty path keeps done false so the directory
											// prompt repeats, and it also blocks the overwrite
											// step below.
											adminConfigFile = string.Empty;
											Console.WriteLine("Missing the administration.config file to perform configuration, even after extracting from defaultconfigs.zip.");
										}
									} else {
										adminConfigFile = string.Empty;
										Console.WriteLine("The {0} directory does not contain the administration.config file, and no defaultconfig.zip is available.", hostedServicesPathLocation);
									}
								}
							}
							// copy any HS config file provided...
							if (!String.IsNullOrWhiteSpace(adminConfigFile) 
								&& !String.IsNullOrWhiteSpace(suppliedHostedServicesConfigFile)
								&& File.Exists(suppliedHostedServicesConfigFile)) {

								// A supplied hosted services file replaces administration.config
								// even when an existing file was found, so its values become the
								// defaults for the prompts below.
								Console.WriteLine($"Overwriting hosted services config file with provided file: {suppliedHostedServicesConfigFile}");
								File.Copy(suppliedHostedServicesConfigFile, adminConfigFile, true);
							} else {
								Console.WriteLine($"HS config path: {adminConfigFile}, supplied HS file: {suppliedHostedServicesConfigFile}");
							}
						}
					} else {
						Console.WriteLine("The {0} directory does not exist, try again.", hostedServicesPathLocation);
					}
				}

				// After the loop, adminConfigFile names an existing file, and it is opened as a
				// mapped exe configuration to read the administration section.
				ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
				fileMap.ExeConfigFilename = adminConfigFile;
				System.Configuration.Configuration administrationServiceConfiguration = ConfigurationManager.OpenMappedExeConfiguration(fileMap,
							ConfigurationUserLevel.None);
				AdministrationConfigurationSection adminConfigSection 
					= administrationServiceConfiguration.GetSection(AdministrationConfigurationSection.DefaultConfigSectionName) as AdministrationConfigurationSection;

				// Prompt defaults; if the URL cannot be parsed the exception is swallowed and
				// these values are kept.
				int port = 8082;
				try {
					_Uri u = new _Uri(adminConfigSection.BaseUrl);
					port = u.Port;
				} catch {
					// oh well...
				}

				string masterhost = "";
				int masterPort = 8080;
				try {
					_Uri u = new _Uri(adminConfigSection.MasterUrl);
					masterhost = u.Host;
					masterPort = u.Port;
				} catch {
					// oh well...
				}

				TimeSpan heartbeatFreq = adminConfigSection.HeartbeatFrequency;

				done = false;
				while (!done) {
					// Empty input keeps the shown value; anything else must parse as an integer
					// greater than 1024.
					Console.Write("Enter local port > 1024 [{0}]: ", port);
					string iport = Console.ReadLine();
					if (String.IsNullOrEmpty(iport)) {
						done = true;
					} else {
						done = Int32.TryParse(iport, out port);
						if (!done || !(port > 1024)) {
							done = false;
							Console.WriteLine("Port must be numeric, and > 1024, try again.");
						}
					}
				}

				done = false;
				// The prompt is printed once, before the loop; a blank answer is accepted only
				// when a master host was already read from the configuration.
				Console.Write("Enter master hostname or IP [{0}]: ", masterhost);
				while (!done) {
					string ihost = Console.ReadLine();
					if (String.IsNullOrEmpty(ihost)) {
						if (String.IsNullOrEmpty(masterhost)) {
							Console.WriteLine("You must provide a host name or IP, try again.");
						} else {
							done = true;
						}
					} else {
						masterhost = ihost;
						done = true;
					}
				}

				done = false;
				while (!done) {
					Console.Write("Enter server port [{0}]: ", masterPort);
					string iport = Console.ReadLine();
					if (String.IsNullOrEmpty(iport)) {
						done = true;
					} else {
						done = Int32.TryParse(iport, out masterPort);
						// The master port follows the same rule as the local port: numeric and
						// greater than 1024.
						if (!done || !(masterPort > 1024)) {
							done = false;
							Console.WriteLine("Port must be numeric, and > 1024, try again.");
						}
					}
				}

				done = false;
				while (!done) {
					Console.Write("Enter heartbeat frequency [{0}]: ", heartbeatFreq);
					string ihf = Console.ReadLine();
					if (String.IsNullOrEmpty(ihf)) {
						done = true;
					} else {
						// TimeSpan.TryParse accepts forms such as "00:05:00", which is five
						// minutes; a failed parse repeats the prompt.
						done = TimeSpan.TryParse(ihf, out heartbeatFreq);
						if (!done) {
							Console.WriteLine("Heartbeat frequency must be in a format similar to hh:mm:ss, try again.");
						}
					}
				}

				// The saved path is the full path resolved above, not the text the user typed.
				hostedServicesConfiguration.AppSettings.Settings[Host.HostedServicesPathSettingName].Value = hostedServicesPathLocation;
				hostedServicesConfiguration.Save();

				adminConfigSection.BaseUrl = String.Format("http://+:{0}/", port);
				adminConfigSection.MasterUrl = String.Format("http://{0}:{1}/", masterhost, masterPort);
				adminConfigSection.ServiceName = "Administration Agent Services";
				adminConfigSection.HeartbeatFrequency = heartbeatFreq;

				// The exe configuration is saved first and the administration configuration
				// second, so a failure here leaves the new hosted services path already written.
				administrationServiceConfiguration.Save();

				Console.WriteLine();
				Console.WriteLine("Configurations updated for the Administration Agent Service and the agent's hosted services.");
			} else {
				Console.WriteLine();
				Console.WriteLine("Unable to perform configuration; could not obtain a valid configuration file.");
			}
			Console.WriteLine();
		}

		private static void showUsage() {
			Console.WriteLine();
			Console.WriteLine("Larkspur Development, Inc.");
			Console.WriteLine();
			Console.WriteLine(String.Format("Console runner for {0}.", Name));
			Console.WriteLine("There are four modes of execution: (1) help (this screen), (2) install, (3)");
			Console.WriteLine("uninstall, (4) console execution.  All flags are case-insensitive.");
			Console.WriteLine();
			// The executable name in each usage line comes from the entry assembly's name.
			Console.WriteLine("Usages:\n\n(1) {0} -h | -? | -help", Path.GetFileName(Assembly.GetEntryAssembly().GetName().Name));
			Console.WriteLine();
			Console.WriteLine("(2) {0} -i [-a | -m | -d] [-lsys | -lsvc | -nsvc | -user]",
				Path.GetFileName(Assembly.GetEntryAssembly().GetName().Name));
			Console.WriteLine();
			Console.WriteLine("(3) {0} -u", Path.GetFileName(Assembly.GetEntryAssembly().GetName().Name));
			Console.WriteLine();
			Console.WriteLine("(4) {0} -c -o:<schedule offset> /\n\t[-s:<schedule stagger>] [-un]",
				Path.GetFileName(Assembly.GetEntryAssembly().GetName().Name));
			Console.WriteLine();
			Console.WriteLine("(5) {0} -p", Path.GetFileName(Assembly.GetEntryAssembly().GetName().Name));
			Console.WriteLine();
			Console.WriteLine("Flags:");
			Console.WriteLine();
			Console.WriteLine("-h | -? | -help  = invokes this help screen.");
			Console.WriteLine();
			Console.WriteLine("-i | -install  =  invokes the service installer to register with the SCM.");
			Console.WriteLine();
			Console.WriteLine("  Subflags for installation:");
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
			Console.WriteLine("-u | -uninstall  =  invokes the service installer to un-register with the SCM.");
			Console.WriteLine();
			Console.WriteLine("-c | -console  =  starts execution as a console application.");
			Console.WriteLine();
			Console.WriteLine("-p | -prompt = prompt for configuration parameters.  Can be combined with -i.");
		}

		#endregion Main
	}
}
