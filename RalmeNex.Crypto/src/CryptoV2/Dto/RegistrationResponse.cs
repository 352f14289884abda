/*
 * Protobuf-serialized reply that returns a public key as XML text together with a hash string.
 * Code builds it through Create with the caller's context, and deserialization goes through the
 * private constructor with a null context.
 */
using System;

// 1st Party 
using RalmeNex.Rpc;

// 3rd Party
using ProtoBuf;

namespace RalmeNex.CryptoV2.Dto
{
    [ProtoContract]
    public class RegistrationResponse : Response
    {

        #region Proto Buff Properties

        public static int ProtoBufKey
        {

            get
            {
                // Differs from the 400, 401 and 403 returned by the sibling response types, so
                // each of the four has its own key.
                return 402;
            }
        }

        #endregion

        #region Create Routine

        public static RegistrationResponse Create(CallContext context)
        {
            return new RegistrationResponse(context);
        }

        #endregion

        #region Constructors

        private RegistrationResponse() : this(null)
        {

        }

        public RegistrationResponse(CallContext context) :
            base(context)
        {

        }

        #endregion

        #region Properties

        [ProtoMember(1)]
        public String PublicKeyXML
        {
            get;
            set;
        }

        /// <summary>
        /// Tags 1 and 2 fix each property's identity on the wire, so they must stay unique and
        /// unchanged.
        /// </summary>
        [ProtoMember(2)]
        public String PublicKeyHash
        {
            get;
            set;
        }

        #endregion

    }

}
