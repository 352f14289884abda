/*
 * Windows service whose start sets up .NET Remoting from the application configuration file and
 * logs each URL on which the RDFS object can be reached; Program calls ConsoleStart to run the
 * same start path from a console. Stopping only logs.
 */
using System;
using System.ServiceProcess;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Xml.Serialization;

using log4net;
using log4net.Config;

namespace RalmeNex.RemoteDepositService {
    public partial class RemoteDepositFileServer : ServiceBase {
        private static ILog _log = LogManager.GetLogger(typeof(RemoteDepositFileServer));

        public RemoteDepositFileServer() {
            InitializeComponent();
        }

        // for development/debugging through console
        public void ConsoleStart(string[] args) {
            _log.Debug("ConsoleStart Called");
            OnStart(args);
        }

        protected override void OnStart(string[] args) {
            _log.DebugFormat("OnStart config file: [{0}]", AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);

            try {
                // Configure is skipped when IRDFS is already registered as a well-known client
                // type.
                if (RemotingConfiguration.IsWellKnownClientType(typeof (IRDFS)) == null) {
                    RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
                }
                foreach (IChannel c in ChannelServices.RegisteredChannels) {
                    // Every registered channel is cast to IChannelReceiver; one that is not a
                    // receiver throws and is handled below as a start failure.
                    foreach (string url in ((IChannelReceiver) c).GetUrlsForUri("RDFS")) {
                        _log.InfoFormat("Listening on: [{0}]", url);
                    }
                }
            }
            catch (Exception e) {
                _log.Error(e);
                // Any start failure sets exit code 1064, stops the service and ends the whole
                // process.
                ExitCode = 1064;
                Stop();
                Environment.Exit(ExitCode);
            }
        }

        protected override void OnStop() {
            _log.Debug("OnStop");
        }
    }
}
