using System;
using System.Collections.Generic;
using System.IO;

using RalmeNex.Transfer.Chunky;
using RalmeNex.Transfer.FileServer.Configuration;
using RalmeNex.Transfer.FileServer;

namespace RalmeNex.Transfer.FileServer.ListenerTransferStatusHandlers
{
    public class ControlFileTransferStatus : ListenerTransferStatusBase
    {
        private bool _createControlFile = false;

        public ControlFileTransferStatus(ContextV2ConfigurationElement config) : base(config)
        {
            // Only create the control file if the config file includes server-side 
            // specifications to create the file.
            if (config != null && !RalmeNex.Utilities.IsNullOrEmpty(config.ControlFileExtension))
            {
                _createControlFile = true;
            }
        }

        /// <summary>
        /// Overrides the transfer completed event to create the control file.
        /// </summary>
        /// <param name="status">The transfer status indicating the files that are completed.</param>
        public override void OnTransferComplete(List<TransferStatus> status)
        {
            foreach (TransferStatus file in status)
            {
                // Only entries in the Transferred state get a marker. Other entries are logged and
                // skipped, and the remaining entries are still processed.
                if (file.State != TransferState.Transferred)
                {
                    if (Log.IsErrorEnabled) { Log.ErrorFormat("Couldn't create control file, transfer status: [{0}] - expected Transferred.", file.State); }
                    continue;
                }

                if (_createControlFile)
                {
                    // The marker is the source path plus the extension, e.g. "C:\in\a.csv" with
                    // extension "done" gives "C:\in\a.csv.done".
                    String controlFilePath = String.Format(@"{0}.{1}", file.Source.Path, Config.ControlFileExtension);
                    if (Log.IsDebugEnabled) { Log.DebugFormat("Creating control file: [{0}]", controlFilePath); }
                    // File.Create truncates an existing marker to zero bytes. Only the file's
                    // existence carries meaning.
                    FileStream fileStream = File.Create(controlFilePath);
                    fileStream.Close();
                    fileStream.Dispose();
                }
            }
        }
    }
}
