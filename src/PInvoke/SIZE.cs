/*
 * Width and height pair, cx and cy, in Win32 layout.
 */
namespace PInvoke
{
    public struct SIZE
    {
        public int cx;

        public int cy;
    }
}
