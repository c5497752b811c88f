/*
 * Reads the amount and receipt text of a Void response through the native pointer inherited from
 * BaseResponseCs, cast to VoidResponse*; getAmount returns 0 when the pointer is null.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace soldetec {
public unsafe class VoidResponseCs : BaseResponseCs
{
    public long getAmount()
    {
        long result = 0;
        BaseResponse* m_response = response;
        if (m_response != null)
        {
            result = soldetec.Module1.getAmount((VoidResponse*)m_response);
            GC.KeepAlive(this);
            return result;
        }
        GC.KeepAlive(this);
        return result;
    }
    public string getReceipt()
    {
        sbyte* result = default;
        BaseResponse* m_response = response;
        if (m_response != null)
        {
            // A null pointer or a null receipt both yield null; otherwise the zero-terminated text
            // is copied into a new managed string.
            result = soldetec.Module1.getReceipt((VoidResponse*)m_response);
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
