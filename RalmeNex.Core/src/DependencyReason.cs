/*
 * Reasons for a dependency: Standard is zero and Configuration is one.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum DependencyReason
	{
		Standard = 0,
		Configuration
	}
}
