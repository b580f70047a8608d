/*
 * Declares GDI calls for drawing into a device-independent bitmap in memory. CreateDIBSection
 * returns the bitmap handle and sets ppvBits to its pixel memory. That bitmap is selected into a
 * DC from CreateCompatibleDC with SelectObject, which returns the previously selected object.
 * GdiFlush is needed before the pixels are touched directly after GDI drawing, and DeleteDC frees
 * the memory DC.
 */
using System;
using System.Runtime.InteropServices;

namespace PInvoke
{
    public static class Gdi32Ex
    {
        [DllImport("Gdi32", SetLastError = false, PreserveSig = true)]
        public static extern IntPtr CreateDIBSection(IntPtr hdc, [In]ref BITMAPINFO pbmi, uint usage, out IntPtr ppvBits, IntPtr hSection, uint offset);

        [DllImport("Gdi32", CharSet = CharSet.Unicode, SetLastError = false, PreserveSig = true)]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

        [DllImport("Gdi32", CharSet = CharSet.Unicode, SetLastError = false, PreserveSig = true)]
        public static extern BOOL DeleteDC(IntPtr hdc);

        [DllImport("Gdi32", CharSet = CharSet.Unicode, SetLastError = false, PreserveSig = true)]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("Gdi32", CharSet = CharSet.Unicode, SetLastError = false, PreserveSig = true)]
        public static extern BOOL GdiFlush();



    }
}
