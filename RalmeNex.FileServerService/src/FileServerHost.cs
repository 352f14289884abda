/*
 * Builds the file listener, pushers and pullers from the V2 configuration section, then starts and
 * stops them together. The constructor only creates the components. Start logs the program version
 * and then starts the listener at its base URL, each pusher and each puller in that order, while
 * Stop halts pushers, then pullers, then the listener. The components are held in static fields
 * shared by every instance, so a second constructor call appends more pushers and pullers to the
 * same lists.
 */
using RalmeNex.Transfer.FileServer;
using RalmeNex.Transfer.FileServer.Configuration;
using log4net;
using ServiceStack.Common.Web;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;

namespace RalmeNex.Transfer {
    public class FileServerHost : IDisposable {
        private static readonly ILog _log = LogManager.GetLogger(typeof(FileServerHost));

        /// <summary>
        /// Stays null when the listener element is absent or disabled, and Start and Stop then skip
        /// the listener.
        /// </summary>
        private static FileListenerAppHost _fileListenerAppHost = null;
        private static ConcurrentDictionary<string, FileSetBuilder> _fileSetBuilders = new ConcurrentDictionary<string, FileSetBuilder>(); 
        private static List<FilePusher> _filePushers = new List<FilePusher>();
        private static List<FilePuller> _filePullers = new List<FilePuller>();
        /// <summary>
        /// Guards Start so that a second call while running does nothing; only Stop clears it.
        /// </summary>
        private bool _running = false;

        private FileServerV2ConfigurationSection _fsConfiguration = null;

        public FileServerHost() {
            // The V2 section is tried first. The older-format section is looked up only to choose
            // the error message, and its settings are not used.
            _fsConfiguration = ConfigurationManager.GetSection(FileServerV2ConfigurationSection.DefaultConfigSectionName) as FileServerV2ConfigurationSection;
            if (null == _fsConfiguration) {
                FileServerConfigurationSection oldFSConfiguration = ConfigurationManager.GetSection(FileServerConfigurationSection.DefaultConfigSectionName) as FileServerConfigurationSection;
                if (null != oldFSConfiguration) {
                    _log.ErrorFormat("Your current configruation file needs to be upgraded. Current Section is [{0}]", FileServerConfigurationSection.DefaultConfigSectionName);
                } else {
                    _log.ErrorFormat("Invalid Configuration. Missing Section [{0}]", FileServerV2ConfigurationSection.DefaultConfigSectionName);
                }
                // With no usable configuration nothing was created, so this call stops only
                // components already in the static fields and leaves _running false.
                Stop(null);
            } else {
                // The listener is created and initialized only when its element exists and Enabled
                // is true; it does not start listening until Start.
                if ((_fsConfiguration.FileServerConfig.ListenerConfiguration != null) && _fsConfiguration.FileServerConfig.ListenerConfiguration.Enabled) {
                    _fileListenerAppHost = FileListenerAppHost.Create(_fsConfiguration.FileServerConfig.ListenerConfiguration);
                    _fileListenerAppHost.Init();
                }
                // Each pusher or puller element becomes one object built from the shared
                // FileServerConfig plus its own element; a null collection adds none.
                if (_fsConfiguration.FileServerConfig.PusherConfigurations != null) {
                    foreach (PusherV2ConfigurationElement pusherCfg in _fsConfiguration.FileServerConfig.PusherConfigurations) {
                        FilePusher filePusher = new FilePusher(_fsConfiguration.FileServerConfig, pusherCfg);
                        _filePushers.Add(filePusher);
                        if (_log.IsInfoEnabled) _log.InfoFormat("Added pusher named [{0}].", filePusher.Name);
                    }
                }
                if (_fsConfiguration.FileServerConfig.PullerConfigurations != null) {
                    foreach (PullerV2ConfigurationElement pullerCfg in _fsConfiguration.FileServerConfig.PullerConfigurations) {
                        FilePuller filePuller = new FilePuller(_fsConfiguration.FileServerConfig, pullerCfg);
                        _filePullers.Add(filePuller);
                        if (_log.IsInfoEnabled) _log.InfoFormat("Added puller named [{0}].", filePuller.Name);
                    }
                }
            }
        }

        /// <summary>
        /// The args parameter is not read. _running is set only after every component has started,
        /// so an exception from one component leaves _running false while the components started
        /// before it keep running.
        /// </summary>
        public void Start(Args args) {
            if (!_running) {
                Utilities.LogProgramVersion();
                if (_fileListenerAppHost != null) {
					if (_log.IsInfoEnabled) _log.InfoFormat("Starting [{0}] on base URL [{1}]", "File Server Listener", _fsConfiguration.FileServerConfig.ListenerConfiguration.BaseUrl);
					_fileListenerAppHost.Start(_fsConfiguration.FileServerConfig.ListenerConfiguration.BaseUrl);
				}
				foreach (FilePusher filePusher in _filePushers) {
					if (_log.IsInfoEnabled) _log.InfoFormat("Starting file pusher [{0}].", filePusher.Name);
					filePusher.Start();
				}
				foreach (FilePuller filePuller in _filePullers) {
					if (_log.IsInfoEnabled) _log.InfoFormat("Starting file puller [{0}].", filePuller.Name);
					filePuller.Start();
				}
                _running = true;
            }
		}

		/// <summary>
		/// Runs whether or not Start was called, and its order (pushers, pullers, listener) is not
		/// the reverse of Start. The listener object is kept, so a later Start reuses it.
		/// </summary>
		public void Stop(Args args) {
			foreach (FilePusher filePusher in _filePushers) {
				if (_log.IsDebugEnabled) {
					_log.DebugFormat("Stopping file pusher [{0}]...", filePusher.Name);
				}
				filePusher.Stop();
			}
			foreach (FilePuller filePuller in _filePullers) {
				if (_log.IsInfoEnabled) _log.InfoFormat("Stopping file puller [{0}].", filePuller.Name);
				filePuller.Stop();
			}
			if (_fileListenerAppHost != null) {
				_fileListenerAppHost.Stop();
			}
			_running = false;
		}

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                if (disposing) {
                }
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose() {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
		}
		#endregion

	}
}
