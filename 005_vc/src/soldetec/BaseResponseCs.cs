/*
 * Base of the response wrappers: keeps the native response pointer that subclasses cast to their
 * reply type, and exposes the fields every reply shares. Each getter falls back to 0 or null while
 * the pointer is null, so a 0 result looks the same as a missing response.
 */
using System;
using dalsalin;

namespace soldetec
{
    public abstract partial class BaseResponseCs : IDisposable
    {
        unsafe protected BaseResponse* response;

        unsafe public Int64 getCrn()
        {
            if (null != response)
                return response->getCrn();
            return 0;
        }

        unsafe public String getRespCode()
        {
            if (null != response)
            {
                // A null native string gives null rather than an empty string; otherwise the
                // null-terminated bytes are copied into a new .NET string.
                sbyte* f = response->getRespCode();
                if (null != f)
                    return new string(f);
            }

            return null;
        }
        unsafe public String getMessage()
        {
            if (null != response)
            {
                sbyte* f = response->getMessage();
                if (null != f)
                    return new string(f);
            }

            return null;
        }
        unsafe public uint getResult()
        {
            if (null != response)
                return response->getResult();
            return 0;
        }

        internal BaseResponseCs() {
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
