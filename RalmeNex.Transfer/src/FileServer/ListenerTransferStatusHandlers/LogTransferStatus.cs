/*
 * Adds no overrides, so it only produces the base class's debug-level logging for each transfer
 * event.
 */
using RalmeNex.Transfer.Chunky;
using RalmeNex.Transfer.FileServer.Configuration;
using RalmeNex.Transfer.FileServer;

namespace RalmeNex.Transfer.FileServer.ListenerTransferStatusHandlers
{
    class LogTransferStatus : ListenerTransferStatusBase
    {
        public LogTransferStatus(ContextV2ConfigurationElement config) : base(config)
        {
        }
    }
}
