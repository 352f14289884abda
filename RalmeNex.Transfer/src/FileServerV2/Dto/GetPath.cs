/*
 * Request DTO that sends one PathContext string to POST /getpathV2 with protobuf-net
 * serialization; the generic base ties it to a GetPathResponse.
 */
using ProtoBuf;
using ServiceStack.ServiceHost;

namespace RalmeNex.Transfer.FileServerV2.Dto
{
    //********************************************************************************************
    [Route( "/getpathV2", "POST" )]
    [ProtoContract]
    public class GetPath : ReturnableTransferContextRequest<GetPathResponse>
    {
        //********************************************************************************************
        public static int ProtoBufKey
        {
            get { return 212; }
        }

        /// <summary>
        /// Tag 1 identifies this field on the wire.
        /// </summary>
        [ProtoMember( 1 )]
        public string PathContext { get; set; }
    }
}
