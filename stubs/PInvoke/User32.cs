// Stand-in for the PInvoke.User32 NuGet package (not served here): the members the program
// calls, each a DllImport of user32.dll as the package has it. On Linux the build puts
// stubs/win32 there under that name.
using System;
using System.Runtime.InteropServices;

namespace PInvoke
{
    public static partial class User32
    {
        const string Dll = "user32.dll";

        /// <summary>
        /// Names only the messages the program uses, with their Windows values; the package's enum
        /// has many more.
        /// </summary>
        public enum WindowMessage : uint
        {
            WM_NULL = 0x0000,
            WM_CLOSE = 0x0010,
            WM_QUIT = 0x0012,
            WM_KEYDOWN = 0x0100,
            WM_KEYUP = 0x0101,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MSG
        {
            public nint hwnd;
            public WindowMessage message;
            public nint wParam;
            public nint lParam;
            public uint time;
            public POINT pt;
            public uint lPrivate;
        }

        [Flags]
        public enum PeekMessageRemoveFlags : uint
        {
            PM_NOREMOVE = 0x0,
            PM_REMOVE = 0x1,
        }

        public enum WindowsHookType
        {
            WH_KEYBOARD_LL = 13,
        }

        public delegate nint WindowsHookDelegate(int nCode, nint wParam, nint lParam);

        public delegate bool WNDENUMPROC(nint hwnd, nint lParam);

        public unsafe delegate nint WndProc(nint hWnd, WindowMessage msg, void* wParam, void* lParam);

        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct WNDCLASS
        {
            public uint style;
            public WndProc lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public nint hInstance;
            public nint hIcon;
            public nint hCursor;
            public nint hbrBackground;
            public char* lpszMenuName;
            public char* lpszClassName;
        }

        public enum WindowLongIndexFlags
        {
            GWL_WNDPROC = -4,
            GWL_STYLE = -16,
            GWL_EXSTYLE = -20,
        }

        [Flags]
        public enum WindowStyles : uint
        {
            WS_DISABLED = 0x08000000,
            WS_VISIBLE = 0x10000000,
            WS_CHILD = 0x40000000,
        }

        [Flags]
        public enum WindowStylesEx : uint
        {
            WS_EX_TRANSPARENT = 0x00000020,
            WS_EX_NOACTIVATE = 0x08000000,
        }

        public enum GetAncestorFlags
        {
            GA_PARENT = 1,
            GA_ROOT = 2,
        }

        public enum MonitorOptions
        {
            MONITOR_DEFAULTTONEAREST = 2,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;

            public static MONITORINFO Create() => new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public unsafe struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
            public fixed char DeviceName[32];
        }

        public enum SystemMetric
        {
            SM_XVIRTUALSCREEN = 76,
            SM_YVIRTUALSCREEN = 77,
            SM_CXVIRTUALSCREEN = 78,
            SM_CYVIRTUALSCREEN = 79,
        }

        [DllImport(Dll, EntryPoint = "PeekMessageW")]
        public static extern unsafe bool PeekMessage(MSG* lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, PeekMessageRemoveFlags wRemoveMsg);

        [DllImport(Dll, EntryPoint = "GetMessageW")]
        public static extern unsafe int GetMessage(MSG* lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport(Dll)]
        public static extern unsafe bool TranslateMessage(MSG* lpMsg);

        [DllImport(Dll, EntryPoint = "DispatchMessageW")]
        public static extern unsafe nint DispatchMessage(MSG* lpMsg);

        [DllImport(Dll, EntryPoint = "PostThreadMessageW", SetLastError = true)]
        public static extern bool PostThreadMessage(int idThread, WindowMessage Msg, nint wParam, nint lParam);

        [DllImport(Dll, EntryPoint = "SetWindowsHookExW", SetLastError = true)]
        public static extern nint SetWindowsHookEx(WindowsHookType idHook, WindowsHookDelegate lpfn, nint hMod, int dwThreadId);

        [DllImport(Dll)]
        public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

        [DllImport(Dll, SetLastError = true)]
        public static extern bool UnhookWindowsHookEx(nint hhk);

        [DllImport(Dll)]
        public static extern nint GetForegroundWindow();

        [DllImport(Dll)]
        public static extern bool SetForegroundWindow(nint hWnd);

        [DllImport(Dll, SetLastError = true)]
        public static extern int GetWindowThreadProcessId(nint hWnd, out int lpdwProcessId);

