/*
 * Declares the request and response messages for file-transfer operations, each request carrying a
 * shared TransferContext from its base type. The types are marked for protocol-buffer
 * serialization, with numbered members as wire tags. Most requests carry ServiceStack Route
 * attributes that map them to HTTP paths and verbs. Each operation request derives from
 * ReturnableTransferContextRequest<T>, whose IReturn<T> names the response type a typed client
 * expects. A static ProtoBufKey gives each type a number from 200 to 211.
 */
using RalmeNex.Rpc;
using ProtoBuf;
using ServiceStack.ServiceHost;
using System;
using System.Collections.Generic;

namespace RalmeNex.Transfer.FileServerV2.Dto
{
    [Serializable]
    [ProtoContract]
    public class TransferContextRequest : AuditableRequest
    {
        /// <summary>
        /// Static, so it is outside the serialized data. Derived types declare their own property
        /// with the same name, which hides this one.
        /// </summary>
        public static Int32 ProtoBufKey
        {
            get { return 200; }
        }

        /// <summary>
        /// Uses tag 1 here, and derived classes also number their own members starting from 1.
        /// </summary>
        [ProtoMember(1)]
        public TransferContext TransferContext { get; set; }
    }

    /// <summary>
    /// Adds no members. It only ties a request to its response type through IReturn&lt;T&gt;, with
    /// T constrained to Response subclasses.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class ReturnableTransferContextRequest<T> : TransferContextRequest, IReturn<T> where T : Response
    {
    }

    [ProtoContract]
    [Route("/appendtofileV2", "POST")]
    public class AppendToFile : ReturnableTransferContextRequest<AppendToFileResponse>
    {
        public static Int32 ProtoBufKey
        {
            get { return 201; }
        }

        /// <summary>
        /// Protocol buffers identify fields by these numbers rather than by name. Tags must
        /// therefore stay fixed once peers exchange these messages.
        /// </summary>
        [ProtoMember(1)]
        public String FilePath { get; set; }

        [ProtoMember(2)]
        public Int64 Offset { get; set; }

        [ProtoMember(3)]
        public Byte[] Chunk { get; set; }

        [ProtoMember(4)]
        public Boolean Overwrite { get; set; }

        /// <summary>
        /// Reuses the chunk-state enumeration from the FileServer.Dto namespace rather than
        /// defining one here.
        /// </summary>
        [ProtoMember(5)]
        public FileServer.Dto.ChunkStates ChunkState { get; set; }

        [ProtoMember(6)]
        public Int64 Length { get; set; }
    }

    [Route("/forwardfileV2", "POST")]
    [ProtoContract]
    public class ForwardFile : ReturnableTransferContextRequest<ForwardFileResponse>
    {
        public static Int32 ProtoBufKey
        {
            get { return 202; }
        }

        [ProtoMember(1)]
        public String FilePath { get; set; }

        [ProtoMember(2)]
        public Int64 Offset { get; set; }

        [ProtoMember(3)]
        public Int64 ChunkSize { get; set; }
    }

    [ProtoContract]
    [Route("/deletefileV2", "POST,DELETE")]
    public class DeleteFile : ReturnableTransferContextRequest<DeleteFileResponse>
    {
        public static Int32 ProtoBufKey
        {
            get { return 203; }
        }

        [ProtoMember(1)]
        public String FilePath { get; set; }
    }

    [ProtoContract]
    [Route("/transfercomplete", "POST")]
    public class TransferComplete : ReturnableTransferContextRequest<TransferCompleteResponse>
    {
        public static Int32 ProtoBufKey
        {
            get { return 204; }
        }

        [ProtoMember(1)]
        public List<String> Files { get; set; }
    }

    [ProtoContract]
    [Route("/filemetadataV2", "POST")]
    public class FileMetadata : ReturnableTransferContextRequest<FileMetadataResponse>
    {
        public static Int32 ProtoBufKey
        {
            get { return 205; }
        }

        [ProtoMember(1)]
        public String FilePath { get; set; }

        [ProtoMember(2)]
        public Boolean IncludeChecksum { get; set; }
    }

    [ProtoContract]
    [Route("/maxrequestlengthV2", "POST,GET")]
    public class MaxRequestLength : ReturnableTransferContextRequest<MaxRequestLengthResponse>
    {
        public static Int32 ProtoBufKey
        {
            get { return 206; }
        }
    }

    [ProtoContract]
    [Route("/zipV2", "POST")]
    public class Zip : ReturnableTransferContextRequest<ZipResponse>
    {
        public static Int32 ProtoBufKey
        {
            get { return 207; }
        }

        /// <summary>
        /// Starts both lists as empty arrays, so code reading them sees empty rather than null
        /// unless a caller assigns null.
        /// </summary>
        public Zip()
        {
            this.Files = new string[] { };
            this.Directories = new string[] { };
        }

        [ProtoMember(1)]
        public String FileName { get; set; }

        [ProtoMember(2)]
        public String[] Directories { get; set; }

        [ProtoMember(3)]
        public String[] Files { get; set; }

        [ProtoMember(4)]
        public String SearchPattern { get; set; }

        [ProtoMember(5)]
        public Boolean IncludeSubdirectories { get; set; }
    }

    [ProtoContract]
    [Route("/unzipV2", "POST")]
    public class Unzip : ReturnableTransferContextRequest<UnzipResponse>
    {
        public static Int32 ProtoBufKey
        {
            get { return 208; }
        }

        [ProtoMember(1)]
        public String ArchivePath { get; set; }

        [ProtoMember(2)]
        public String ExtractionPath { get; set; }
    }

    [ProtoContract]
    public class UnzipResponse : Response
    {
        /// <summary>
        /// Returns 208, the same value as the Unzip request's key.
        /// </summary>
        public static Int32 ProtoBufKey
        {
            get { return 208; }
        }

        public UnzipResponse() { }

        public UnzipResponse(String requestId)
            : base(requestId)
        {
        }
    }

    /// <summary>
    /// Unlike most requests in this file, this one has no Route attribute.
    /// </summary>
    [ProtoContract]
    public class ClearDirectory : ReturnableTransferContextRequest<ClearDirectoryResponse>
    {
        public static Int32 ProtoBufKey
        {
            get { return 209; }
        }

        [ProtoMember(1)]
        public String Path { get; set; }

        [ProtoMember(2)]
        public Boolean IncludeSubdirectories { get; set; }
    }

    [ProtoContract]
    [Route("/ensurepathexistsV2", "POST")]
    public class EnsurePathExists : ReturnableTransferContextRequest<EnsurePathExistsResponse>
    {
        public static Int32 ProtoBufKey
        {
            get { return 210; }
        }

        [ProtoMember(1)]
        public String Path { get; set; }
    }

    /// <summary>
    /// Like ClearDirectory, this request has no Route attribute.
    /// </summary>
    [ProtoContract]
    public class DirectoryListing : ReturnableTransferContextRequest<DirectoryListingResponse>
    {
        public static Int32 ProtoBufKey
        {
            get { return 211; }
        }

        [ProtoMember(1)]
        public String Path { get; set; }

        [ProtoMember(2)]
        public Int32 Depth { get; set; }

        [ProtoMember(3)]
        public String FileSearchPattern { get; set; }

        [ProtoMember(4)]
        public String DirSearchPattern { get; set; }
    }
}
