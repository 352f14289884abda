/*
 * Hosts the file transfer web services on a ServiceStack HTTP listener and wires their
 * dependencies from a listener configuration element. Create builds the host from this assembly
 * and the assembly that holds CryptoHostService, so the services in both are loaded. Configure
 * runs at startup. It sets CORS headers, turns V1 and V2 auditing on or off, and registers the
 * configuration, a PeerSet and the shared KeySet in the Funq container. It then creates and
 * registers a CryptoHost for each enabled context, and sets up the ProtoBuf serializers for the V1
 * and V2 message types.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;

using Funq;

using ServiceStack;
using ServiceStack.ServiceInterface;
using ServiceStack.WebHost.Endpoints;

using log4net;

using RalmeNex.Configuration;
using RalmeNex.Web.Services.Common;
using RalmeNex.Web.Services.Common.Plugins;
using RalmeNex.Rpc;
using RalmeNex.Web.Services.Common.Logging;

using RalmeNex.Crypto;
using RalmeNex.Crypto.Monitor;
using RalmeNex.Crypto.Dto;
using RalmeNex.Crypto.Configuration;
using RalmeNex.Text;
using RalmeNex.Transfer.FileServer.Configuration;
using RalmeNex.Transfer.FileServer.Dto;

namespace RalmeNex.Transfer.FileServer
{
    public class FileListenerAppHost : AppHostHttpListenerLongRunningBase
    {
        /// <summary>
        /// Convenience overload that passes null as the crypto configuration.
        /// </summary>
        public static FileListenerAppHost Create(ListenerV2ConfigurationElement config)
        {
            return Create(config, null);
        }

        public static FileListenerAppHost Create(ListenerV2ConfigurationElement config, CryptoConfigurationElement cryptoConfig)
        {

            // Only a null config is rejected here.
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }


            // The Crypto assembly is found through an assembly-qualified type name. If that type
            // cannot be resolved, Type.GetType returns null and GetAssembly throws
            // ArgumentNullException.
            Assembly[] asms = new Assembly[2]
            {
                System.Reflection.Assembly.GetExecutingAssembly(),
                System.Reflection.Assembly.GetAssembly(Type.GetType("RalmeNex.Crypto.Dto.CryptoHostService, RalmeNex.Crypto"))
            };


            FileListenerAppHost appHost = new FileListenerAppHost(config, "File Transfer Services", asms);

            return appHost;
        }

        /// <summary>
        /// Static logger shared by all host instances.
        /// </summary>
        static ILog _log = LogManager.GetLogger(typeof(FileListenerAppHost));

        /// <summary>
        /// Kept for Configure, which reads the audit flags, contexts and directories from it.
        /// </summary>
        private ListenerV2ConfigurationElement _config = null;

        public FileListenerAppHost(ListenerV2ConfigurationElement config, string serviceName, Assembly[] assembliesToLoad) : base(serviceName, assembliesToLoad)
        {
            _config = config;

        }

        #region IAppHost Members

        /// <summary>
        /// Called by the host at startup. The static audit flags, ServiceLocator entries,
        /// replacement expressions and serializer setup made here are global, not limited to this
        /// host.
        /// </summary>
        public override void Configure(Funq.Container container)
        {
            SetConfig(new EndpointHostConfig
            {
                // allow CORS
                GlobalResponseHeaders = {
						{ "Access-Control-Allow-Origin", "*" },
						{ "Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS" },
                        { "Access-Control-Allow-Headers", "Content-Type, Accept" },
					},
            });

            // setup the v1 and v2 logging configurations
            RalmeNex.Web.Services.Common.AuditableRequest.Enabled = _config.Audit;
            // The audit path is assigned only when auditing is on; otherwise the existing static
            // value is left as it is.
            if (_config.Audit)
                RalmeNex.Web.Services.Common.AuditableRequest.AuditPath = this._config.AuditDir;

            if (_log.IsDebugEnabled) {
                _log.DebugFormat("V1 Audit is set to [{0}]", RalmeNex.Web.Services.Common.AuditableRequest.Enabled);
            }

            // V2 requests use a separate AuditableRequest class, so its flags are set with the
            // same values.
            RalmeNex.Rpc.AuditableRequest.Enabled = _config.Audit;
            if (_config.Audit)
                RalmeNex.Rpc.AuditableRequest.AuditPath = this._config.AuditDir;

            if (_log.IsDebugEnabled) {
                _log.DebugFormat("V2 Audit is set to [{0}]", RalmeNex.Rpc.AuditableRequest.Enabled);
            }

            // Register configuration settings
            container.Register(this._config);

            // add the peer set it is used in the authenticate attribute
            container.Register<PeerSet>(new PeerSet());
            // Registers the shared KeySet from the crypto ServiceLocator rather than creating a
            // new one, so services and crypto hosts use the same keys.
            container.Register<KeySet>(RalmeNex.Crypto.ServiceLocator.KeySet);

            // we need to add the CryptoHostService for each key in the config 
            bool result = false;

            // Disabled contexts are only logged. Each enabled context gets its own CryptoHost,
            // registered under its key.
            foreach (ContextV2ConfigurationElement el in _config.Contexts)
            {
                if (el.Enabled)
                {
                    if (_log.IsDebugEnabled) {
                        _log.DebugFormat("Configuring context [{0}]", el.Key);
                    }

                    // setup the provider 
                    IRegistrationProvider registrator = StaticCryptoProvider.GetRegistrationProvider(el.CryptoConfiguration.Registrator);
                    CryptoHost cryptoHost = new CryptoHost(registrator);

                    // add it to the Crypto Host
                    result = RalmeNex.Crypto.ServiceLocator.AddCryptoHost(el.Key, cryptoHost);

                    // A failed AddCryptoHost is only logged. The monitor and the replacement
                    // expression below are still set up for the context.
                    if (!result)
                    {
                        if (_log.IsErrorEnabled) {
                            _log.ErrorFormat("Failed to add CryptoHost for supplied RegistrationProvider [{0}] with context [{1}]", el.CryptoConfiguration.Registrator, el.Key);
                        }
                    }

                    // setup the monitor only if there is one configured, otherwise it is a listener
                    if (el.RegistrationMonitorConfiguration != null && el.RegistrationMonitorConfiguration.Enabled)
                    {
                        // A monitor is started only for a context with an enabled monitor
                        // configuration.
                        ICryptoMonitor monitor = StaticCryptoMonitorProvider.Add(cryptoHost, el.Key, el.RegistrationMonitorConfiguration);
                    }

                    // Links the context key to its source directory through a
                    // ReplacementExpression.
                    Utilities.AddReplacementExpression(el.Key, new ReplacementExpression(el.SourceDirectory));
                }
                else
                {
                    if (_log.IsDebugEnabled) {
                        _log.DebugFormat("Ignoring disabled context [{0}]", el.Key);
                    }
                }

            }

            // Handle serializaiton of ProtoBuf so we can have these kind of messages.
            Plugins.Add(new ProtoBufFormat());

            // V1 stuff
            if (_log.IsDebugEnabled) {
                _log.Debug("Setting up V1 system...");
            }

            // The V1 serializer setup runs before V2, and every call passes false except the last
            // one.
            FileServerService.SetupProtobufSerializers(false);
            CryptoHostService.SetupProtobufSerializers(false);
            EncryptionService.SetupProtobufSerializers(false);

            // V2 stuff
            if (_log.IsDebugEnabled) {
                _log.Debug("Setting up V2 system...");
            }

            RalmeNex.Transfer.FileServerV2.Dto.FileServerService.SetupProtobufSerializers(false);
            RalmeNex.CryptoV2.Dto.CryptoHostService.SetupProtobufSerializers(false);
            RalmeNex.CryptoV2.Dto.EncryptionService.SetupProtobufSerializers(true);
        }

        #endregion

    }

}
