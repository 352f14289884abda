// 1st Party 
using RalmeNex.Rpc;

// 3rd Party
using ProtoBuf;

namespace RalmeNex.CryptoV2.Dto
{
    /// <summary>
    /// Declares no serialized members of its own, so its payload is only what the base Response
    /// serializes; its ProtoBufKey of 403 sets it apart from the sibling responses.
    /// </summary>
    [ProtoContract]
    public class UnRegistrationResponse : Response
    {

        #region Proto Buff Properties

        public static int ProtoBufKey
        {

            get
            {
                return 403;
            }
        }

        #endregion

        #region Create Routine

        public static UnRegistrationResponse Create(CallContext context)
        {
            return new UnRegistrationResponse(context);
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Private so that callers go through Create or the context constructor, while protobuf-net
        /// can still use it for deserialization; it passes a null context to the base.
        /// </summary>
        private UnRegistrationResponse() : this(null)
        {

        }

        public UnRegistrationResponse(CallContext context) :
            base(context)
        {

        }

        #endregion

    }

}
