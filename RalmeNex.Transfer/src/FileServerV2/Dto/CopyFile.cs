/*
 * Request DTO for copying a file, sent as POST to /copyfileV2 and serialized with protobuf-net;
 * the generic base types its reply as CopyFileResponse.
 */
using ProtoBuf;
using ServiceStack.ServiceHost;

namespace RalmeNex.Transfer.FileServerV2.Dto
{
    //********************************************************************************************
    [Route( "/copyfileV2", "POST" )]
    [ProtoContract]
    public class CopyFile : ReturnableTransferContextRequest<CopyFileResponse>
    {
        //********************************************************************************************
        public static int ProtoBufKey
        {
            get { return 213; }
        }

        /// <summary>
        /// Field tags 1 to 3 fix each property's identity on the wire, so renumbering them breaks
        /// peers using the old tags.
        /// </summary>
        [ProtoMember( 1 )]
        public string FilePath { get; set; }

        [ProtoMember( 2 )]
        public string CopyPath { get; set; }

        [ProtoMember( 3 )]
        public bool Overwrite { get; set; }
    }
}
