namespace RalmeNex
{
	///<summary>
	/// Enumeration of defined modes of system configuration managemenet
	///</summary>
	public enum SystemConfigurationMode : int
	{
		/// <summary>
		/// Each mode has an explicit value from 0 to 8, so existing values stay fixed if members
		/// are added.
		/// </summary>
		Framework = 0,
		MI4 = 1,
		MI3_1 = 2,
		Proxy = 3,
		Xml = 4,
		ProxySS = 5,
		RemitPlusFirebird = 6,
		RemitPlusSql = 7,
		Firebird = 8,
	}
}
