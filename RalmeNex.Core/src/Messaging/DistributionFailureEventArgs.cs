/*
 * Carries the reason text for a failed distribution to event handlers. The reason is fixed at
 * construction and is only read afterwards.
 */
using System;

namespace RalmeNex.Messaging
{
    public class DistributionFailureEventArgs : EventArgs
    {
        private string _reason = string.Empty;

        public DistributionFailureEventArgs(string reason)
        {
            _reason = reason; 
        }

        public string Reason
        {
            get { return _reason; }
        }
    }
}
