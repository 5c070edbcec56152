/*
 * Frees unmanaged memory from Marshal.AllocHGlobal, given a raw pointer.
 */
using System.Runtime.InteropServices;

internal static class NativeModule
{
    unsafe public static void delete(void* pointer)
    {
        Marshal.FreeHGlobal((nint)pointer);
    }
}
