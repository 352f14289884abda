/*
 * Order states numbered implicitly, from Received at 0 through Complete at 8.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum OrderStatus
	{
		Received,
		Accepted,
		Failed,
		Cancelled,
		Pending,
		Processing,
		PartiallyShipped,
		Shipped,
		Complete
	}
}
