/*
 * Compression choices: NONE (0, the default) or ZIP (1).
 */
#region Using Directives

using RalmeNex.Validation;

#endregion

namespace RalmeNex
{
	public enum CompressionFormats
	{
		NONE,
		ZIP
	}
}
