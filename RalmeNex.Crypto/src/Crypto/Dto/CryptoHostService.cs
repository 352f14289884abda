/*
 * Serves key-management calls through ServiceStack: clients can fetch the host's public key or its
 * shared symmetric key. V1 registration and unregistration requests are translated into CryptoV2
 * DTOs and dispatched in-process through the app host's service controller. Each handler times
 * itself and writes an audit entry. On any exception it audits again, records the exception in the
 * response and logs it, so callers get a response object rather than an error.
 * SetupProtobufSerializers registers the V1 request and response types as protobuf-net subtypes of
 * the shared Request and Response bases.
 */
using System;
using log4net;
using RalmeNex.Web.Services.Common;
using System.Diagnostics;
using ProtoBuf.Meta;
using ServiceStack.ServiceInterface;

namespace RalmeNex.Crypto.Dto
{
    using Utilities = RalmeNex.Web.Services.Common.Utilities;

    /// <summary>
    /// This service provides remote clients with necessary registration 
    /// and key management support, sort of part of a Key Management System
    /// or KMS.
    /// </summary>
    public class CryptoHostService : Service
    {
        private static ILog _log = LogManager.GetLogger(typeof(CryptoHostService));
        /// <summary>
        /// Makes SetupProtobufSerializers run its registrations once per AppDomain. It is separate
        /// from the flag in EncryptionService, which registers other subtypes.
        /// </summary>
        private static bool _serializersInitialized = false;

        public object Post(PublicKey request)
        {
            Stopwatch duration = new Stopwatch();
            duration.Start();
            // The audit entry is queued before the key is fetched, so it records the attempt even
            // when the lookup fails.
            request.AuditActivityAsync("Returning public key to {0}.", Request.UserHostAddress);
            PublicKeyResponse response = new PublicKeyResponse(request.Id);
            try
            {
                // The KeySet comes from the ServiceStack IoC container. Any exception from
                // resolving it or reading its key falls into the catch below.
                KeySet keys = this.TryResolve<KeySet>();
                // ToXmlString(false) exports only the public parameters of the asymmetric key, not
                // the private ones.
                response.PublicKey = keys.AsymmetricKey.ToXmlString(false);
            }
            catch (Exception e)
            {
                request.AuditActivityAsync("Returning public key to [{0}] failed: {1}.", Request.UserHostAddress, e);
                response.SetException(e);

                _log.Error(e);
            }
            // Elapsed time is stamped on both the success and the failure path, and covers
            // auditing, lookup and error handling.
            duration.Stop();
            response.SetElapsedTime(duration.Elapsed);
            return response;
        }

        public object Post(SharedKey request)
        {
            Stopwatch duration = new Stopwatch();
            duration.Start();
            request.AuditActivityAsync("Returning shared key to {0}.", Request.UserHostAddress);
            SharedKeyResponse response = new SharedKeyResponse(request.Id);
            try
            {
                KeySet keys = this.TryResolve<KeySet>();
                // The shared symmetric key is returned exactly as the KeySet holds it.
                response.SharedKey = keys.SharedSymKey;
            }
            catch (Exception e)
            {
                request.AuditActivityAsync("Returning shared key to [{0}] failed: {1}.", Request.UserHostAddress, e);
                response.SetException(e);

                _log.Error(e);
            }
            duration.Stop();
            response.SetElapsedTime(duration.Elapsed);
            return response;
        }

        public object Post(Registration request)
        {
            Stopwatch duration = new Stopwatch();
            duration.Start();
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("V1 Registration request from [{0}] with context [{1}] registration context [{2}] version [{3}].",
                                    Request.RemoteIp, request.Context, request.RegistrationContext, request.Version);
            }
            request.AuditActivityAsync("V1 Registration request from [{0}] with context [{1}] registration context [{2}] version [{3}].",
                                    Request.RemoteIp, request.Context, request.RegistrationContext, request.Version);
            // Unlike the key handlers, this response is built without the request id. RequestId is
            // filled only from the V2 response, so a failed call leaves it unset.
            RegistrationResponse response = new RegistrationResponse();
            try
            {
                // V1 fields are copied one-to-one. The V1 request Id goes into the V2
                // CallingContext, so the V2 handler sees the same request identity.
                RalmeNex.CryptoV2.Dto.Registration v2Reg = new RalmeNex.CryptoV2.Dto.Registration();
                v2Reg.CallingContext.Id = request.Id;
                v2Reg.Context = request.Context;
                v2Reg.RegistrationContext = request.RegistrationContext;
                v2Reg.PublicKeyHash = request.PublicKeyHash;
                v2Reg.PublicKeyXML = request.PublicKeyXML;
                v2Reg.Version = request.Version;

                // Execute dispatches the V2 DTO to whichever service handles it, using the current
                // request context. The cast throws InvalidCastException, caught below, if that
                // handler returns another type.
                RalmeNex.CryptoV2.Dto.RegistrationResponse v2Response = (RalmeNex.CryptoV2.Dto.RegistrationResponse)GetAppHost().Config.ServiceController.Execute(
                                                                v2Reg, RequestContext);
                response.RequestId = v2Response.CallingContext.Id;
                // The V2 status is converted into the V1 ProcessStatus type through its
                // constructor.
                response.ProcessStatus = new ProcessStatus(v2Response.ProcessStatus);
                response.PublicKeyHash = v2Response.PublicKeyHash;
                response.PublicKeyXML = v2Response.PublicKeyXML;
            }
            catch (Exception e)
            {
                request.AuditActivityAsync("Returning V1 Registration to [{0}] with context [{1}] registration context [{2}] failed: {3}.",
                                        Request.RemoteIp, request.Context, request.RegistrationContext, e);
                response.SetException(e);

                if (_log.IsErrorEnabled) { _log.Error(e); }
            }
            duration.Stop();
            response.SetElapsedTime(duration.Elapsed);
            return response;
        }

