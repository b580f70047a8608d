/*
 * Arguments for UpdateLayeredWindowIndirect; cbSize holds the struct size, and every pointer must
 * stay valid and fixed during the call.
 */
using System;

namespace PInvoke
{
    public struct UPDATELAYEREDWINDOWINFO
    {
        public uint cbSize;

        public IntPtr hdcDst;

        public unsafe POINT* pptDst;

        public unsafe SIZE* psize;

        public IntPtr hdcSrc;

        public unsafe POINT* pptSrc;

        public uint crKey;

        public unsafe BLENDFUNCTION* pblend;

        public uint dwFlags;

        public unsafe RECT* prcDirty;
    }
}
