/*
 * Lets a subclass answer incoming TLV requests: callOnResponse wraps both the native request and
 * response containers and passes them to onResponse, and callOnError forwards error codes. Both do
 * nothing while no native TLVCallbackServer is attached.
 */
using System;
using dalsalin;

namespace soldetec
{
    public abstract partial class TLVCallbackServerCs : IDisposable
    {
        unsafe TLVCallbackServer* tlvCallbackServer;

        unsafe internal TLVCallbackServer* getTlvCallbackServer()
        {
            return tlvCallbackServer;
        }

        unsafe internal void callOnError(int errCode)
        {
            if (null != tlvCallbackServer)
                onError(errCode);
        }

        unsafe internal void callOnResponse(TLVContainer* request, TLVContainer* response, int channelId)
        {
            if (null != tlvCallbackServer)
                onResponse(new TLVContainerCs(request), new TLVContainerCs(response), channelId);
        }

        public abstract void onResponse(TLVContainerCs request, TLVContainerCs response, int channelId);

        public abstract void onError(int errCode);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            release();
        }

        /// <summary>
        /// The finalizer also reaches release(), so release happens even when Dispose is never
        /// called.
        /// </summary>
        ~TLVCallbackServerCs()
        {
            Dispose(false);
        }

    }
}
