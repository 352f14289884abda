/*
 * Hands the EditLock an edit lock event concerns to its handlers. It is fixed at construction and
 * is null if it was built with null.
 */
using System;

namespace RalmeNex.Messaging.Receivers
{
    public class EditLockEventArgs : EventArgs
    {
        private EditLock _lock = null;

        public EditLockEventArgs(EditLock editlock)
        {
            _lock = editlock; 
        }

        public EditLock EditLock
        {
            get { return _lock; }
        }
    }
}
