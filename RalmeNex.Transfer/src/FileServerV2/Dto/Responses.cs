/*
 * Four protobuf-net response messages for file-server calls, each deriving from Response and built
 * around a CallContext. Each type exposes a fixed integer key through a static ProtoBufKey
 * property and offers a static Create factory that forwards to its context constructor. The
 * parameterless constructor chains with a null context so protobuf-net can instantiate the type
 * when deserializing.
 */
using RalmeNex.Rpc;
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace RalmeNex.Transfer.FileServerV2.Dto
{
    [ProtoContract]
    public class DirectoryListingResponse : Response
    {
        /// <summary>
        /// The key is a per-type constant, running 211 to 214 across this file, so each response
        /// type keeps a distinct value.
        /// </summary>
        public static int ProtoBufKey
        {
            get
            {
                return 211;
            }
        }

        public static DirectoryListingResponse Create(CallContext context)
        {
            return new DirectoryListingResponse(context);
        }

        public DirectoryListingResponse()
            : this(null) { }

        public DirectoryListingResponse(CallContext context)
            : base(context) { }

        /// <summary>
        /// ProtoMember tag numbers are part of the wire format; renumbering them breaks
        /// compatibility with peers already encoding these tags.
        /// </summary>
        [ProtoMember(1)]
        public Int32 Depth { get; set; }

        [ProtoMember(2)]
        public DirectoryMetadata Listing { get; set; }
    }

    [ProtoContract]
    public class GetPathResponse : Response
    {
        public static int ProtoBufKey
        {
            get
            {
                return 212;
            }
        }

        public static GetPathResponse Create(CallContext context)
        {
            return new GetPathResponse(context);
        }

        public GetPathResponse()
            : this(null) { }

        public GetPathResponse(CallContext context)
            : base(context) { }

        [ProtoMember(1)]
        public String Path { get; set; }
    }

    [ProtoContract]
    public class CopyFileResponse : Response
    {
        public static int ProtoBufKey
        {
            get
            {
                return 213;
            }
        }

        public static CopyFileResponse Create(CallContext context)
        {
            return new CopyFileResponse(context);
        }

        public CopyFileResponse()
            : this(null) { }

        /// <summary>
        /// CopyFileResponse declares no payload members, so its reply carries only what the base
        /// Response holds.
        /// </summary>
        public CopyFileResponse(CallContext context)
            : base(context) { }

    }

    [ProtoContract]
    public class GetFileSetResponse : Response
    {
        public static int ProtoBufKey
        {
            get
            {
                return 214;
            }
        }

        public static GetFileSetResponse Create(CallContext context)
        {
            return new GetFileSetResponse(context);
        }

        public GetFileSetResponse()
            : this(null) { }

        public GetFileSetResponse(CallContext context)
            : base(context) { }

        /// <summary>
        /// Files is never initialized here, so expect null rather than an empty list when nothing
        /// was set.
        /// </summary>
        [ProtoMember(1)]
        public List<RalmeNex.Transfer.FileMetadata> Files { get; set; }
    }
}
