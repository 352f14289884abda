/*
 * Exposes the key exchange as four ServiceStack POST handlers. Two hand out parts of the KeySet
 * resolved from the container. The other two copy a registration or unregistration DTO into the
 * matching RalmeNex.Crypto request and pass it to the CryptoHost that ServiceLocator gives for its
 * registration context. Each handler audits the call and creates its response through the response
 * type's Start. On any exception it audits, logs and ends that response with the error, so
 * failures reach the caller inside the response rather than as a thrown exception. A static,
 * run-once setup registers the DTO subtypes with the protobuf-net default model.
 */
using System;
using System.Linq;
using ServiceStack.ServiceInterface;
using System.IO;
using System.Security.Cryptography;
using RalmeNex.Injection;
using RalmeNex.Rpc;
using RalmeNex.Crypto;
using RalmeNex.Web.Services.Common;
using AuditableRequest = RalmeNex.Rpc.AuditableRequest;
using Response = RalmeNex.Rpc.Response;

namespace RalmeNex.CryptoV2.Dto
{
    using ServiceLocator = RalmeNex.Crypto.ServiceLocator;

    #region CryptoHostService

    public class CryptoHostService : Service
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(CryptoHostService));

        /// <summary>
        /// Reassigned at the start of each registration or unregistration and used only within that
        /// call.
        /// </summary>
        CryptoHost _host = null;

        #region ctor

        public CryptoHostService()
        {
        }

        #endregion


        #region Post - PublicKey

        public object Post(PublicKey request)
        {
            AuditableRequest.AuditActivityAsync(request, "Returning public key to {0}.", Request.UserHostAddress);

            var response = PublicKeyResponse.Start(request, PublicKeyResponse.Create);
            response.Begin();

            try
            {
                KeySet keySet = TryResolve<KeySet>();
                // Passing false to ToXmlString exports only the public RSA parameters, so the
                // private key never leaves through this handler.
                response.PublicKey = keySet.AsymmetricKey.ToXmlString(false);
                response.End();
            }
            catch (Exception ex)
            {
                AuditableRequest.AuditActivityAsync(request, "Returning public key to [{0}] failed: {1}.", Request.UserHostAddress, ex);
                response.End(ex);
                _log.Error(ex);
            }

            return response;
        }

        #endregion

        #region Post - SharedKey

        public object Post(SharedKey request)
        {
            AuditableRequest.AuditActivityAsync(request, "Returning shared key to {0}.", Request.UserHostAddress);

            var response = SharedKeyResponse.Start(request, SharedKeyResponse.Create);

            try
            {
                KeySet keySet = TryResolve<KeySet>();
                response.SharedKey = keySet.SharedSymKey;
                response.End();
            }
            catch (Exception ex)
            {
                AuditableRequest.AuditActivityAsync(request, "Returning shared key to [{0}] failed: {1}.", 
                    Request.UserHostAddress, ex);
                response.End(-1, ex);
                _log.Error(ex);
            }

            return response;
        }

        #endregion
        #region Post - Registration

        public object Post(Registration request)
        {
            // The placeholders are out of argument order: {4} is the host name, while {2} and {3}
            // are the registration context and version, so adding an argument means checking every
            // index.
            string message = string.Format("Registration request from [{0}] with context [{1}] host name [{4}] registration context [{2}] version [{3}].",
                Request.RemoteIp, request.CallingContext, request.RegistrationContext, request.Version, request.HostName);
            AuditableRequest.AuditActivityAsync(request, message);

            var response = RegistrationResponse.Start(request, RegistrationResponse.Create);

            try
            {
                // Each call looks up the host for its own registration context, so each context is
                // admitted by its own registrator.
                this._host = ServiceLocator.GetCryptoHost(request.RegistrationContext);
                RalmeNex.Crypto.RegistrationRequest core = new RalmeNex.Crypto.RegistrationRequest(request.Version);
                core.PublicKeyHash = request.PublicKeyHash;
                core.PublicKeyXML = request.PublicKeyXML;
                core.RegistrationContext = request.RegistrationContext;
                // CallingContext is flattened to its string form because the core request holds it
                // as a string.
                core.CallingContext = request.CallingContext.ToString();
                // The source address comes from the transport, not from the DTO, and it is what
                // CryptoHost hands its registrator as the source.
                core.RemoteIp = Request.RemoteIp;
                core.HostName = request.HostName;
                core.RegistrationFrequency = request.RegistrationFrequency;
                core.FileTransferFrequency = request.FileTransferFrequency;

                // A refused registration throws UnauthorizedAccessException from CryptoHost. It
                // lands in the catch and is returned through response.End(ex), leaving
                // PublicKeyXML and PublicKeyHash unset.
                RalmeNex.Crypto.RegistrationResponse ret = this._host.Register(core);
                response.PublicKeyXML = ret.PublicKeyXML;
                response.PublicKeyHash = ret.PublicKeyHash;
                response.End();
            }
            catch (Exception ex)
            {
                string message2 = string.Format("Returning Registration to [{0}] with context [{1}] registration context [{2}] failed: {3}.",
                    Request.RemoteIp, request.CallingContext, request.RegistrationContext, ex);
                AuditableRequest.AuditActivityAsync(request, message2);

                response.End(ex);
                if (_log.IsErrorEnabled)
                {
                    _log.Error(ex);
                }
            }

            return response;
        }

        #endregion
        #region Post - UnRegistration

        public object Post(UnRegistration request)
        {
            if (_log.IsDebugEnabled)
                _log.DebugFormat("UnRegistration request from [{0}] with context [{1}] registration context [{2}].", 
                    Request.RemoteIp, request.CallingContext, request.RegistrationContext);
            AuditableRequest.AuditActivityAsync(request, 
                "UnRegistration request from [{0}] with context [{1}] registration context [{2}].",
                Request.RemoteIp, request.CallingContext, request.RegistrationContext);

            var response = UnRegistrationResponse.Start(request, UnRegistrationResponse.Create);

            try
            {
                this._host = ServiceLocator.GetCryptoHost(request.RegistrationContext);
                RalmeNex.Crypto.UnRegistrationRequest core = new RalmeNex.Crypto.UnRegistrationRequest();
                // Unregistration needs no key XML; only the hash is passed on, and a null hash
                // unregisters the context without removing any peer.
                core.PublicKeyHash = request.PublicKeyHash;
                core.RegistrationContext = request.RegistrationContext;
                core.CallingContext = request.CallingContext.ToString();
                core.RemoteIp = Request.RemoteIp;
                RalmeNex.Crypto.UnRegistrationResponse ret = this._host.UnRegister(core);
                response.End();
            }
            catch (Exception ex)
            {
                string message = string.Format("Returning UnRegistration to [{0}] with context [{1}] registration context [{2}] failed: {3}.",
                    Request.RemoteIp, request.CallingContext, request.RegistrationContext, ex);
                AuditableRequest.AuditActivityAsync(request, message);

                response.End(ex);
                if (_log.IsErrorEnabled)
                {
                    _log.Error(ex);
                }
            }

            return response;
        }

        #endregion


        #region protobuf serializer init

        /// <summary>
        /// Set before the work is done, so a second call is a no-op even if the first one threw
        /// partway.
        /// </summary>
        static bool _serializersInitialized = false;

        /// <summary>
        /// Registers the subtypes so that protobuf-net can serialize these DTOs through their base
        /// request and response types. When compile is true, it also compiles the default model
        /// once all of them are added.
        /// </summary>
        public static void SetupProtobufSerializers(bool compile)
        {
            // see if the serializers have been set up yet...
            if (_log.IsDebugEnabled)
                _log.DebugFormat("Setting up Protobuf Serializers. Already run? [{0}]", _serializersInitialized);

            if (!_serializersInitialized)
            {
                _serializersInitialized = true;

                // run the base add
                Web.Services.Common.Utilities.SetupProtobufSerializers(false);

                // Dto.AuditableRequest
                var requestType = ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(AuditableRequest)];
                // Subtype field numbers come from each DTO's static ProtoBufKey and must stay
                // unique among subtypes of the same base. The base setup above runs with compile
                // false, so compiling happens once, at the end.
                Web.Services.Common.Utilities.TryAddSubType(requestType, Registration.ProtoBufKey, typeof(Registration));
                Web.Services.Common.Utilities.TryAddSubType(requestType, UnRegistration.ProtoBufKey, typeof(UnRegistration));
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Request [{0}]", requestType.Type.Name);
                    // A debug-only dump of every subtype's field number and name, useful for
                    // spotting key clashes.
                    foreach (var subType in requestType.GetSubtypes())
                    {
                        _log.DebugFormat(" - SubType #[{0}] name[{1}]", subType.FieldNumber, subType.DerivedType.Type.Name);
                    }
                }

                // Dto.Response
                var responseType = ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(Response)];
                Web.Services.Common.Utilities.TryAddSubType(responseType, RegistrationResponse.ProtoBufKey, typeof(RegistrationResponse));
                Web.Services.Common.Utilities.TryAddSubType(responseType, UnRegistrationResponse.ProtoBufKey, typeof(UnRegistrationResponse));
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Response [{0}]", responseType.Type.Name);
                    foreach (var subType in responseType.GetSubtypes())
                    {
                        _log.DebugFormat(" - SubType #[{0}] name[{1}]", subType.FieldNumber, subType.DerivedType.Type.Name);
                    }
                }

                var responseStatusType = ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(ServiceStack.ServiceInterface.ServiceModel.ResponseStatus)];
                // Lets the service's CallStatus travel wherever a ResponseStatus is serialized.
                Web.Services.Common.Utilities.TryAddSubType(responseStatusType, 400, typeof(CallStatus));

                if (compile)
                {
                    // Compiling last means every subtype added above is part of the compiled
                    // model.
                    ProtoBuf.Meta.RuntimeTypeModel.Default.CompileInPlace();
                }
            }
        }

        #endregion
    }

    #endregion
}
