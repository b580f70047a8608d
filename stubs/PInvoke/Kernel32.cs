// Stand-in for the PInvoke.Kernel32, PInvoke.AdvApi32 and PInvoke.Psapi NuGet packages (not
// served here): the members the program calls, each a DllImport of the Windows library the
// packages name. On Linux the build puts stubs/win32 there under those names.
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace PInvoke
{
    public static class Kernel32
    {
        const string Dll = "kernel32.dll";

        public class SafeLibraryHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// Unlike the package, whose SafeLibraryHandle calls FreeLibrary on release when it
            /// owns the handle, this one frees nothing even with ownsHandle true.
            /// </summary>
            public SafeLibraryHandle(nint handle, bool ownsHandle) : base(ownsHandle) => SetHandle(handle);

            // Module handles that are only looked up are not freed.
            protected override bool ReleaseHandle() => true;
        }

        public class SafeObjectHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public SafeObjectHandle(nint handle, bool ownsHandle) : base(ownsHandle) => SetHandle(handle);

            protected override bool ReleaseHandle() => CloseHandle(handle);
        }

        [DllImport(Dll)]
        public static extern int GetCurrentThreadId();

        [DllImport(Dll, EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint GetModuleHandle(string lpModuleName);

        [DllImport(Dll, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern nint GetProcAddress(SafeLibraryHandle hModule, string procName);

        [DllImport(Dll, SetLastError = true)]
        public static extern bool CloseHandle(nint hObject);

        [DllImport(Dll, EntryPoint = "GetCurrentProcess")]
        static extern nint GetCurrentProcessHandle();

        /// <summary>
        /// The pseudo handle of this process, which needs no closing.
        /// </summary>
        public static SafeObjectHandle GetCurrentProcess() => new SafeObjectHandle(GetCurrentProcessHandle(), false);
    }

    public static class AdvApi32
    {
        const string Dll = "advapi32.dll";

        public const uint KEY_READ = 0x20019;

        public enum TOKEN_INFORMATION_CLASS
        {
            TokenElevation = 20,
        }

        [DllImport(Dll, SetLastError = true)]
        static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

        public static bool OpenProcessToken(nint processHandle, uint desiredAccess, out Kernel32.SafeObjectHandle tokenHandle)
        {
            var ok = OpenProcessToken(processHandle, desiredAccess, out nint handle);
            tokenHandle = new Kernel32.SafeObjectHandle(handle, true);
            return ok;
        }

        [DllImport(Dll, SetLastError = true)]
        public static extern bool GetTokenInformation(Kernel32.SafeObjectHandle tokenHandle, TOKEN_INFORMATION_CLASS tokenInformationClass, nint tokenInformation, int tokenInformationLength, out int returnLength);
    }

    public static class Psapi
    {
        [DllImport("psapi.dll", EntryPoint = "GetModuleFileNameExW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern unsafe int GetModuleFileNameEx(nint hProcess, nint hModule, char* lpFilename, int nSize);

        public static unsafe int GetModuleFileNameEx(nint hProcess, nint hModule, char[] lpFilename, int nSize)
        {
            fixed (char* p = lpFilename)
                return GetModuleFileNameEx(hProcess, hModule, p, Math.Min(nSize, lpFilename.Length));
        }
    }
}
