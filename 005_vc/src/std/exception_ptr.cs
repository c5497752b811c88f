/*
 * An 8-byte value type whose copy and destroy forward to the native exception-pointer helpers;
 * copy does nothing when target is null.
 */
using System.Runtime.InteropServices;

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct exception_ptr
    {
        public static unsafe void copy(exception_ptr* target, exception_ptr* source)
        {
            if (target != null)
                Native.__ExceptionPtrCopy(target, source);
        }

        public static unsafe void destroy(exception_ptr* target)
        {
            Native.__ExceptionPtrDestroy(target);
        }
    }
}
