using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RalmeNex
{
	///<summary>
	///</summary>
	///<typeparam name="T"></typeparam>
	///<typeparam name="U"></typeparam>
	public interface ISparseCache<T, U>
	{
		///<summary>
		///</summary>
		CacheName Name { get; }
		///<summary>
		///</summary>
		int Count { get; }
		///<summary>
		///</summary>
		TimeSpan AgeInterval { get; }
		///<summary>
		///</summary>
		T Get(U key);
		///<summary>
		///</summary>
		T Get(U key, bool forceReload);
		///<summary>
		///</summary>
		T Find(Predicate<T> match);
		///<summary>
		///</summary>
		List<T> FindAll(Predicate<T> match);
		///<summary>
		///</summary>
		T FindLast(Predicate<T> match);
		///<summary>
		///</summary>
		void ForEach(Action<T> action);
		///<summary>
		///</summary>
		void InvalidateEntries(Predicate<T> match);
		///<summary>
		///</summary>
		void InvalidateEntries();
		///<summary>
		///</summary>
		ReadOnlyCollection<T> ReadOnlyItems { get; }
	}
}
