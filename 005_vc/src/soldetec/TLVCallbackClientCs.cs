/*
 * Lets a subclass handle TLV replies and errors: callOnResponse and callOnError forward to the
 * abstract handlers only while a native TLVCallbackClient is attached, and otherwise drop the
 * event.
 */
using System;
using dalsalin;

namespace soldetec
{
    public abstract partial class TLVCallbackClientCs : IDisposable
    {
        unsafe private TLVCallbackClient* tlvCallbackClient;

        unsafe internal TLVCallbackClient* getTlvCallbackClient()
        {
            return tlvCallbackClient;
        }

        unsafe internal void callOnError(int errCode)
        {
            if (null != tlvCallbackClient)
                onError(errCode);
        }

        unsafe internal void callOnResponse(TLVContainer* response, int channelId)
        {
            // The reply is wrapped without copying, so the handler's TLVContainerCs shares the
            // native container, and disposing it destructs and frees that container.
            if (null != tlvCallbackClient)
                onResponse(new TLVContainerCs(response), channelId);
        }

        public abstract void onResponse(TLVContainerCs response, int channelId);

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

        ~TLVCallbackClientCs()
        {
            Dispose(false);
        }
    }
}
