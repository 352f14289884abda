/*
 * Bit flags naming communication modes, combinable with bitwise OR.
 */
namespace RalmeNex.Administration.Dto
{
    using System;

    [Flags]
    public enum CommunicationLevels
    {
        /// <summary>
        /// Clear is 1, so 0 means no level set.
        /// </summary>
        Clear = 0x01,
        Symmetric = 0x02,
        Asymmetric = 0x04,
        EncryptBinary = 0x08
    }
}