        [Obsolete("Method is deprecated, please use CryptoV2.Dto objects instead")]
        public object Post(UnRegistration request)
        {
            Stopwatch duration = new Stopwatch();
            duration.Start();
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("V1 UnRegistration request from [{0}] with context [{1}] registration context [{2}].",
                                    Request.RemoteIp, request.Context, request.RegistrationContext);
            }
            request.AuditActivityAsync("V1 UnRegistration request from [{0}] with context [{1}] registration context [{2}].",
                                    Request.RemoteIp, request.Context, request.RegistrationContext);
            UnRegistrationResponse response = new UnRegistrationResponse();
            try
            {
                // Only the id, the two contexts and the key hash are copied. Unlike registration,
                // no public key XML travels in either direction.
                RalmeNex.CryptoV2.Dto.UnRegistration v2UnReg = new RalmeNex.CryptoV2.Dto.UnRegistration();
                v2UnReg.CallingContext.Id = request.Id;
                v2UnReg.Context = request.Context;
                v2UnReg.RegistrationContext = request.RegistrationContext;
                v2UnReg.PublicKeyHash = request.PublicKeyHash;

                RalmeNex.CryptoV2.Dto.UnRegistrationResponse v2Response = (RalmeNex.CryptoV2.Dto.UnRegistrationResponse)GetAppHost().Config.ServiceController.Execute(
                                                                v2UnReg, RequestContext);
                response.RequestId = v2Response.CallingContext.Id;
                response.ProcessStatus = new RalmeNex.Web.Services.Common.ProcessStatus(v2Response.ProcessStatus);
            }
            catch (Exception e)
            {
                request.AuditActivityAsync("Returning V1 UnRegistration to [{0}] with context [{1}] registration context [{2}] failed: {3}.",
                                        Request.RemoteIp, request.Context, request.RegistrationContext, e);
                response.SetException(e);

                if (_log.IsErrorEnabled) { _log.Error(e); }
            }
            duration.Stop();
            response.SetElapsedTime(duration.Elapsed);
            return response;
        }

        /// <summary>
        /// The compile flag decides whether the default RuntimeTypeModel is compiled in place after
        /// the V1 types are added. Passing false lets other setups add their types first.
        /// </summary>
        public static void SetupProtobufSerializers(bool compile)
        {
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("Setting up V1 Protobuf Serializers. Already run? [{0}]", _serializersInitialized);
            }

            if (!_serializersInitialized)
            {
                // The flag is set before any registration. If a later step throws, a second call
                // skips the work instead of retrying it.
                _serializersInitialized = true;

                Utilities.SetupProtobufSerializers(false);  // don't compile yet since we're still adding things.

                /***
                 * REQUESTS
                 * *****/
                MetaType requestMetaType = RuntimeTypeModel.Default[typeof(Request)];

                // Subtype field numbers identify the derived type on the wire, so 400 and 401 must
                // stay fixed and distinct from other subtypes of Request. EncryptionService uses
                // 300.
                Utilities.TryAddSubType(requestMetaType, 400, typeof(Registration));
                Utilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(Registration));
                Utilities.TryAddSubType(requestMetaType, 401, typeof(UnRegistration));
                Utilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(UnRegistration));

                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("V1 Request [{0}]", requestMetaType.Type.Name);
                    // Lists every subtype registered so far on Request, including those added by
                    // other setups.
                    foreach (SubType st in requestMetaType.GetSubtypes())
                    {
                        _log.DebugFormat(" - SubType #[{0}] name[{1}]", st.FieldNumber, st.DerivedType.Type.Name);
                    }
                }

                /***
                 * RESPONSES 
                 * *****/
                MetaType responseMetaType = RuntimeTypeModel.Default[typeof(Response)];
                // Responses reuse 400 and 401, because numbers only need to be unique within each
                // base type. 400 pairs Registration with RegistrationResponse, and 401 pairs
                // UnRegistration with UnRegistrationResponse.
                Utilities.TryAddSubType(responseMetaType, 400, typeof(RegistrationResponse));
                Utilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(RegistrationResponse));
                Utilities.TryAddSubType(responseMetaType, 401, typeof(UnRegistrationResponse));
                Utilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(UnRegistrationResponse));

                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("V1 Response [{0}]", responseMetaType.Type.Name);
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
