/*
 * Bitmap header followed by a color table that marshals inline with exactly one entry.
 */
using System.Runtime.InteropServices;

namespace PInvoke
{
    public struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst=1, ArraySubType=UnmanagedType.Struct)]
        public RGBQUAD[] bmiColors;
    }
}
