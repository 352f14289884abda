/*
 * Notification text whose CreationDate is set to local now on construction, with SentDate starting
 * at MinValue.
 */
using System;

namespace RalmeNex.Crypto.Monitor
{
    public class NotificationMessage
    {
        public NotificationMessage()
        {
            CreationDate = DateTime.Now;
            SentDate = DateTime.MinValue;
            Message = string.Empty;
        }

        public DateTime CreationDate { get; set; }
        public string Message { get; set; }

        public DateTime SentDate { get; set; }
    }
}
