/*
 * Request DTO that carries a FileSetBuilderConfig to POST /getfilesetV2, serialized with
 * protobuf-net, and is answered with a GetFileSetResponse.
 */
using RalmeNex.Transfer.FileServer;
using ProtoBuf;
using ServiceStack.ServiceHost;

namespace RalmeNex.Transfer.FileServerV2.Dto
{
    //******************************************************************************************** 
    [Route( "/getfilesetV2", "POST" )]
    [ProtoContract]
    public class GetFileSet : ReturnableTransferContextRequest<GetFileSetResponse>
    {
        //********************************************************************************************
        public static int ProtoBufKey
        {
            // Key 214 differs from the 212 and 213 returned by the sibling requests.
            get { return 214; }
        }

        [ProtoMember( 1 )]
        public FileSetBuilderConfig Config { get; set; }
    }
}
