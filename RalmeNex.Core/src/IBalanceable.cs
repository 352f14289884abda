namespace RalmeNex
{
	///<summary>
	///</summary>
	public interface IBalanceable
	{
		///<summary>
		///</summary>
		event BalanceChangedHandler BalanceChanged;

		///<summary>
		///</summary>
		int NumDebits { get; }
		///<summary>
		///</summary>
		int NumCredits { get; }
		///<summary>
		///</summary>
		decimal DebitTotal { get; }
		///<summary>
		///</summary>
		decimal CreditTotal { get; }
		///<summary>
		///</summary>
		decimal Balance { get; }
		///<summary>
		///</summary>
		bool IsBalanced { get; }
	}
}
