namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum BatchTypeNames : int
	{
		/// <summary>
		/// This is the only batch type name, and it has the value 0.
		/// </summary>
		IDA = 0
	}
}
