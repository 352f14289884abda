/*
 * Event-style callback passing the sender and EditLockEventArgs.
 */
namespace RalmeNex.Messaging.Receivers
{
	public delegate void EditLockHandler(object sender, EditLockEventArgs args);
}
