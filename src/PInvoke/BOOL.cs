/*
 * Win32 BOOL as an int-sized enum; native code may return any nonzero value for true.
 */
namespace PInvoke
{
    public enum BOOL
    {
        FALSE = 0,
        TRUE = 1
    }
}
