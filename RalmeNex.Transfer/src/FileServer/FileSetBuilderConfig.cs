using System;
using System.Collections.Generic;

using ProtoBuf;

using RalmeNex.FileHandler.Fileset.Configuration;

namespace RalmeNex.Transfer.FileServer
{
    /// <summary>
    /// What makes a file part of a file set, taken from a fileSet configuration element so it can
    /// travel in a request: include and exclude name patterns (wildcards such as "*.txt"), the age
    /// a file must reach, and whether subdirectories are searched.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class FileSetBuilderConfig
    {
        public FileSetBuilderConfig()
        {
            Includes = new List<String>();
            Excludes = new List<String>();
        }

        public FileSetBuilderConfig(FilesetV2ConfigurationElement config)
            : this()
        {
            SetName = config.SetName;
            FileInterval = config.FileInterval;
            foreach (QualifierV2ConfigurationElement item in config.Includes)
            {
                Includes.Add(item.Name);
            }
            foreach (QualifierV2ConfigurationElement item in config.Excludes)
            {
                Excludes.Add(item.Name);
            }
        }

        [ProtoMember(1)]
        public String SetName { get; set; }

        /// <summary>
        /// A file belongs to the set only once its last write is at least this long ago.
        /// </summary>
        [ProtoMember(2)]
        public TimeSpan FileInterval { get; set; }

        /// <summary>
        /// Name patterns of the files in the set; with none, every file is included.
        /// </summary>
        [ProtoMember(3)]
        public List<String> Includes { get; set; }

        [ProtoMember(4)]
        public List<String> Excludes { get; set; }

        [ProtoMember(5)]
        public Boolean SearchSubDirectories { get; set; }
    }
}
