using System;
using System.Linq;
using ServiceStack.ServiceHost;
using ServiceStack.Text;
using ServiceStack;
using ServiceStack.ServiceInterface;
using RalmeNex.Crypto;
using RalmeNex.Web.Services.Common;
using RalmeNex.Rpc;
using Request = RalmeNex.Rpc.Request;
using Response = RalmeNex.Rpc.Response;

namespace RalmeNex.CryptoV2.Dto
{
    #region SignedRequest

    [Route("/signedrequest", "ANY")]
    public class SignedRequest : IReturn<SignedResponse>
    {
        /// <summary>
        /// The requested type.
        /// </summary>
        public Type Type { get; set; }

        /// <summary>
        /// The message body.
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// The signed data.
        /// </summary>
        public string Signature { get; set; }

        /// <summary>
        /// The id of the public key used to sign the data.  It provides a reference on the
        /// receiver to the actual public key, and helps to manage the encryption and security
        /// of the model.
        /// </summary>
        public string PublicKeyHash { get; set; }

        /// <summary>
        /// Generates a signed request from a request dto.
        /// </summary>
        /// <typeparam name="T">The type being marshalled.</typeparam>
        /// <param name="request">The request dto.</param>
        /// <returns></returns>
        public static SignedRequest ToSignedRequest<T>(T request)
            where T : Request
        {
            return null;
        }

        /// <summary>
        /// This method generates a true request DTO from the <see cref="SignedRequest"/>.
        /// </summary>
        /// <param name="ks">The key set of the encrypting object.</param>
        /// <returns>The request object.</returns>
        public object ToRequestDto(KeySet ks)
        {
            object result = null;

            // first, marshal the request namespace using the signed object's Namespace
            Type returnType = Type.GetType(string.Format("{0}.{1}", typeof(SignedRequest).Namespace, Type.Name));
            if (returnType == null) throw new InvalidOperationException(string.Format("Type not found: [{0}]", Type.Name));

            // need to ensure that the data is authentic before marshalling, or just leave it unmarshalled...
            byte[] bodyBytes = System.Convert.FromBase64String(Body);
            byte[] signature = System.Convert.FromBase64String(Signature);
            bool verified = ks.Verify(bodyBytes, signature, PublicKeyHash);

            if (verified)
            {
                result = JsonSerializer.DeserializeFromString(System.Text.Encoding.UTF8.GetString(bodyBytes), returnType);
            }

            return result;
        }
    }

    #endregion
    #region SignedResponse

    public class SignedResponse : Response
    {
        #region ctor

        public SignedResponse()
            : this(null)
        {

        }

        public SignedResponse(CallContext context)
            : base(context)
        {
        }

        #endregion

        /// <summary>
        /// The requested type.
        /// </summary>
        public Type Type { get; set; }

        /// <summary>
        /// The message body.
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// The signed data.
        /// </summary>
        public string Signature { get; set; }

        /// <summary>
        /// The id of the public key used to sign the data.  It provides a reference on the
        /// receiver to the actual public key, and helps to manage the encryption and security
        /// of the model.
        /// </summary>
        public string PublicKeyHash { get; set; }

        public T ToResponseDto<T>(KeySet ks) where T : Response
        {
            T response = default(T);

            bool verified = ks.Verify(Body, Signature, PublicKeyHash);

            return response;
        }

        public static SignedResponse ToSignedResponse(KeySet ks, object responseDto)
        {
            string responseData = responseDto.ToJson();

            return null;
        }
    }

    #endregion
    #region SignedMessageService

    public class SignedMessageService : SecuredService
    {
        public object Any(SignedRequest request)
        {
            SignedResponse response = new SignedResponse();
            response.Begin();

            try
            {
                KeySet ks = this.Resolve<KeySet>();
                object requestDto = request.ToRequestDto(ks);
                if (requestDto == null)
                {
                    string message = string.Format("Message of type [{0}] from [{1}] was unverifiable!",
                        request.Type.FullName, Request.UserHostAddress);
                    Log.Warn(message);
                    response.End(-1, message);
                }
                else
                {
                    string message = string.Format("Message of type [{0}] from [{1}] was verified; processing.",
                        request.Type.FullName, Request.UserHostAddress);
                    if (Log.IsDebugEnabled) Log.Debug(message);
                    object responseDto = GetAppHost().Config.ServiceController.Execute(requestDto, RequestContext);
                    response = SignedResponse.ToSignedResponse(ks, responseDto);
                    response.End();
                }
            }
            catch (Exception ex)
            {
                response.End(-1, ex);
                Log.Error(ex);
            }

            return response;
        }
    }

    #endregion
}
