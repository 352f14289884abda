/*
 * Contract for working out a local identifier as a string.
 */
namespace RalmeNex
{
	/// <summary>
	/// 
	/// </summary>
	public interface IIdResolver
	{
		string DetermineLocalId();
	}
}
