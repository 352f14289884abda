/*
 * Accepts an encrypted request envelope and has RequestProtector turn it into the plain request
 * DTO. It dispatches that DTO through the app host's service controller and returns the result
 * secured for the caller's public key hash. Unlike the key-management handlers, it logs failures
 * and rethrows them, leaving error reporting to ServiceStack. SetupProtobufSerializers registers
 * KeyData and the envelope types with protobuf-net, guarded by its own run-once flag.
 */
using System;
using ServiceStack.ServiceInterface;
using log4net;
using RalmeNex.Crypto.Configuration;
using System.Configuration;
using RalmeNex.Web.Services.Common;
using ProtoBuf.Meta;
using System.Diagnostics;

namespace RalmeNex.Crypto.Dto
{
    using Utilities = RalmeNex.Web.Services.Common.Utilities;

    public class EncryptionService : Service
    {
        private static ILog _log = LogManager.GetLogger(typeof(EncryptionService));
        private static bool _serializersInitialized = false;

        public object Any(EncryptedRequest request)
        {
            Stopwatch duration = new Stopwatch();
            duration.Start();
            EncryptedResponse response = null;
            try
            {
                // Type.GetType returns null for a name it cannot resolve. The resolved type serves
                // only as this existence check, since InterpretRequest receives the whole
                // envelope.
                Type msgType = Type.GetType(request.Type);
                if (msgType == null)
                {
                    if (_log.IsErrorEnabled)
                    {
                        _log.ErrorFormat("Unable to process encrypted request [{0}]; message type not found.", request.Type);
                    }
                    // An unknown type yields a null response, with no exception and no timing.
                    return null;
                }

                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Interpreting the incoming request to [{0}]", request.Type);
                }

                object verifiedMsg = RequestProtector.InterpretRequest(request);

                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Interpreted the incoming request to [{0}]", verifiedMsg.GetType().Name);
                }

                // Send the Request to the servicecontroller to get dispatched
                object v1Response = GetAppHost().Config.ServiceController.Execute(
                                                                verifiedMsg, RequestContext);

                // SecureResponse receives the PublicKeyHash the caller sent in the envelope, tying
                // the reply to the key that request named.
                response = RequestProtector.SecureResponse(v1Response, request.PublicKeyHash);
            }
            catch (Exception e)
            {
                _log.Error(String.Format("Unable to process encrypted request [{0}].", request.Type), e);
                // A bare throw keeps the original stack trace, and no response is built on
                // failure.
                throw;
            }
            if (response != null)
            {
                duration.Stop();
                // The duration is stored as TimeSpan text, for example 00:00:00.1250000 for 125
                // ms. This line relies on SecureResponse returning a response whose ProcessStatus
                // is set.
                response.ProcessStatus.Duration = duration.Elapsed.ToString();
            }
            return response;
        }

        public static void SetupProtobufSerializers(bool compile)
        {
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("Setting up Protobuf Serializers. Already run? [{0}]", _serializersInitialized);
            }

            if (!_serializersInitialized)
            {
                _serializersInitialized = true;

                Utilities.SetupProtobufSerializers(false);  // don't compile yet since we're still adding things.

                /***
                 * REQUESTS
                 * *****/
                Utilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(KeyData));

                MetaType requestMetaType = RuntimeTypeModel.Default[typeof(Request)];

                // EncryptedRequest and EncryptedResponse both take field number 300 under their
                // bases, distinct from the 400 and 401 that CryptoHostService uses. KeyData is
                // only added to the model, not registered as a subtype.
                Utilities.TryAddSubType(requestMetaType, 300, typeof(EncryptedRequest));
                Utilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(EncryptedRequest));

                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Request [{0}]", requestMetaType.Type.Name);
                    foreach (SubType st in requestMetaType.GetSubtypes())
                    {
                        _log.DebugFormat(" - SubType #[{0}] name[{1}]", st.FieldNumber, st.DerivedType.Type.Name);
                    }
                }

                /***
                 * RESPONSES 
                 * *****/
                MetaType responseMetaType = RuntimeTypeModel.Default[typeof(Response)];
                Utilities.TryAddSubType(responseMetaType, 300, typeof(EncryptedResponse));
                Utilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(EncryptedResponse));

                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Response [{0}]", responseMetaType.Type.Name);
                    foreach (SubType st in responseMetaType.GetSubtypes())
                    {
                        _log.DebugFormat(" - SubType #[{0}] name[{1}]", st.FieldNumber, st.DerivedType.Type.Name);
                    }
                }

                if (compile)
                {
                    RuntimeTypeModel.Default.CompileInPlace();
                }
            }
        }
    }
}
