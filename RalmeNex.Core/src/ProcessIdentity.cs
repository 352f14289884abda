using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Net;
using System.IO;
using RalmeNex.Configuration;

namespace RalmeNex
{
    public static class ProcessIdentity
    {
        public static readonly String UnknownExe;
        public static readonly String DefaultNameFormat;

        private static ProcessIdentityConfigSection _config;
        static private Assembly _exe;
        private static string _fileVer;

        static ProcessIdentity()
        {
            UnknownExe = "Unknown entry assembly";
            DefaultNameFormat = "_{0}_{1}";
            _config = null;
            _exe = null;
            _fileVer = null;

            // GetEntryAssembly returns null when the process was started from unmanaged code.
            // Every member then falls back to UnknownExe.
            _exe = Assembly.GetEntryAssembly();
            Refresh();
        }

        /// <summary>
        /// Refreshes the cached ProcessIdentityConfigSection.
        /// </summary>
        public static void Refresh()
        {
            // The section is reloaded before it is read, so configuration changes are picked up.
            // Loaded is false if the section is absent.
            ProcessIdentityConfigSection.Refresh();
            _config = ProcessIdentityConfigSection.GetSection();
        }

        /// <summary>
        /// Determines whether this ProcessIdentity instance has loaded config data.
        /// </summary>
        public static bool Loaded
        {
            get { return _config != null; }
        }

        /// <summary>
        /// The name of the host on which this process is running.
        /// </summary>
        public static String Hostname
        {
            get
            {
                // The host name is looked up on every call and is not cached.
                return Dns.GetHostName();
            }
        }

        /// <summary>
        /// The name of the Process.  If there is no name assigned in the SystemIdentity config section,
        /// the name is comprised of the hash code of the executable's directory and the executable name.
        /// </summary>
        public static String Name
        {
            get
            {
                if (_config == null || String.IsNullOrEmpty(_config.Name))
                {
                    // For example, a directory whose string hash is 123 and an executable named
                    // App.exe give "_123_App.exe".
                    return String.Format(DefaultNameFormat, ExecutablePath.GetHashCode().ToString(), ExecutableName);
                }
                else
                {
                    return _config.Name;
                }
            }
        }

        /// <summary>
        /// A human-readable display name for use in tools and  UIs (often shorter than its
        /// full  Description, it simply names a general software  pattern.  Often the display name may be displayed in 
        /// the title bar of property pages for entities requiring components of that pattern
        /// </summary>
        public static String DisplayName
        {
            get
            {
                if (_config == null || String.IsNullOrEmpty(_config.DisplayName))
                {
                    return string.Empty;
                }
                else
                {
                    return _config.DisplayName;
                }
            }
        }

        /// <summary>
        /// The full description of the Process.  If there is no Description assigned in the SystemIdentity
        /// section, then the location of the executable from the EXE assembly is used.
        /// </summary>
        public static String Description
        {
            get
            {
                // Once a section is loaded, its Description is returned even if it is empty. The
                // executable location is used only when no section exists.
                if (_config == null)
                {
                    return _exe == null ? UnknownExe : _exe.Location;
                }
                else
                {
                    return _config.Description;
                }
            }
        }

        /// <summary>
        /// The directory path of the executable
        /// </summary>
        public static String ExecutablePath
        {
            get
            {
                return _exe == null ? UnknownExe : Path.GetDirectoryName(_exe.Location);
            }
        }

        /// <summary>
        /// The name and extension of the executable
        /// </summary>
        public static String ExecutableName
        {
            get
            {
                return _exe == null ? UnknownExe : Path.GetFileName(_exe.Location);
            }
        }

        /// <summary>
        /// The version info on the executable
        /// </summary>
        public static String ExecutableVersion
        {
            get
            {
                // The version is read once and cached, and Refresh does not reset it. It is an
                // empty string when the assembly has no AssemblyFileVersionAttribute.
                if (_fileVer == null)
                {
                    if (_exe != null)
                    {
                        Object[] attrs = _exe.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
                        _fileVer = (attrs.Length > 0 && attrs[0] != null) ? ((AssemblyFileVersionAttribute)attrs[0]).Version : String.Empty;
                    }
                    else
                    {
                        _fileVer = UnknownExe;
                    }
                }

                return _fileVer;
            }
        }
    }
}
