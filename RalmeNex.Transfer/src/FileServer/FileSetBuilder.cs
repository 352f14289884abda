using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalmeNex.Transfer.FileServer
{
    /// <summary>
    /// Finds the files of a file set under a folder.
    /// </summary>
    public class FileSetBuilder
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(FileSetBuilder));

        /// <summary>
        /// The files under basePath that match an include pattern (any file when there is none),
        /// match no exclude pattern, and were last written at least FileInterval ago, oldest first.
        /// </summary>
        public List<RalmeNex.Transfer.FileMetadata> FindFiles(FileSetBuilderConfig config, string basePath)
        {
            var result = new List<RalmeNex.Transfer.FileMetadata>();
            var dir = new DirectoryInfo(basePath);
            if (!dir.Exists)
            {
                if (_log.IsDebugEnabled) { _log.DebugFormat("FindFiles: directory not found [{0}].", basePath); }
                return result;
            }

            var option = config.SearchSubDirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var includes = config.Includes.Count == 0 ? new List<string> { "*" } : config.Includes;
            var excluded = new HashSet<string>();
            foreach (var pattern in config.Excludes)
            {
                excluded.UnionWith(dir.GetFiles(pattern, option).Select(f => f.FullName));
            }

            var youngest = DateTime.Now - config.FileInterval;
            var found = new Dictionary<string, FileInfo>();
            foreach (var pattern in includes)
            {
                foreach (var file in dir.GetFiles(pattern, option))
                {
                    if (!excluded.Contains(file.FullName) && file.LastWriteTime <= youngest)
                    {
                        found[file.FullName] = file;
                    }
                }
            }

            foreach (var file in found.Values.OrderBy(f => f.LastWriteTime))
            {
                result.Add(new RalmeNex.Transfer.FileMetadata(file));
            }
            if (_log.IsDebugEnabled) { _log.DebugFormat("FindFiles: [{0}] files of set [{1}] in [{2}].", result.Count, config.SetName, basePath); }
            return result;
        }
    }
}
