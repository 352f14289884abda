/*
 * Persistence actions numbered implicitly, from Insert at 0 up to None at 4.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum PersistOperation : int
	{
		Insert,
		Update,
		Delete,
		Restore,
		None
	}
}
