// 1st Party 
using RalmeNex.Rpc;

// 3rd Party
using ProtoBuf;

namespace RalmeNex.CryptoV2.Dto
{
    [ProtoContract]
    public class SharedKeyResponse : Response
    {

        #region Proto Buff Properties

        public static int ProtoBufKey
        {
            get
            {
                return 401;
            }
        }
        #endregion

        #region Create Routine

        public static SharedKeyResponse Create(CallContext context)
        {
            return new SharedKeyResponse(context);
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Unlike the sibling responses, this parameterless constructor is public, so any code can
        /// create one without a context; it forwards null to the base, and protobuf-net also uses
        /// it when deserializing.
        /// </summary>
        public SharedKeyResponse() : this(null)
        {

        }

        public SharedKeyResponse(CallContext context) :
            base(context)
        {

        }

        #endregion

        #region Properties

        /// <summary>
        /// Raw key bytes, which protobuf-net writes as a length-prefixed bytes field under tag 1.
        /// </summary>
        [ProtoMember(1)]
        public byte[] SharedKey
        {
            get;
            set;
        }

        #endregion

    }

}
