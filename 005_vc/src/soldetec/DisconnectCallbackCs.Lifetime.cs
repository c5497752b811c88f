/*
 * Pairs each managed disconnect callback with a native DisconnectCallback. The constructor
 * allocates one and constructs it around this object. release destructs and frees it, then nulls
 * the pointer so that repeat calls do nothing.
 */
using System;
using dalsalin;

namespace soldetec
{
    public abstract partial class DisconnectCallbackCs
    {
        /// <summary>
        /// Creates the native handle through which native calls reach this object's overrides.
        /// </summary>
        unsafe protected DisconnectCallbackCs()
        {
            disconnectCallback = (DisconnectCallback*)Native.@new((uint)sizeof(DisconnectCallback));
            disconnectCallback->construct(this);
        }

        unsafe private void release()
        {
            if (null != disconnectCallback)
            {
                disconnectCallback->destruct();
                Native.delete(disconnectCallback, (uint)sizeof(DisconnectCallback));
                disconnectCallback = null;
            }
        }
    }
}
