/*
 * Forwards PosModule operations to a native object through Module1. start sends a request
 * container with a response callback, setDisconnectCallback registers a disconnect handler, and
 * cancel forwards a cancellation. Each method skips the native call when the pointer is null.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace soldetec {
public unsafe partial class PosModuleCs : IDisposable
{
    private void Destroy()
    {
        Release();
    }

    /// <summary>
    /// Returns -1 when no native module exists; otherwise request and responseCallback must be
    /// non-null, because their native pointers are fetched for the call.
    /// </summary>
    public int start(TLVContainerCs request, ResponseCallbackCs responseCallback)
    {
        int result = -1;
        if (posModule != null)
        {
            result = soldetec.Module1.start(posModule, request.getTlvContainer(), responseCallback.getResponseCallback());
            GC.KeepAlive(this);
            return result;
        }
        GC.KeepAlive(this);
        return result;
    }
    public void setDisconnectCallback(DisconnectCallbackCs disconnectCallback)
    {
        PosModule* m_posModule = posModule;
        if (m_posModule != null)
        {
            soldetec.Module1.setDisconnectCallback(m_posModule, disconnectCallback.getDisconnectCallback());
        }
        GC.KeepAlive(this);
    }
    public void cancel()
    {
        PosModule* m_posModule = posModule;
        if (m_posModule != null)
        {
            soldetec.Module1.cancel(m_posModule);
        }
        GC.KeepAlive(this);
    }
    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // Both branches call Release, so native state is freed on explicit disposal and on the
        // false path alike.
        if (disposing)
        {
            Release();
        }
        else
        {
            Release();
        }
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    private unsafe soldetec.PosModule* posModule;
}
}
