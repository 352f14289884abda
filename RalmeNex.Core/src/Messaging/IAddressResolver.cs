/*
 * Contract that takes the controller configuration section in Initialize and turns address or
 * group reference strings into MessagingAddress values for a given protocol.
 */
using System.Collections.Generic;

using RalmeNex.Configuration;

namespace RalmeNex.Messaging
{
	public interface IAddressResolver
	{
		void Initialize(MessageControllerConfigSection config);

		MessagingAddress ResolveAddress(string addressReference, MessagingProtocols protocol);
		List<MessagingAddress> ResolveGroup(string groupReference, MessagingProtocols protocol);
	}
}
