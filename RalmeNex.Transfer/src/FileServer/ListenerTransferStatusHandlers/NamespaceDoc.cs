namespace RalmeNex.Transfer.FileServer.ListenerTransferStatusHandlers
{
    /// <summary>
    /// Implementation of handlers that respond to file transfer events.
    /// </summary>
    class NamespaceDoc { }
}
