/*
 * Gives transfer status handlers a common base: each public ITransferStatusHandler method logs the
 * event at debug level, then calls a matching virtual On hook that does nothing unless a subclass
 * overrides it. Subclasses get the configuration element passed at construction and a lazily
 * created logger.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using log4net;

using RalmeNex.Transfer.FileServer;
using RalmeNex.Transfer.FileServer.Configuration;
using RalmeNex.Transfer.Chunky;

namespace RalmeNex.Transfer.FileServer.ListenerTransferStatusHandlers
{
    public abstract class ListenerTransferStatusBase : ITransferStatusHandler
    {
        /// <summary>
        /// The field is static, so every subclass shares one logger; it is named after the runtime
        /// type of whichever instance first reads Log, and later subclasses reuse that same logger.
        /// </summary>
        private static ILog _log = null;
        protected ILog Log
        {
            get
            {
                if (_log == null)
                {
                    _log = log4net.LogManager.GetLogger(GetType().FullName);
                }
                return (_log);
            }
        }

        private ContextV2ConfigurationElement _config = null;
        protected ContextV2ConfigurationElement Config
        {
            get { return (_config); }
        }

        /// <summary>
        /// The config may be null; it is stored unchecked here, and ControlFileTransferStatus tests
        /// for null before reading from it.
        /// </summary>
        public ListenerTransferStatusBase(ContextV2ConfigurationElement config)
        {
            _config = config;
        }


        #region ITransferStatusHandler Members

        /// <summary>
        /// The public entry points are not virtual, so the debug logging always runs before any
        /// subclass hook.
        /// </summary>
        public void ProgressChanged(int progressPercentage, TransferStatus status)
        {
            if (Log.IsDebugEnabled) { Log.DebugFormat("Transfer Status: [{0}] complete for [{1}]", progressPercentage, status.ToString()); }
            OnProgressChanged(progressPercentage, status);
        }
        public virtual void OnProgressChanged(int progressPercentage, TransferStatus status) { }

        public void TransferComplete(List<TransferStatus> status)
        {
            // Guarding the whole loop keeps the per-file ToString calls from running at all when
            // debug logging is off.
            if (Log.IsDebugEnabled)
            {
                Log.Debug("Transfer Completed for files:");
                foreach (TransferStatus sts in status)
                {
                    Log.DebugFormat("Transfer Complete: [{0}]", sts.ToString());
                }
            }
            OnTransferComplete(status);
        }
        public virtual void OnTransferComplete(List<TransferStatus> status) { }

        public void TransferStarted(TransferStatus status)
        {
            if (Log.IsDebugEnabled) { Log.DebugFormat("Transfer Started: [{0}]", status.ToString()); }
            OnTransferStarted(status);
        }
        public virtual void OnTransferStarted(TransferStatus status) { }

        public void FileTransferComplete(TransferStatus status)
        {
            if (Log.IsDebugEnabled) { Log.DebugFormat("File Transfer Complete: [{0}]", status.ToString()); }
            OnFileTransferComplete(status);
        }
        public virtual void OnFileTransferComplete(TransferStatus status) { }

        #endregion
    }
}
