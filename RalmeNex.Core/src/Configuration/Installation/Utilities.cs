using System;
using System.IO;
using System.Reflection;

namespace RalmeNex.Configuration.Installation
{
    public static class Utilities
    {
        #region Public Methods

        /// <summary>
        /// For Use by Interactive Applications.
        /// 
        /// Ensures that a configurations file exists that the configuration can be loaded from; otherwise, copy an external original or a
        /// default boilerplate configuration into that file and load it.
        /// 
        /// If no config file is found at program start, check for a "XXX.exe.config.default" where XXX is the process name, and copy it if present.
        /// That config should be in your application folder.  The idea here is to have a default configuration that can be customized, yet still
        /// be copied to a running application folder on program execution in carefully controlled circumstances.
        /// 
        /// Note: this occurs before the Configuration Class is used / loaded.
        /// 
        /// The intent is to make your application able to run from nothing, without the need of an installer.  Cut down on deployment and configuration
        /// hassles, and instead, allow a process that is simple, robust and self-sufficient.
        /// </summary>
        /// <param name="suppliedConfigFile">Path to config file used by the Configuration Utility; usually for temporary validation of a new file.</param>
        /// <returns>TRUE if an active config file could be sourced</returns>
        public static bool EnsureConfigFileExists(string suppliedConfigFile)
        {
            bool configReady = false;
            bool configPresent = false;

            // The config path becomes "<entry exe path>.config", for example "Tool.exe" gives
            // "Tool.exe.config".
            string processPath = Assembly.GetEntryAssembly().Location;

            // Get the full path to the config file replacing if it exists
            // This allows for validation of a target configuration file to be supplied by the caller 
            string externalConfigFile = null;
            // A supplied path that does not exist throws before any file is copied or extracted.
            if (suppliedConfigFile != null)
            {
                externalConfigFile = Path.GetFullPath(suppliedConfigFile);
                if (!File.Exists(externalConfigFile))
                    throw new FileNotFoundException(Resources.ERR_FILENOTFOUND, externalConfigFile);
            }

            // Ensure we have a config file to work with (or we mean to)
            string configFilePath = string.Format("{0}.config", processPath);
            // configPresent is true only when the config existed before this call. It alone
            // decides whether a backup is taken later.
            if (File.Exists(configFilePath))
            {
                configReady = true;
                configPresent = true;
            }
            else
            {
                // If one is not present, try to find a default config file
                string defaultConfigFilePath = string.Format("{0}.config.default", processPath);
                if (File.Exists(defaultConfigFilePath))
                {
                    // Copies without overwrite; the file was just found to be absent. Every path
                    // that writes the config then calls ResetAppConfig.Change and
                    // ProcessIdentity.Refresh in this order.
                    File.Copy(defaultConfigFilePath, configFilePath);
                    ResetAppConfig.Change(configFilePath);
                    ProcessIdentity.Refresh();

                    configReady = true;
                }
                else
                {
                    var processFolder = Path.GetDirectoryName(processPath);
                    var defaultConfigZip = Path.Combine(processFolder, "defaultconfigs.zip");
                    if (File.Exists(defaultConfigZip))
                    {
                        Console.WriteLine("{0} not found and no default config file present to bootstrap; extracting from defaultconfigs.zip.", configFilePath);
                        // Extracts into the executable's folder. Success is judged only by whether
                        // the expected config file exists afterwards.
                        var extractRoot = Path.GetFullPath(processFolder + Path.DirectorySeparatorChar);
                        using (var archive = System.IO.Compression.ZipFile.OpenRead(defaultConfigZip))
                        {
                            foreach (var entry in archive.Entries)
                            {
                                var target = Path.GetFullPath(Path.Combine(extractRoot, entry.FullName));
                                if (!target.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                                    throw new IOException(entry.FullName);
                                if (string.IsNullOrEmpty(entry.Name))
                                {
                                    Directory.CreateDirectory(target);
                                    continue;
                                }
                                if (File.Exists(target))
                                    continue;
                                Directory.CreateDirectory(Path.GetDirectoryName(target));
                                System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, target);
                            }
                        }
                        if (File.Exists(configFilePath))
                        {
                            ResetAppConfig.Change(configFilePath);
                            ProcessIdentity.Refresh();

                            configReady = true;
                        }
                        else
                        {
                            // configReady stays false here, but a supplied external file below can
                            // still make it true.
                            Console.WriteLine("{0} not found, even after extracting from defaultconfigs.zip.", configFilePath);
                        }
                    }
                    else
                    {
                        Console.WriteLine("{0} not found and no default config file present to bootstrap.", configFilePath);
                        // Returns before the external-file step, so on this path a supplied file
                        // is never copied.
                        return false;
                    }
                }
            }

            // Copy over a run target config file if one has been specified and is present
            if (externalConfigFile != null)
            {
                Console.WriteLine("External config file provided [{0}].", externalConfigFile);
                // The backup is taken only for a config that existed before this call. A file just
                // copied from the default or the archive is overwritten without a backup.
                if (configPresent && File.Exists(configFilePath))
                {
                    // The FFF format drops trailing zero digits of the milliseconds, so the length
                    // of the suffix varies.
                    var backupFile = string.Format("{0}_{1}", configFilePath, DateTime.Now.ToString("yyyyMMddHHmmssFFF"));
                    File.Copy(configFilePath, backupFile);
                    Console.WriteLine("Existing config file backed up to: [{0}].", backupFile);
                }
                // Note: Race Condition on existence check
                File.Copy(externalConfigFile, configFilePath, true);
                ResetAppConfig.Change(configFilePath);
                ProcessIdentity.Refresh();
                configReady = true;
            }
            return configReady;
        }

        #endregion
    }
}
