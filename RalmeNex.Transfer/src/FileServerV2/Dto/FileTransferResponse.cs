/*
 * Defines the protobuf-serialized response messages returned by file-server operations: appending,
 * forwarding, deleting, completing a transfer, reporting file metadata, reporting the maximum
 * request length, zipping, clearing a directory and ensuring a path exists. Each type derives from
 * Response and hands its CallContext to the base constructor. Each also offers a static Create
 * factory taking that context, and a static ProtoBufKey constant that differs for every type here.
 * Types that return data carry it in a member tagged ProtoMember(1).
 */
namespace RalmeNex.Transfer.FileServerV2.Dto
{
#pragma warning disable IDE0130 // Namespace does not match folder structure

    using ServiceStack;

    using System.IO;

    using RalmeNex.Rpc;

    [ProtoBuf.ProtoContract]
    public class AppendToFileResponse : Response
    {
        /// <summary>
        /// Each response type in this file returns a different constant, so a new type should not
        /// reuse one of these values.
        /// </summary>
        public static int ProtoBufKey => 201;
        public static AppendToFileResponse Create(CallContext context)
            => new AppendToFileResponse(context);

        /// <summary>
        /// Chains with a null context, so an instance built without a context still runs the base
        /// constructor.
        /// </summary>
        public AppendToFileResponse() : this(null) { }

        public AppendToFileResponse(CallContext context)
            : base(context)
        { }
    }

    [ProtoBuf.ProtoContract]
    public class ForwardFileResponse : Response
    {
        public static int ProtoBufKey => 202;
        public static ForwardFileResponse Create(CallContext context)
            => new ForwardFileResponse(context);

        public ForwardFileResponse() : this(null) { }

        public ForwardFileResponse(CallContext context)
            : base(context)
        { }

        /// <summary>
        /// The payload bytes of this response. Tag 1 is the protobuf field number on the wire, so
        /// renumbering it would break decoding of messages sent by peers built with the old number.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public byte[] Chunk { get; set; }
    }

    [ProtoBuf.ProtoContract]
    public class DeleteFileResponse : Response
    {
        public static int ProtoBufKey => 203;
        public static DeleteFileResponse Create(CallContext context)
            => new DeleteFileResponse(context);

        public DeleteFileResponse() : this(null) { }

        public DeleteFileResponse(CallContext context)
            : base(context)
        { }
    }

    [ProtoBuf.ProtoContract]
    public class TransferCompleteResponse : Response
    {
        public static int ProtoBufKey => 204;
        public static TransferCompleteResponse Create(CallContext context)
            => new TransferCompleteResponse(context);

        public TransferCompleteResponse() : this(null) { }

        public TransferCompleteResponse(CallContext context)
            : base(context)
        { }
    }

    [ProtoBuf.ProtoContract]
    public class FileMetadataResponse : Response
    {
        public static int ProtoBufKey => 205;
        public static FileMetadataResponse Create(CallContext context)
            => new FileMetadataResponse(context);

        /// <summary>
        /// Private, so code outside this class must pass a context or use Create. It still chains
        /// through to the full constructor with a null FileInfo and a null checksum.
        /// </summary>
        private FileMetadataResponse()
            : this(null, null)
        { }

        public FileMetadataResponse(CallContext context)
            : this(context, null)
        { }

        public FileMetadataResponse(CallContext context, FileInfo fi)
            : this(context, fi, null)
        { }

        /// <summary>
        /// Every other constructor ends here, so Metadata is always assigned a FileMetadata at
        /// construction, even when fi and checksum are both null.
        /// </summary>
        public FileMetadataResponse(CallContext context, FileInfo fi, string checksum)
            : base(context)
        {
            Metadata = new RalmeNex.Transfer.FileMetadata(fi, checksum);
        }

        [ProtoBuf.ProtoMember(1)]
        public RalmeNex.Transfer.FileMetadata Metadata { get; set; }

        /// <summary>
        /// Replaces the whole Metadata object rather than changing the existing one, which lets a
        /// response built from only a context be filled in later.
        /// </summary>
        public void SetMetadata(FileInfo fi, string checksum)
            => Metadata = new RalmeNex.Transfer.FileMetadata(fi, checksum);
    }

    [ProtoBuf.ProtoContract]
    public class MaxRequestLengthResponse : Response
    {
        public static int ProtoBufKey => 206;
        public static MaxRequestLengthResponse Create(CallContext context)
            => new MaxRequestLengthResponse(context);

        public MaxRequestLengthResponse() : this(null) { }

        public MaxRequestLengthResponse(CallContext context)
            : base(context)
        { }

        /// <summary>
        /// A 64-bit value, so lengths above the Int32 range fit.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public long MaxRequestLength { get; set; }
    }

    [ProtoBuf.ProtoContract]
    public class ZipResponse : Response
    {
        public static int ProtoBufKey => 207;
        public static ZipResponse Create(CallContext context)
            => new ZipResponse(context);

        public ZipResponse() : this(null) { }

        public ZipResponse(CallContext context)
            : base(context)
        { }

        /// <summary>
        /// Holds the size of the produced archive as a long, so archives larger than 2 GB can be
        /// reported.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public long ArchiveSize { get; set; }
    }

    [ProtoBuf.ProtoContract]
    public class ClearDirectoryResponse : Response
    {
        public static int ProtoBufKey => 209;
        public static ClearDirectoryResponse Create(CallContext context)
            => new ClearDirectoryResponse(context);

        public ClearDirectoryResponse() : this(null) { }

        public ClearDirectoryResponse(CallContext context)
            : base(context)
        { }
    }

    [ProtoBuf.ProtoContract]
    public class EnsurePathExistsResponse : Response
    {
        public static int ProtoBufKey => 210;
        public static EnsurePathExistsResponse Create(CallContext context)
            => new EnsurePathExistsResponse(context);

        public EnsurePathExistsResponse() : this(null) { }

        public EnsurePathExistsResponse(CallContext context)
            : base(context)
        { }
    }
}
