/*
 * Callback signatures receiving an ApplicationMessage, either untyped or as a specific subtype T.
 */
using RalmeNex.Messaging.Messages;

namespace RalmeNex.Messaging
{
	public delegate void ApplicationMessageReceived(ApplicationMessage msg);
	public delegate void ApplicationMessageReceived<T>(T msg) where T : ApplicationMessage;
}
