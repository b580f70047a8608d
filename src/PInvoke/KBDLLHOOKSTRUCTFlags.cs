/*
 * Bit flags of a hook key event; values combine, so test each bit with a mask.
 */
using System;

namespace PInvoke
{

    [Flags]
    public enum KBDLLHOOKSTRUCTFlags : uint
    {
        LLKHF_EXTENDED = 0x01,

        LLKHF_LOWER_IL_INJECTED = 0x02,
        LLKHF_INJECTED = 0x10,

        LLKHF_ALTDOWN = 0x20,
        LLKHF_UP = 0x80,
    }

}
