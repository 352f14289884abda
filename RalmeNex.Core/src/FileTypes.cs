namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum FileTypes
	{
		/// <summary>
		/// The values are implicit ordinals from 0 to 3.
		/// </summary>
		ACH,
		COF,
		HOST,
		X9,
	}
}
