/*
 * Contract for subscribing typed ApplicationMessage handlers, optionally retrying on failure, with
 * a RegistrationStatus event that reports the message type, the handler and a connected flag.
 */
using RalmeNex.Logic;
using RalmeNex.Messaging.Messages;

namespace RalmeNex.Messaging
{
	public interface IApplicationMessageSink
	{
		event ApplicationMessageRegistrationStatusHandler RegistrationStatus;

		WhyBool Register<T> (ApplicationMessageReceived<T> handler) where T : ApplicationMessage;
		WhyBool Register<T> (ApplicationMessageReceived<T> handler, bool retryOnFailure) where T : ApplicationMessage;
		WhyBool Unregister<T>(ApplicationMessageReceived<T> handler) where T : ApplicationMessage;
	}
}
