/*
 * Reads the amount, code and value of a Void request through the native pointer inherited from
 * BaseRequestCs, cast to VoidRequest*. The numeric getters return 0 when the pointer is null.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace soldetec {
public unsafe class VoidRequestCs : BaseRequestCs
{
    public long getAmount()
    {
        long result = 0;
        BaseRequest* m_request = request;
        if (m_request != null)
        {
            // The casts assume the base pointer was created as a VoidRequest.
            result = soldetec.Module1.getAmount((VoidRequest*)m_request);
            GC.KeepAlive(this);
            return result;
        }
        GC.KeepAlive(this);
        return result;
    }
    public uint getCode()
    {
        uint result = 0;
        BaseRequest* m_request = request;
        if (m_request != null)
        {
            result = soldetec.Module1.getCode((VoidRequest*)m_request);
            GC.KeepAlive(this);
            return result;
        }
        GC.KeepAlive(this);
        return result;
    }
    public string getValue()
    {
        sbyte* result = default;
        BaseRequest* m_request = request;
        if (m_request != null)
        {
            // A null pointer or a null value yields null; otherwise the zero-terminated text is
            // copied into a new managed string.
            result = soldetec.Module1.getValue((VoidRequest*)m_request);
            if (result != null)
            {
                GC.KeepAlive(this);
                return new string(result);
            }
        }
        return null;
    }
}
}
