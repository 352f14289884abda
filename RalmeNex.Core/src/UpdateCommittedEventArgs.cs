/*
 * Event data with no members, signalling that an update was committed.
 */
using System;

namespace RalmeNex
{
    public class UpdateCommittedEventArgs : EventArgs
    {
        public UpdateCommittedEventArgs()
        {
        }
    }
}
