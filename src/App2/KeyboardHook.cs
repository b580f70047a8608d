using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Threading;
using PInvoke;
using static PInvoke.User32;

namespace App2
{
    /// <summary>
    /// One key event of the low-level keyboard hook.
    /// </summary>
    readonly struct KeySource
    {
        const uint VK_PACKET = 0xE7;

        readonly KBDLLHOOKSTRUCT data;
        readonly bool shift;

        public KeySource(KBDLLHOOKSTRUCT data, bool shift)
        {
            this.data = data;
            this.shift = shift;
        }

        /// <summary>
        /// The key's virtual-key code and whether it was released, and whether a Shift key other
        /// than this one is held. False for events that carry a character rather than a key.
        /// </summary>
        public bool TryGetKey(out (uint code, bool isUp) key, out bool shift)
        {
            key = (data.vkCode, (data.flags & KBDLLHOOKSTRUCTFlags.LLKHF_UP) != 0);
            shift = this.shift;
            return data.vkCode != 0 && data.vkCode != VK_PACKET;
        }

        /// <summary>
        /// The key came from software (injected), not from a keyboard.
        /// </summary>
        public bool IsSimulated() => (data.flags & KBDLLHOOKSTRUCTFlags.LLKHF_INJECTED) != 0;
    }

    struct InputState
    {
        /// <summary>
        /// A press of a key that is already down (auto-repeat).
        /// </summary>
        public bool IsRepeat;

        public KeySource Source;
    }

    /// <summary>
    /// A low-level keyboard hook on its own message thread, calling the handler for every key
    /// pressed or released anywhere.
    /// </summary>
    class KeyboardHook
    {
        const uint VK_LSHIFT = 0xA0, VK_RSHIFT = 0xA1;

        readonly KeyboardHookHandler handler;
        readonly bool onUIThread;
        // Kept in a field: native code holds a pointer to it.
        readonly WindowsHookDelegate hookProc;
        // Keys down now; touched on the hook thread only.
        readonly HashSet<uint> down = new HashSet<uint>();
        readonly MessageThread thread;
        nint hook;

        /// <summary>
        /// highPriority runs the hook thread at the highest priority; onUIThread calls handler on
        /// the UI thread, in order, instead of on the hook thread.
        /// </summary>
        public unsafe KeyboardHook(int id, bool highPriority, KeyboardHookHandler handler, bool onUIThread)
        {
            this.handler = handler;
            this.onUIThread = onUIThread;
            hookProc = OnHook;
            thread = new MessageThread(nameof(KeyboardHook) + id, highPriority ? ThreadPriority.Highest : null, started =>
            {
                hook = SetWindowsHookEx(WindowsHookType.WH_KEYBOARD_LL, hookProc, Kernel32.GetModuleHandle((string)null), 0);
                started.Set();
                if (hook == 0)
                    return;
                // The hook is called while this thread waits for messages.
                MSG msg;
                while (GetMessage(&msg, 0, 0, 0) > 0)
                {
                    TranslateMessage(&msg);
                    DispatchMessage(&msg);
                }
                UnhookWindowsHookEx(hook);
            });
            if (hook == 0)
                throw new Win32Exception();
        }

        nint OnHook(int nCode, nint wParam, nint lParam)
        {
            if (nCode >= 0)
            {
                var data = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                var isUp = (data.flags & KBDLLHOOKSTRUCTFlags.LLKHF_UP) != 0;
                var shift = (data.vkCode != VK_LSHIFT && down.Contains(VK_LSHIFT)) || (data.vkCode != VK_RSHIFT && down.Contains(VK_RSHIFT));
                var state = new InputState
                {
                    IsRepeat = !isUp && !down.Add(data.vkCode),
                    Source = new KeySource(data, shift),
                };
                if (isUp)
                    down.Remove(data.vkCode);

                if (onUIThread)
                    Dispatcher.UIThread.Post(() => handler(this, ref state));
                else
                    handler(this, ref state);
            }
            return CallNextHookEx(hook, nCode, wParam, lParam);
        }
    }
}
