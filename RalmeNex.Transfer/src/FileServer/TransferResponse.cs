using RalmeNex.Rpc;

namespace RalmeNex.Transfer.FileServer
{
    /// <summary>
    /// Defines a response type for transfer operations.
    /// </summary>
    public class TransferResponse : Response
    {
        // Attributes.
        private TransferStatus _status;

        /// <summary>
        /// Instantiates a new instance of TransferResponse passing all arguments.
        /// </summary>
        /// <param name="status">The transfer status.</param>
        public TransferResponse(TransferStatus status)
        {
            // The status is held as given; the setter can replace it later.
            _status = status;
        }

        /// <summary>
        /// Gets/sets the transfer status.
        /// </summary>
        public TransferStatus TransferStatus
        {
            get { return _status; }
            set { _status = value; }
        }
    }
}
