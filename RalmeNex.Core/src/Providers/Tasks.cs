/*
 * Exposes the task-and-role operations as static calls, each of which forwards to one task
 * provider chosen by configuration. The static constructor reads the Tasks section once and throws
 * if it is absent, so in that case the first use of the class fails with a
 * TypeInitializationException. Task calls reach the provider through Providers. Providers builds
 * the provider collection lazily under a lock on first read, and checks that the feature is
 * enabled and that the default provider exists. The cookie and cache settings are read straight
 * from the same section, and they never load providers or check that the feature is enabled.
 */
using System;
using System.Configuration.Provider;
using RalmeNex.GlobalResources;
using System.Web.Configuration;

namespace RalmeNex.Providers
{
    public static class Tasks
    {
        /// <summary>
        /// Set once by the static constructor and not null afterwards; every setting property and
        /// the default provider name are read from it.
        /// </summary>
        private static TasksSection _config = null;
        /// <summary>
        /// Stays null until LoadProviders succeeds; if loading throws, it stays null and the next
        /// access tries again.
        /// </summary>
        private static WELROZOProviderCollection<TaskProvider> _providers = null;
        /// <summary>
        /// Used only to serialize the first load of _providers.
        /// </summary>
        private static object _lock = new object();
 
        static Tasks()
        {
            // GetSection returns null when no section with this path is declared, and the check
            // below turns that into a ProviderException.
            _config = (TasksSection)System.Web.Configuration.WebConfigurationManager.GetSection("system.web/Tasks");

            if (_config == null)
            {
                // A configuration could not be created with the available information.
                throw new ProviderException(
                    String.Format(ProviderErrors.ERR_PROVIDER_SECTION_NOT_DEFINED, "Tasks")
                    );
            }
        }

        /// <summary>
        /// Each access repeats the name lookup in the loaded collection rather than caching the
        /// provider instance.
        /// </summary>
        public static ITaskProvider Provider
        {
            get { return Providers[_config.DefaultProvider]; }
        }

        public static WELROZOProviderCollection<TaskProvider> Providers
        {
            // Every read goes through LoadProviders, so the enabled check and default-provider
            // check run before any collection is handed out.
            get { LoadProviders(); return _providers; }
        }

        /// <summary>
        /// Like each task method below, this makes no checks of its own; argument rules, duplicate
        /// handling and exceptions all come from the default provider.
        /// </summary>
        public static void CreateTask(string task, string description)
        {
            Provider.CreateTask(task, description);
        }

        public static void CreateTask(string task, string description, bool throwOnExisting)
        {
            Provider.CreateTask(task, description, throwOnExisting);
        }

        public static void CreateTask(string task, string description,
            TaskCategories category, bool throwOnExisting)
        {
            Provider.CreateTask(task, description, category, throwOnExisting);
        }

        public static void DeleteTask(string task)
        {
            Provider.DeleteTask(task);
        }

        public static void AddTaskToRole(string task, string role)
        {
            Provider.AddTaskToRole(task, role);
        }

        public static void AddTaskToRoles(string task, string[] roles)
        {
            Provider.AddTaskToRoles(task, roles);
        }

        public static void AddTasksToRoles(string[] tasks, string[] roles)
        {
            Provider.AddTasksToRoles(tasks, roles);
        }

        public static void AddTasksToRole(string[] tasks, string role)
        {
            Provider.AddTasksToRole(tasks, role);
        }

        public static string[] GetAllTasks()
        {
            return Provider.GetAllTasks();
        }

        public static Task[] GetAllTasksWithDetails()
        {
            return Provider.GetAllTasksWithDetails();
        }

        public static string[] GetTasksInRole(string role)
        {
            return Provider.GetTasksInRole(role);
        }

        public static Task[] GetTasksInRoleWithDetails(string role)
        {
            return Provider.GetTasksInRoleWithDetails(role);
        }

        public static bool TaskExists(string task)
        {
            return Provider.TaskExists(task);
        }

        public static bool IsTaskInRole(string task, string role)
        {
            return Provider.IsTaskInRole(task, role);
        }

        public static void RemoveTaskFromRole(string task, string role)
        {
            Provider.RemoveTaskFromRole(task, role);
        }

        public static void RemoveTasksFromRole(string[] tasks, string role)
        {
            Provider.RemoveTasksFromRole(tasks, role);
        }

        public static void RemoveTaskFromRoles(string task, string[] roles)
        {
            Provider.RemoveTaskFromRoles(task, roles);
        }

        public static void RemoveTasksFromRoles(string[] tasks, string[] roles)
        {
            Provider.RemoveTasksFromRoles(tasks, roles);
        }

        /// <summary>
        /// Unlike the task methods, this and the settings below still work when the feature is
        /// disabled, because they skip LoadProviders and CheckEnabled.
        /// </summary>
        public static bool CacheGroupsInCookie
        {
            get { return _config.CacheGroupsInCookie; }
        }

        public static string CookieName
        {
            get { return _config.CookieName; }
        }

        public static string CookiePath
        {
            get { return _config.CookiePath; }
        }

        public static System.Web.Security.CookieProtection CookieProtectionValue
        {
            get { return _config.CookieProtection; }
        }

        public static bool CookieRequireSSL
        {
            get { return _config.CookieRequireSSL; }
        }

        public static bool CookieSlidingExpiration
        {
            get { return _config.CookieSlidingExpiration; }
        }

        /// <summary>
        /// Truncates to whole minutes: a timeout of 90.5 minutes yields 90, and one of 59 seconds
        /// yields 0.
        /// </summary>
        public static int CookieTimeout
        {
            get { return (int)_config.CookieTimeout.TotalMinutes; }
        }

        public static bool CreatePersistentCookie
        {
            get { return _config.CreatePersistentCookie; }
        }

        public static string Domain
        {
            get { return _config.Domain; }
        }

        public static bool Enabled
        {
            get { return _config.Enabled; }
        }

        public static int MaxCachedResults
        {
            get { return _config.MaxCachedResults; }
        }

        private static void LoadProviders()
        {
            // Avoid claiming lock if providers are already loaded
            if (_providers == null)
            {
                // A thread that waited here finds _providers already set by the thread that loaded
                // it, and returns without building a second collection.
                lock (_lock)
                {
                    // Do this again to make sure _provider is still null
                    if (_providers == null)
                    {
                        
                        // Check to see if Tasks Management is enabled per the configuration file.
                        CheckEnabled();

                        // Create the provider collection object.
                        WELROZOProviderCollection<TaskProvider> providers = new WELROZOProviderCollection<TaskProvider>();

                        // The collection is filled and checked before it is assigned, so other
                        // threads never see a partial or broken collection.
                        System.Web.Configuration.ProvidersHelper.InstantiateProviders(
                            _config.Providers, providers, typeof(TaskProvider));

                        // Check to see if the default task provider has been properly defined.
                        if (providers[_config.DefaultProvider] == null)
                            throw new ProviderException(
                                String.Format(ProviderErrors.ERR_DEFAULT_PROVIDER_UNAVAILABLE, "Task"));

                        _providers = providers;
                    }
                }
            }
        }

        // Check to verify whether the Tasks Management is enabled in the application's configuration.
        private static void CheckEnabled()
        {
            // Because this runs before _providers is assigned, a disabled feature makes every
            // access to Providers, and so every task method, throw before any provider is created.
            if (!Enabled)
                // Feature is not enabled.  Throw a ProviderException back to the caller.
                throw new ProviderException(
                    String.Format(ProviderErrors.ERR_PROVIDER_NOT_ENABLED, "Tasks"));
        }
    }
}
