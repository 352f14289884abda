/*
 * Accepts an encrypted envelope and unwraps it with RequestProtector into the request DTO it
 * carries. It runs that DTO through ServiceStack's service controller under the current request
 * context, as if it had arrived directly. It then wraps the result again with RequestProtector for
 * the caller's public key hash. A timing trail covers the whole round trip and replaces the
 * response's own timing. A static, run-once setup registers the envelope types with protobuf-net's
 * default model.
 */
using System;
using ServiceStack.ServiceInterface;
using System.Security.Cryptography;
using RalmeNex.Injection;
using RalmeNex.Rpc;
using RalmeNex.Crypto;
using ProtoBuf;
using RalmeNex.Web.Services.Common;
using RalmeNex.Diagnostics.Timing;

namespace RalmeNex.CryptoV2.Dto
{
    #region EncryptionService

    public class EncryptionService : Service
    {
		private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(EncryptionService));

		/// <summary>
		/// Processes an incoming secured and encrypted request.
		/// </summary>
		/// <param name="request">The <see cref="EncryptedRequest"/>.</param>
		/// <returns>A <see cref="EncryptedResponse"/>.</returns>
		public object Any(
			EncryptedRequest request
			)
		{
            TimingTrail totalTiming = new TimingTrail();
            totalTiming.Start();
			EncryptedResponse response = null;

			try
			{
				// Type.GetType needs an assembly-qualified name for types outside this assembly
				// and mscorlib. When it finds nothing, the error is only logged and the method
				// returns null. The type found is used only for this check.
				Type tRequest = Type.GetType(request.Type);
				if (tRequest == null)
				{
					if (_log.IsErrorEnabled) _log.ErrorFormat("Unable to process encrypted request [{0}]; message type not found.", request.Type);
				}
				else
				{
					if (_log.IsDebugEnabled) _log.DebugFormat("Interpreting the incoming request to [{0}]", request.Type);
					object requestDto = RequestProtector.InterpretRequest(request);
					if (_log.IsDebugEnabled) _log.DebugFormat("Interpreted the incoming request to [{0}]", requestDto.GetType().Name);
					object actualResult = GetAppHost().Config.ServiceController.Execute(requestDto, RequestContext);

					// Sealed for the hash the caller sent, so the reply goes back under the same
					// peer key entry.
					response = RequestProtector.SecureResponse(
						actualResult, 
						request.PublicKeyHash
						);
                    response.CallingContext.OverrideTiming(totalTiming);
					response.End();
				}
			}
			catch (Exception ex)
			{
				if (_log.IsErrorEnabled) _log.Error(string.Format("Unable to process encrypted request [{0}].", request.Type), ex);
				// Any failure before the response exists, whether in unwrapping, executing or
				// sealing, is rethrown to ServiceStack. Only later failures, at the timing
				// override or End, are reported inside the response.
				if (response != null)
				{
					response.End(ex);
				}
				else
				{
					throw;
				}
			}

			return response;
		}

		#region protobuf serializer init
		
		static bool _serializersInitialized = false;
		
		public static void SetupProtobufSerializers(bool compile)
		{
			if (_log.IsDebugEnabled)
				_log.DebugFormat("Setting up Protobuf Serializers. Already run? [{0}]", _serializersInitialized);
			
			if (!_serializersInitialized)
			{
				_serializersInitialized = true;

				// run the base add
				Web.Services.Common.Utilities.SetupProtobufSerializers(false);
				
				// Dto.AuditableRequest
				var requestType = ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(RalmeNex.Rpc.AuditableRequest)];
				// EncryptedRequest and EncryptedResponse share key 301, which does not clash
				// because they are subtypes of different bases.
				Web.Services.Common.Utilities.TryAddSubType(requestType, EncryptedRequest.ProtoBufKey, typeof(EncryptedRequest));
				if (_log.IsDebugEnabled)
				{
					_log.DebugFormat("Request [{0}]", requestType.Type.Name);
					foreach (var subType in requestType.GetSubtypes())
					{
						_log.DebugFormat(" - SubType #[{0}] name[{1}]", subType.FieldNumber, subType.DerivedType.Type.Name);
					}
				}
				
				// Dto.Response
				var responseType = ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(RalmeNex.Rpc.Response)];
				Web.Services.Common.Utilities.TryAddSubType(responseType, EncryptedResponse.ProtoBufKey, typeof(EncryptedResponse));
				if (_log.IsDebugEnabled)
				{
					_log.DebugFormat("Response [{0}]", responseType.Type.Name);
					foreach (var subType in responseType.GetSubtypes())
					{
						_log.DebugFormat(" - SubType #[{0}] name[{1}]", subType.FieldNumber, subType.DerivedType.Type.Name);
					}
				}
				
				if (compile)
				{
					ProtoBuf.Meta.RuntimeTypeModel.Default.CompileInPlace();
				}
			}
		}
		
		#endregion
    }

    #endregion
}
