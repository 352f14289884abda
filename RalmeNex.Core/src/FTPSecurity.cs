/*
 * FTP connection security: unsecure (0), implicit (1) or explicit (2).
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum FTPSecurity
	{
		Unsecure = 0,
		Implicit = 1,
		Explicit = 2
	}
}
