/*
 * Event-style callback passing the sender and MessageControllerStatusEventArgs.
 */
namespace RalmeNex.Messaging
{
	public delegate void MessageControllerStatusHandler(object sender, MessageControllerStatusEventArgs args);
}
