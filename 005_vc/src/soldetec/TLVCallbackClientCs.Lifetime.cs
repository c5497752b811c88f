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
            tlvCallbackclient = (TLVCallbackClient*)Native.@new((uint)sizeof(TLVCallbackClient));
            tlvCallbackclient->construct(this);
        }

        unsafe private void release()
        {
            if (null != tlvCallbackclient)
            {
                tlvCallbackclient->destruct();
                Native.delete(tlvCallbackclient, (uint)sizeof(TLVCallbackClient));
                tlvCallbackclient = null;
            }
        }
    }
}
