using System;
using dalsalin;

namespace soldetec
{
    public abstract partial class TLVCallbackClientCs
    {
        /// <summary>
        /// Creates the native handle through which native calls reach this object's overrides.
        /// </summary>
        unsafe protected TLVCallbackClientCs()
        {
            tlvCallbackClient = (TLVCallbackClient*)Native.@new((uint)sizeof(TLVCallbackClient));
            tlvCallbackClient->construct(this);
        }

        unsafe private void release()
        {
            if (null != tlvCallbackClient)
            {
                tlvCallbackClient->destruct();
                Native.delete(tlvCallbackClient, (uint)sizeof(TLVCallbackClient));
                tlvCallbackClient = null;
            }
        }
    }
}
