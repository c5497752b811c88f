/*
 * Wraps a native PSECRConnector and forwards open, execute, callback registration, the connection
 * check and close to it, passing the raw native pointers held by the TLVContainerCs and callback
 * wrappers. While the native connector is null, each call does nothing and returns a fallback
 * instead. Those fallbacks are -1 from open, the blocking execute and both callback setters, false
 * from isConnected, and 0 from close.
 */
using System;
using dalsalin;

namespace soldetec
{
    public partial class PSECRConnectorCs : IDisposable
    {
        unsafe private PSECRConnector* psEcrConnector;

        public unsafe int open()
        {
            if (null != psEcrConnector)
                return psEcrConnector->open();
            return -1;
        }

        /// <summary>
        /// A null request or callback throws NullReferenceException, but only when a native
        /// connector exists, since the null check on it comes first.
        /// </summary>
        public unsafe void execute(TLVContainerCs request, TLVCallbackClientCs callback, int channelId, int timeout)
        {
            if (null != psEcrConnector)
                psEcrConnector->execute(request.getTlvContainer(),
                                            callback.getTlvCallbackClient(),
                                            channelId, timeout);
        }

        /// <summary>
        /// Returns the native result; -1 is also what a missing connector yields.
        /// </summary>
        public unsafe int execute(TLVContainerCs request, TLVContainerCs response, int channelId, int timeout)
        {
            if (null != psEcrConnector)
                return psEcrConnector->execute(request.getTlvContainer(),
                                            response.getTlvContainer(),
                                            channelId, timeout);
            return -1;
        }

        public unsafe int setTLVCallBack(TLVCallbackClientCs callback, int channelId)
        {
            if (null != psEcrConnector)
                return psEcrConnector->setTLVCallBack(callback.getTlvCallbackClient(), channelId);
            return -1;
        }

        /// <summary>
        /// Its name differs from setTLVCallBack only in case, so the two are separate methods, yet
        /// both reach the native setTLVCallBack.
        /// </summary>
        public unsafe int setTLVCallback(TLVCallbackServerCs callback, int channelId)
        {
            if (null != psEcrConnector)
                return psEcrConnector->setTLVCallBack(callback.getTlvCallbackServer(), channelId);
            return -1;
        }

        public unsafe bool isConnected()
        {
            if (null != psEcrConnector)
                return psEcrConnector->isConnected();
            return false;
        }

        public unsafe int close()
        {
            if (null != psEcrConnector)
                return psEcrConnector->close();
            return 0;
        }

        unsafe internal PSECRConnector* getPsEcrConnector()
        {
            return psEcrConnector;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                release();
        }
    }
}
