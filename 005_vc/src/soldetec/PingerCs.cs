/*
 * Forwards pinger operations to a native Pinger object through Module1, with one method per native
 * function. Each method first copies the pointer into a local and checks it for null. With no
 * native object it skips the call and returns a fallback: -1 for integers and false for booleans.
 * GC.KeepAlive(this) after the native call keeps the wrapper reachable while the pointer is in
 * use. Dispose(true) runs Destroy and then suppresses finalization.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace soldetec {
public unsafe partial class PingerCs : IDisposable
{
    /// <summary>
    /// When a native pinger exists, callback must not be null, because its native pointer is
    /// fetched and passed along.
    /// </summary>
    public int setDisconnectCallBack(DisconnectCallbackCs callback)
    {
        int result = -1;
        if (pinger != null)
        {
            result = soldetec.Module1.setDisconnectCallBack(pinger, callback.getDisconnectCallback());
            GC.KeepAlive(this);
            return result;
        }
        GC.KeepAlive(this);
        return result;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool checkPingTime()
    {
        bool result = false;
        // Reading the field once keeps the null check and the call on the same pointer value.
        Pinger* m_pinger = pinger;
        if (m_pinger != null)
        {
            result = soldetec.Module1.checkPingTime(m_pinger);
            GC.KeepAlive(this);
            return result;
        }
        GC.KeepAlive(this);
        return result;
    }
    public void updateLastPingTime(int time)
    {
        Pinger* m_pinger = pinger;
        if (m_pinger != null)
        {
            soldetec.Module1.updateLastPingTime(m_pinger, time);
        }
        GC.KeepAlive(this);
    }
    public int getLastPingTime()
    {
        // Stays -1 when there is no native pinger.
        int result = -1;
        Pinger* m_pinger = pinger;
        if (m_pinger != null)
        {
            result = soldetec.Module1.getLastPingTime(m_pinger);
            GC.KeepAlive(this);
            return result;
        }
        GC.KeepAlive(this);
        return result;
    }
    /// <summary>
    /// flag is passed through unchanged; U1 marshals it as a one-byte boolean.
    /// </summary>
    public void enablePing([MarshalAs(UnmanagedType.U1)] bool flag)
    {
        Pinger* m_pinger = pinger;
        if (m_pinger != null)
        {
            soldetec.Module1.enablePing(m_pinger, flag);
        }
        GC.KeepAlive(this);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool getPingStatus()
    {
        bool result = false;
        Pinger* m_pinger = pinger;
        if (m_pinger != null)
        {
            result = soldetec.Module1.getPingStatus(m_pinger);
            GC.KeepAlive(this);
            return result;
        }
        GC.KeepAlive(this);
        return result;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool getIsConnectedAny()
    {
        bool result = false;
        Pinger* m_pinger = pinger;
        if (m_pinger != null)
        {
            result = soldetec.Module1.getIsConnectedAny(m_pinger);
            GC.KeepAlive(this);
            return result;
        }
        GC.KeepAlive(this);
        return result;
    }
    public void execute()
    {
        Pinger* m_pinger = pinger;
        if (m_pinger != null)
        {
            soldetec.Module1.execute(m_pinger);
        }
        GC.KeepAlive(this);
    }
    public int getPingTimeout()
    {
        int result = -1;
        Pinger* m_pinger = pinger;
        if (m_pinger != null)
        {
            result = soldetec.Module1.getPingTimeout(m_pinger);
            GC.KeepAlive(this);
            return result;
        }
        GC.KeepAlive(this);
        return result;
    }
    public void setPingTimeout(int timeout)
    {
        Pinger* m_pinger = pinger;
        if (m_pinger != null)
        {
            soldetec.Module1.setPingTimeout(m_pinger, timeout);
        }
        GC.KeepAlive(this);
    }
    /// <summary>
    /// With disposing false nothing is released; only the explicit Dispose path calls Destroy.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            Destroy();
        }
    }
    public void Dispose()
    {
        Dispose(true);
        // Suppressed after the release, so any finalizer declared for this class is skipped.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The native object every method targets; when it is null, each method falls back to its
    /// default result.
    /// </summary>
    private unsafe soldetec.Pinger* pinger;
}
}
