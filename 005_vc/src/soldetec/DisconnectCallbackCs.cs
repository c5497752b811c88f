/*
 * Lets a subclass receive disconnect notices: callOnDisconnect forwards to onDisconnect only while
 * a native DisconnectCallback is attached, and getDisconnectCallback hands that pointer to native
 * callers.
 */
using System;
using dalsalin;

namespace soldetec
{
    public abstract partial class DisconnectCallbackCs : IDisposable
    {
        unsafe private DisconnectCallback* disconnectCallback;

        unsafe internal DisconnectCallback* getDisconnectCallback()
        {
            return disconnectCallback;
        }

        unsafe internal void callOnDisconnect()
        {
            if (null != disconnectCallback)
                onDisconnect();
        }

        public abstract void onDisconnect();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Unlike the request and response wrappers, release() runs on both paths, including
            // finalization.
            release();
        }

        ~DisconnectCallbackCs() {
            Dispose(false);
        }
    }
}
