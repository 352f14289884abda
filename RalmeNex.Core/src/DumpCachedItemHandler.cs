/*
 * Callback that writes one cached item of type T to a stream.
 */
using System.IO;

namespace RalmeNex
{
	public delegate void DumpCachedItemHandler<T>(Stream stream, T cachedItem);
}
