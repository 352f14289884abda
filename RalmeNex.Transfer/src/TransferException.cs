using System;

namespace RalmeNex.Transfer
{
    /// <summary>
    /// Raised when a transfer cannot go ahead, for example when the listener lacks the settings a
    /// request needs.
    /// </summary>
    [Serializable]
    public class TransferException : Exception
    {
        public TransferException(String message)
            : base(message)
        {
        }
    }
}
