/*
 * Event-style callback passing the sender and DistributionFailureEventArgs for a failed
 * distribution.
 */
namespace RalmeNex.Messaging
{
	public delegate void DistributionFailureHandler (object sender, DistributionFailureEventArgs args);
}
