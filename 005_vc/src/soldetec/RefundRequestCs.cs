/*
 * Reads the amount and currency of a Refund request through the native pointer inherited from
 * BaseRequestCs. Each getter copies the pointer, returns 0 if it is null, and otherwise calls the
 * Module1 overload for RefundRequest.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace soldetec {
public unsafe class RefundRequestCs : BaseRequestCs
{
    public long getAmount()
    {
        long result = 0;
        BaseRequest* m_request = request;
        if (m_request != null)
        {
            // The cast assumes the base pointer was created as a RefundRequest.
            result = soldetec.Module1.getAmount((RefundRequest*)m_request);
            GC.KeepAlive(this);
            return result;
        }
        GC.KeepAlive(this);
        return result;
    }
    public uint getCurrency()
    {
        uint result = 0;
        BaseRequest* m_request = request;
        if (m_request != null)
        {
            result = soldetec.Module1.getCurrency((RefundRequest*)m_request);
            GC.KeepAlive(this);
            return result;
        }
        GC.KeepAlive(this);
        return result;
    }
}
}
