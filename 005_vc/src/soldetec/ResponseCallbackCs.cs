/*
 * Base class a subclass extends to receive response events. The internal callOn methods convert
 * native arguments to managed ones and invoke the abstract handlers. getResponseCallback supplies
 * the native pointer that PosModuleCs.start passes on.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace soldetec {
public unsafe abstract partial class ResponseCallbackCs : IDisposable
{
    public abstract void onComplete(TLVContainerCs response);
    public abstract void onTimerUpdate(int timeout);
    public abstract void onInternalError(int resultType, string message);
    private void Destroy()
    {
        Release();
    }

    internal ResponseCallback* getResponseCallback()
    {
        return responseCallback;
    }
    internal void callOnComplete(TLVContainer* response)
    {
        onComplete(new TLVContainerCs(response));
    }
    internal void callOnTimerUpdate(int timeout)
    {
        onTimerUpdate(timeout);
    }
    internal void callOnInternalError(int resultType, sbyte* message)
    {
        // message is copied into a new managed string before the handler sees it.
        onInternalError(resultType, new string(message));
    }
    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // Explicit disposal goes through Destroy and the other path calls Release directly; both
        // end in Release.
        if (disposing)
        {
            Destroy();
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

    private unsafe soldetec.ResponseCallback* responseCallback;
}
}
