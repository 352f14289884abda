/*
 * Defines a signed-message envelope and a service that checks it. The request carries a target
 * type, a Base64 JSON body, a Base64 signature and the signer's public key hash.
 * SignedMessageService resolves the KeySet and asks the request to verify and deserialize itself.
 * It reports an unverifiable message with error code -1; otherwise it dispatches the recovered DTO
 * through the app host's service controller. Exceptions become the response's ProcessStatus rather
 * than being rethrown.
 */
using System;
using ServiceStack.ServiceInterface;
using RalmeNex.Web.Services.Common;
using ServiceStack.ServiceHost;
using ServiceStack.Text;
using ServiceStack;

namespace RalmeNex.Crypto.Dto
{
    /// <summary>
    /// Request Dto to receive a message that is signed.
    /// </summary>
    [Route("/signedrequest", "ANY")]
    public class SignedRequest : IReturn<SignedResponse>
    {
        public Type Type { get; set; }
        public string Body { get; set; }
        public string Signature { get; set; }
        public string PublicKeyHash { get; set; }

        public static SignedRequest ToSignedRequest<T>(T request)
            where T : Request
        {
            return null;
        }

        public object ToRequestDto(KeySet ks)
        {
            object returnValue = null;
            // Only Type.Name is used, prefixed with this DTO namespace, so a type named
            // Registration resolves as RalmeNex.Crypto.Dto.Registration. Without an assembly name,
            // Type.GetType searches only the calling assembly and mscorlib.
            Type msgType = Type.GetType(string.Format("{0}.{1}", typeof(SignedRequest).Namespace, Type.Name));
            if (msgType == null)
            {
                throw new InvalidOperationException(string.Format("Type not found: [{0}]", Type.Name));
            }

            // FromBase64String throws FormatException for a malformed Body or Signature, and that
            // exception reaches the service's catch.
            byte[] bodyData = System.Convert.FromBase64String(Body);
            byte[] sigData = System.Convert.FromBase64String(Signature);

            bool verify = ks.Verify(bodyData, sigData, PublicKeyHash);

            // Only a verified body is decoded as UTF-8 JSON into msgType. A failed check returns
            // null, which the service treats as unverifiable.
            if (verify)
            {
                returnValue = ServiceStack.Text.JsonSerializer.DeserializeFromString(System.Text.Encoding.UTF8.GetString(bodyData), msgType);
            }
            return returnValue;
        }
    }

    /// <summary>
    /// Response Dto that shows a Request was Signed.
    /// </summary>
    public class SignedResponse : Response
    {
        public SignedResponse() : this(null) { }
        public SignedResponse(string requestId) : base(requestId)
        {
        }
        public Type Type { get; set; }
        public string Body { get; set; }
        public string Signature { get; set; }
        public string PublicKeyHash { get; set; }

        public T ToResponseDto<T>(KeySet ks)
            where T : Response
        {
            T returnValue = default(T);
            bool verify = ks.Verify(Body, Signature, PublicKeyHash);

            return returnValue;
        }

        public static SignedResponse ToSignedResponse(KeySet ks, object responseDto)
        {
            string dtoString = responseDto.ToJson();
            return null;
        }
    }

    /// <summary>
    /// Service that receives signed messages.
    /// </summary>
    public class SignedMessageService : SecuredService
    {
        public object Any(SignedRequest request)
        {
            System.Diagnostics.Stopwatch duration = new System.Diagnostics.Stopwatch();
            duration.Start();
            SignedResponse response = new SignedResponse();
            try
            {
                KeySet ks = this.Resolve<KeySet>();

                object msg = request.ToRequestDto(ks);
                if (msg == null)
                {
                    string text = string.Format("Message of type [{0}] from [{1}] was unverifiable!", request.Type.FullName, Request.UserHostAddress);
                    base.Log.Warn(text);
                    // The error code and text go into the response's existing ProcessStatus. The
                    // message is answered this way rather than rejected with an exception.
                    response.ProcessStatus.ErrorCode = "-1";
                    response.ProcessStatus.Message = text;
                }
                else
                {
                    string text = string.Format("Message of type [{0}] from [{1}] was verified; processing.", request.Type.FullName, Request.UserHostAddress);
                    if (base.Log.IsDebugEnabled) { base.Log.Debug(text); }

                    // Execute the request
                    object responseDto = GetAppHost().Config.ServiceController.Execute(msg, RequestContext);

                    // sign the response
                    response = SignedResponse.ToSignedResponse(ks, responseDto);
                }
            }
            catch (Exception exc)
            {
                // A ProcessStatus built from the exception replaces whatever status the response
                // had.
                response.ProcessStatus = new ProcessStatus(exc);
                base.Log.Error(exc);
            }

            duration.Stop();
            response.ProcessStatus.Duration = duration.Elapsed.ToString();
            return response;
        }
    }
}
