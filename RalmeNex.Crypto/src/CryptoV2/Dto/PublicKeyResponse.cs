/*
 * Protobuf-serialized reply that carries one public key string on top of the base Response. Code
 * builds it through Create with a call context, and the serializer rebuilds it through the private
 * parameterless constructor, which passes a null context.
 */
using System;

// 1st Party 
using RalmeNex.Rpc;

// 3rd Party
using ProtoBuf;

namespace RalmeNex.CryptoV2.Dto
{
    #region Response Objects

    [ProtoContract]
    public class PublicKeyResponse : Response
    {

        #region Proto Buff Properties

        public static int ProtoBufKey
        {
            
            get
            {
                return 400;
            }
        }

        #endregion

        #region Create Routine

        public static PublicKeyResponse Create(CallContext context)
        {
            return new PublicKeyResponse(context);
        }

        #endregion

        #region Constructors

        private PublicKeyResponse() : this(null)
        {

        }

        public PublicKeyResponse(CallContext context) :
            base(context)
        {

        }

        #endregion

        #region Properties

        /// <summary>
        /// Tag 1 is fixed on the wire, so renumbering it stops already serialized payloads from
        /// reading back into this property.
        /// </summary>
        [ProtoMember(1)]
        public String PublicKey
        {
            get;
            set;
        }

        #endregion

    }

    #endregion

}
