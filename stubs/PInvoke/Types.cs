// Stand-in for the PInvoke.* NuGet packages (User32, Kernel32, AdvApi32, Psapi; not served
// here): the types the program uses.
using System;
using System.Runtime.InteropServices;

namespace PInvoke
{
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [Flags]
    public enum DisplayDeviceFlags : uint
    {
        DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1,
        DISPLAY_DEVICE_MIRRORING_DRIVER = 0x8,
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public unsafe struct DISPLAY_DEVICE
    {
        public int cb;
        public fixed char DeviceName[32];
        public fixed char DeviceString[128];
        public DisplayDeviceFlags StateFlags;
        public fixed char DeviceID[128];
        public fixed char DeviceKey[128];

        public static DISPLAY_DEVICE Create() => new DISPLAY_DEVICE { cb = sizeof(DISPLAY_DEVICE) };
    }

    /// <summary>
    /// An error of a native call, with the calling thread's last error code.
    /// </summary>
    public class Win32Exception : System.ComponentModel.Win32Exception
    {
        public Win32Exception() : base(Marshal.GetLastWin32Error()) { }
    }
}
