/*
 * Bits telling whether a mouse hook event was injected rather than physical.
 */
using System;

namespace PInvoke
{
    [Flags]
    public enum MSLLHOOKSTRUCTFlags : uint
    {
        LLMHF_INJECTED = 0x01,
        LLMHF_LOWER_IL_INJECTED = 0x02,
    }
}
