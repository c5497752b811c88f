/*
 * Frees the native response: it destructs the object, frees the same size, and nulls the pointer
 * so that a second call does nothing.
 */
using System;
using dalsalin;

namespace soldetec
{
    public abstract partial class BaseResponseCs
    {
        unsafe private void release()
        {
            if (null != response)
            {
                response->destruct();
                Native.delete(response, (uint)sizeof(BaseResponse));
                response = null;
            }
        }
    }
}
