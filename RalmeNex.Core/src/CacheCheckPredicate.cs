namespace RalmeNex
{
	///<summary>
	///</summary>
	///<typeparam name="T"></typeparam>
	///<typeparam name="U"></typeparam>
	///<param name="key"></param>
	///<returns></returns>
	public delegate T CacheCheckPredicate<T, U>(U key);
}
