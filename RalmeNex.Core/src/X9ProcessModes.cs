namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum X9ProcessModes
	{
		/// <summary>
		/// READ is 0, so an uninitialised value means read mode.
		/// </summary>
		READ = 0,
		WRITE = 1
	}
}
