/*
 * Frees the native pinger once; the field is cleared before the delete, so a second call finds
 * null.
 */
using System;

namespace soldetec {
public unsafe partial class PingerCs
{
    private void Destroy()
    {
        Pinger* m_pinger = pinger;
        if (m_pinger != null)
        {
            pinger = null;
            Native.delete(m_pinger, (uint)sizeof(Pinger));
        }
    }
}
}
