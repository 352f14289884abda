#region Using Directives

using RalmeNex.Logic;


#endregion

namespace RalmeNex
{
	///<summary>
	///</summary>
	public delegate void BalanceChangedHandler(IBalanceable sender, BalanceChangedEventArgs args);
}
