/*
 * Stages numbered 1 to 5 in order, with Unset as the zero default.
 */
namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum AuthenticationStage
	{
		Unset = 0,
		Login = 1,
		Establishment = 2,
		Verification = 3,
		Interrogation = 4,
		Authentication = 5,
	}
}
