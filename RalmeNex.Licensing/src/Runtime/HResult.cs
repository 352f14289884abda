using System;

namespace RalmeNex.Runtime
{
    /// <summary>
    /// Represents the COM <see cref="Exception.HResult"/> values that are required to be managed explicitly when calling from and/or to COM objects and exceptions.
    /// </summary>
    public enum HResult : int
    {
        S_OK                            = 0x00000000,
        S_FALSE                         = 0x00000001,
        E_NOTIMPL                       = unchecked((int)0x80004001),
        E_NOINTERFACE                   = unchecked((int)0x80004002),
        /// <summary>
        /// E_POINTER and E_FAIL are written with the leading 8 bit, so they are negative and
        /// equal the usual negative HRESULTs.
        /// </summary>
        E_POINTER                       = unchecked((int)0x80004003),
        E_FAIL                          = unchecked((int)0x80004005),
        E_INVALIDARG                    = unchecked((int)0x80070057),
        ERROR_INSUFFICIENT_BUFFER       = unchecked((int)0x8007007A),
        CLR_E_SHIM_RUNTIMELOAD          = unchecked((int)0x80131700),
        /// <summary>
        /// Only the severity bit; masking an HResult with it tells failure codes apart from success
        /// codes.
        /// </summary>
        SEVERITY                        = unchecked((int)0x80000000)
    }

}
