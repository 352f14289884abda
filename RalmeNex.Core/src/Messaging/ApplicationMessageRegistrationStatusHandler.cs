/*
 * Callback reporting whether a handler for a message type is connected.
 */
using System;

namespace RalmeNex.Messaging
{
	public delegate void ApplicationMessageRegistrationStatusHandler(Type typeOfMsg, Delegate handler, bool connected);

}
