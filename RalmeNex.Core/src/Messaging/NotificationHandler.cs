/*
 * Callback carrying a notification's queue name, MessageType, subject, body and property bag.
 */
using System;
using System.Collections.Generic;

using RalmeNex.Messaging.Messages;

namespace RalmeNex.Messaging
{
	public delegate void NotificationHandler(string queue, MessageType MessageType, string subject, string body, Dictionary<string, Object> propertyBag);
}
