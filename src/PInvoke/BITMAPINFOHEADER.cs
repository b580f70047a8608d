/*
 * Win32 bitmap header; biSize must hold this struct's byte size, and a negative biHeight gives a
 * top-down bitmap.
 */
namespace PInvoke
{
    public struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }
}
