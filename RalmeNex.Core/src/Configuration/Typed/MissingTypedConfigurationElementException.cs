/*
 * Builds the exception thrown when a typed configuration setting or whole category is missing from
 * a configuration source. Two pairs of constructors format different resource messages, one naming
 * a dotted application, category and setting path and the other naming an application.category
 * pair, each also including the config value.
 */
using System;

namespace RalmeNex.Configuration.Typed
{
    public class MissingTypedConfigurationElementException : Exception
    {
        public MissingTypedConfigurationElementException(
            string config,
            string application,
            string category,
            string setting)
            : this(config, application, category, setting, null)
        {
        }

        /// <summary>
        /// The category and its trailing dot appear only when category is non-empty: App, Db,
        /// Timeout gives App.DbTimeout, while App, empty, Timeout gives AppTimeout.
        /// </summary>
        public MissingTypedConfigurationElementException(
            string config,
            string application,
            string category,
            string setting,
            Exception innerException)
            : base(string.Format(Resources.ERR_CONFIGSETTING_MISSING,
                                 string.Format("{0}{1}{2}{3}",
                                               application,
                                               string.IsNullOrEmpty(category) ? string.Empty : ".",
                                               string.IsNullOrEmpty(category) ? string.Empty : category,
                                               setting),
                                 config),
                   innerException)
        {
        }
        /// <summary>
        /// The cast selects the overload taking an Exception; a bare null would match both
        /// four-argument constructors.
        /// </summary>
        public MissingTypedConfigurationElementException(
            string config,
            string application,
            string category)
            : this(config, application, category, (Exception)null)
        {
        }

        /// <summary>
        /// The category is always joined with a dot, even when it is empty.
        /// </summary>
        public MissingTypedConfigurationElementException(
            string config,
            string application,
            string category,
            Exception innerException)
            : base(string.Format(Resources.ERR_CONFIGCATEGORY_MISSING,
                                 string.Format("{0}.{1}", application, category),
                                 config),
                   innerException)
        {
        }
    }
}
