using System;
using System.Collections.Generic;
using System.IO;

using ProtoBuf;

namespace RalmeNex.Transfer
{
    /// <summary>
    /// A directory listing: the files of a directory and, down to a given depth, its
    /// subdirectories with theirs.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class DirectoryMetadata
    {
        public DirectoryMetadata()
        {
            Files = new List<FileMetadata>();
            Directories = new List<DirectoryMetadata>();
        }

        [ProtoMember(1)]
        public String Name { get; set; }

        [ProtoMember(2)]
        public String Path { get; set; }

        [ProtoMember(3)]
        public List<FileMetadata> Files { get; set; }

        [ProtoMember(4)]
        public List<DirectoryMetadata> Directories { get; set; }

        /// <summary>
        /// Lists the files of path that match fileSearchPattern and, through the directories that
        /// match dirSearchPattern, descends depth levels (0: this directory only; a negative depth
        /// has no limit). A null or empty pattern matches everything. On return depth holds the
        /// number of levels actually descended.
        /// </summary>
        public static DirectoryMetadata GetDirectoryMetadata(String path, String fileSearchPattern, String dirSearchPattern, ref Int32 depth)
        {
            var reached = 0;
            var result = build(new DirectoryInfo(path), String.IsNullOrEmpty(fileSearchPattern) ? "*" : fileSearchPattern,
                String.IsNullOrEmpty(dirSearchPattern) ? "*" : dirSearchPattern, depth, 0, ref reached);
            depth = reached;
            return result;
        }

        private static DirectoryMetadata build(DirectoryInfo dir, String filePattern, String dirPattern, Int32 depth, Int32 level, ref Int32 reached)
        {
            var result = new DirectoryMetadata { Name = dir.Name, Path = dir.FullName };
            if (level > reached)
            {
                reached = level;
            }
            foreach (var file in dir.GetFiles(filePattern))
            {
                result.Files.Add(new FileMetadata(file));
            }
            if (depth < 0 || level < depth)
            {
                foreach (var sub in dir.GetDirectories(dirPattern))
                {
                    result.Directories.Add(build(sub, filePattern, dirPattern, depth, level + 1, ref reached));
                }
            }
            return result;
        }
    }
}
