/*
 * Gives each managed response callback a native ResponseCallback constructed around this object.
 * Release clears the field, then destructs and frees the native object, and the finalizer runs
 * Dispose(false).
 */
using System;

namespace soldetec {
public unsafe abstract partial class ResponseCallbackCs
{
    /// <summary>
    /// Creates the native handle through which the module reaches this object's overrides.
    /// </summary>
    protected ResponseCallbackCs()
    {
        responseCallback = (ResponseCallback*)Native.@new((uint)sizeof(ResponseCallback));
        responseCallback->construct(this);
    }

    private void Release()
    {
        // The field is cleared before the destruct and delete, so a later call, from Dispose or
        // the finalizer, finds null and frees nothing twice.
        ResponseCallback* m_responseCallback = responseCallback;
        if (m_responseCallback != null)
        {
            responseCallback = null;
            m_responseCallback->destruct();
            Native.delete(m_responseCallback, (uint)sizeof(ResponseCallback));
        }
    }

    ~ResponseCallbackCs()
    {
        Dispose(false);
    }
}
}