        [DllImport(Dll, EntryPoint = "GetWindowLongW", SetLastError = true)]
        public static extern int GetWindowLong(nint hWnd, WindowLongIndexFlags nIndex);

        /// <summary>
        /// Bound straight to SetWindowLongPtrW, which only 64-bit user32.dll exports. The package's
        /// SetWindowLongPtr calls SetWindowLong instead in a 32-bit process, so this stub works
        /// only in a 64-bit one.
        /// </summary>
        [DllImport(Dll, EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
        public static extern nint SetWindowLongPtr(nint hWnd, WindowLongIndexFlags nIndex, nint dwNewLong);

        [DllImport(Dll, SetLastError = true)]
        public static extern nint GetParent(nint hWnd);

        [DllImport(Dll)]
        public static extern nint GetAncestor(nint hwnd, GetAncestorFlags gaFlags);

        [DllImport(Dll)]
        public static extern nint GetShellWindow();

        [DllImport(Dll, SetLastError = true)]
        public static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

        [DllImport(Dll, EntryPoint = "RealGetWindowClassW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern unsafe uint RealGetWindowClass(nint hwnd, char* pszType, uint cchType);

        public static unsafe uint RealGetWindowClass(nint hwnd, Span<char> pszType)
        {
            fixed (char* p = pszType)
                return RealGetWindowClass(hwnd, p, (uint)pszType.Length);
        }

        public static uint RealGetWindowClass(nint hwnd, char[] pszType) => RealGetWindowClass(hwnd, pszType.AsSpan());

        [DllImport(Dll, EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern unsafe int GetWindowText(nint hWnd, char* lpString, int nMaxCount);

        public static unsafe int GetWindowText(nint hWnd, char[] lpString)
        {
            fixed (char* p = lpString)
                return GetWindowText(hWnd, p, lpString.Length);
        }

        [DllImport(Dll)]
        public static extern bool EnumChildWindows(nint hWndParent, nint lpEnumFunc, nint lParam);

        [DllImport(Dll)]
        public static extern bool EnumWindows(WNDENUMPROC lpEnumFunc, nint lParam);

        [DllImport(Dll)]
        public static extern nint MonitorFromPoint(POINT pt, MonitorOptions dwFlags);

        [DllImport(Dll, EntryPoint = "GetMonitorInfoW")]
        public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);

        [DllImport(Dll, EntryPoint = "GetMonitorInfoW")]
        static extern bool GetMonitorInfoEx(nint hMonitor, ref MONITORINFOEX lpmi);

        public static unsafe bool GetMonitorInfo(nint hMonitor, out MONITORINFOEX lpmi)
        {
            lpmi = new MONITORINFOEX { cbSize = sizeof(MONITORINFOEX) };
            return GetMonitorInfoEx(hMonitor, ref lpmi);
        }

        [DllImport(Dll, EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode)]
        public static extern bool EnumDisplayDevices(char[] lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        [DllImport(Dll, EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode)]
        public static extern unsafe bool EnumDisplayDevices(char* lpDevice, uint iDevNum, DISPLAY_DEVICE* lpDisplayDevice, uint dwFlags);

        [DllImport(Dll)]
        public static extern int GetSystemMetrics(SystemMetric smIndex);

        [DllImport(Dll, EntryPoint = "RegisterClassW", SetLastError = true)]
        public static extern ushort RegisterClass(ref WNDCLASS lpWndClass);

        [DllImport(Dll, EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint CreateWindowEx(int dwExStyle, string lpClassName, string lpWindowName, int dwStyle, int x, int y, int nWidth, int nHeight, nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

        [DllImport(Dll, EntryPoint = "SendMessageW")]
        public static extern nint SendMessage(nint hWnd, WindowMessage wMsg, nint wParam, nint lParam);

        [DllImport(Dll, EntryPoint = "PostMessageW", SetLastError = true)]
        public static extern bool PostMessage(nint hWnd, WindowMessage wMsg, nint wParam, nint lParam);

        [DllImport(Dll, EntryPoint = "DefWindowProcW")]
        public static extern nint DefWindowProc(nint hWnd, WindowMessage msg, nint wParam, nint lParam);

        [DllImport(Dll, SetLastError = true)]
        public static extern bool DestroyWindow(nint hWnd);
    }
}
