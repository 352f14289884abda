/*
 * Carries a status string to event handlers. It is set once in the constructor and is read through
 * Status.
 */
using System;

namespace RalmeNex.Messaging
{
    public class MessageControllerStatusEventArgs : EventArgs
    {
        private string _status = string.Empty;

        public MessageControllerStatusEventArgs(string status)
        {
            _status = status; 
        }

        public string Status
        {
            get { return _status; }
        }
    }
}
