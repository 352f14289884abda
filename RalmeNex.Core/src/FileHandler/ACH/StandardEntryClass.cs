/*
 * Standard entry class codes numbered 0 to 14 by their position in the list, not by any code text.
 * CBR and PBR carry Obsolete attributes that point to IAT, so any use of them raises a compiler
 * warning.
 */
using System;

namespace RalmeNex.FileHandler.ACH
{
    public enum StandardEntryClass
    {
        PPD = 0,
        CCD = 1,
        CTX = 2,
        TEL = 3,
        WEB = 4,
        ARC = 5,
        BOC = 6,
        [Obsolete("Replaced by SEC Code 'IAT'")]
        CBR = 7,
        DNE = 8,
        IAT = 9,
        [Obsolete("Replaced by SEC Code 'IAT'")]
        PBR = 10,
        POP = 11,
        POS = 12,
        RCK = 13,
        XCK = 14
    }
}
