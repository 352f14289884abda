/*
 * Lets a cached item report whether it matches a value of type W.
 */
namespace RalmeNex
{
	public interface ICachedItemComparer<W>
	{
		bool IsMatch(W compareTo);
	}
}
