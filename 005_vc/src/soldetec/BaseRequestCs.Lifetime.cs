/*
 * Frees the native request: it destructs the object, frees the same size, and nulls the pointer so
 * that a second call does nothing.
 */
using System;
using dalsalin;

namespace soldetec
{
    public abstract partial class BaseRequestCs
    {
        unsafe private void release()
        {
            if (null != request)
            {
                request->destruct();
                Native.delete(request, (uint)sizeof(BaseRequest));
                request = null;
            }
        }
    }
}
