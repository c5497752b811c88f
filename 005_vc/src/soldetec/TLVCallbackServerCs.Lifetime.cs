using System;
using dalsalin;

namespace soldetec
{
    public abstract partial class TLVCallbackServerCs
    {
        /// <summary>
        /// Creates the native handle through which native calls reach this object's overrides.
        /// </summary>
        unsafe protected TLVCallbackServerCs()
        {
            tlvCallbackServer = (TLVCallbackServer*)Native.@new((uint)sizeof(TLVCallbackServer));
            tlvCallbackServer->construct(this);
        }

        unsafe private void release()
        {
            if (null != tlvCallbackServer)
            {
                tlvCallbackServer->destruct();
                Native.delete(tlvCallbackServer, (uint)sizeof(TLVCallbackServer));
                tlvCallbackServer = null;
            }
        }
    }
}
