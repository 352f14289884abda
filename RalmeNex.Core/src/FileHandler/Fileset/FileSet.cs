using System;
using RalmeNex.FileHandler.Fileset.Configuration;
using RalmeNex.Diagnostics;
using log4net;
using System.Timers;

namespace RalmeNex.FileHandler.Fileset
{
    #region FileSet
    //NOTE: This is different than the use of the word Fileset as it's used
    //with the AnalysisCenter, where it's a container for group of files.
    public class FileSet
    {
        /// <summary>
        /// Holds the section read at construction; it is never null once construction succeeds.
        /// </summary>
        private FilesetConfigurationSection _fcSection;

        /// <summary>
        /// Reads the section by its name. A missing section gives null, which the chained
        /// constructor rejects with ArgumentNullException; a section of another type fails the cast
        /// instead.
        /// </summary>
        public FileSet(string config)
            : this((FilesetConfigurationSection)System.Configuration.ConfigurationManager.GetSection(config))
        {
        }

        public FileSet(FilesetConfigurationSection config)
        {
            if (config == null)
            {
                // The section is required, so a missing configuration is reported when the object
                // is created rather than later.
                throw new ArgumentNullException("config");
            }
            _fcSection = config;
        }

    }
    #endregion
}
