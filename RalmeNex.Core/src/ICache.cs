using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;

namespace RalmeNex
{
	///<summary>
	///</summary>
	public interface ICache
	{
		///<summary>
		///</summary>
		CacheName Name { get; }
		///<summary>
		///</summary>
		RalmeNex.Logic.WhyBool IsLoaded { get; }
		///<summary>
		///</summary>
		void Load();
		///<summary>
		///</summary>
		///<param name="config"></param>
		void Reload(NameValueCollection config);
		///<summary>
		///</summary>
		int Count { get; }
		///<summary>
		///</summary>
		///<param name="stream"></param>
		///<param name="handler"></param>
		void Dump(Stream stream, DumpCachedItemHandler<object> handler);
	}

	///<summary>
	///</summary>
	///<typeparam name="T"></typeparam>
	public interface ICache<T>
		: ICache
	{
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
		ReadOnlyCollection<T> ReadOnlyItems { get; }
		///<summary>
		///</summary>
		bool IsReloadRequired();
	}
}
