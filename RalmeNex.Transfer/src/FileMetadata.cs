using System;
using System.IO;

using ProtoBuf;

using RalmeNex.Transfer.Chunky;

namespace RalmeNex.Transfer
{
    /// <summary>
    /// Describes one file on either side of a transfer: its name, full path, size and, when asked
    /// for, its checksum. Sent by the file services (JSON and protobuf) and used by
    /// the transfer coordinators to compare the two sides of a transfer.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class FileMetadata
    {
        public FileMetadata()
        {
        }

        public FileMetadata(FileInfo fi)
            : this(fi, null)
        {
        }

        /// <summary>
        /// A null FileInfo gives metadata that only carries the checksum. The FileInfo is refreshed
        /// first, as the file may have been written since it was made; a file that does not exist
        /// has no size.
        /// </summary>
        public FileMetadata(FileInfo fi, String checksum)
        {
            if (fi != null)
            {
                fi.Refresh();
                Name = fi.Name;
                Path = fi.FullName;
                if (fi.Exists)
                {
                    Size = fi.Length;
                }
            }
            Checksum = checksum;
        }

        [ProtoMember(1)]
        public String Name { get; set; }

        /// <summary>
        /// The full path of the file on the side that described it.
        /// </summary>
        [ProtoMember(2)]
        public String Path { get; set; }

        [ProtoMember(3)]
        public Int64 Size { get; set; }

        [ProtoMember(4)]
        public String Checksum { get; set; }

        /// <summary>
        /// The checksum of the file's contents, the same value as <see cref="FileTransferBase.CalcFileHash"/>.
        /// </summary>
        public static String DetermineChecksum(FileInfo fi)
        {
            return FileTransferBase.CalcFileHash(fi.FullName);
        }
    }
}
