/*
 * Data given to a low-level keyboard hook for each key event; time is a millisecond timestamp.
 */
using System;

namespace PInvoke
{
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public KBDLLHOOKSTRUCTFlags flags;
        public uint time;
        public UIntPtr dwExtraInfo;
    }
}
