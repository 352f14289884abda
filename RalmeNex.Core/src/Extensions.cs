/*
 * Turns a combined CacheName flag mask into a list of single caches ordered by a fixed priority,
 * FieldDefinition first and ReturnCode last.
 */
using System;
using System.Collections.Generic;

namespace RalmeNex
{
	public static class Extensions
	{
		public static int GetCachePriority(CacheName name)
		{
			switch (name)
			{
				case CacheName.FieldDefinition:
					return 0;
				case CacheName.MicrLayout:
					return 1;
				case CacheName.ItemType:
					return 2;
				case CacheName.ItemTypeField:
					return 3;
				case CacheName.ItemTypingList:
					return 4;
				case CacheName.BatchType:
					return 5;
				case CacheName.Configuration:
					return 6;
				case CacheName.EditLock:
					return 7;
				case CacheName.Principal:
					return 8;
				case CacheName.ReturnCode:
					return 9;
				default:
					// A member reaching this switch without a case throws, so a new cache flag
					// also needs a priority here.
					throw new ArgumentOutOfRangeException("name");
			}
		}

		public static List<CacheName> GetPrioritizedSet(CacheName cachesToPrioritize)
		{
			SortedDictionary<int, CacheName> prioritizedSet = new SortedDictionary<int, CacheName>();
			int key = -1;
			// Only members that pass IsUniqueFlag and lie wholly inside the mask are kept; a mask
			// of Principal | FieldDefinition gives keys 8 and 0, so the sorted dictionary returns
			// FieldDefinition, then Principal.
			foreach (CacheName cacheName in Enum.GetValues(typeof(CacheName)))
			{
				if (Utilities.IsUniqueFlag((int)cacheName) && (cacheName & cachesToPrioritize) == cacheName)
				{
					key = GetCachePriority(cacheName);
					prioritizedSet[key] = cacheName;
				}
			}
			return new List<CacheName>(prioritizedSet.Values);
		}
	}
}
