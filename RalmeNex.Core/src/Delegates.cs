#region Using Directives

using System;

#endregion

namespace RalmeNex
{
	///<summary>
	/// A delegate to match any void, void Action
	///</summary>
	public delegate void VoidVoid();

	///<summary>
	///</summary>
	public delegate bool ObjectFilter(object obj);
}
