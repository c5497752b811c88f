/*
 * Base of the request wrappers: holds the native request pointer that subclasses cast to their own
 * request type, and getCrn returns 0 while that pointer is null.
 */
using System;
using dalsalin;

namespace soldetec
{
    public abstract partial class BaseRequestCs : IDisposable
    {
        unsafe protected BaseRequest* request;

        unsafe public Int64 getCrn()
        {
            if (null != request)
                return request->getCrn();
            return 0;
        }
        internal unsafe BaseRequestCs()
        {
            request = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // release() runs only from an explicit Dispose, not from finalization.
            if (disposing)
                release();
        }
    }
}
