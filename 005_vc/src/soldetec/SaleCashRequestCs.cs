/*
 * Reads the amount, cashback and currency of a SaleCash request through the native pointer
 * inherited from BaseRequestCs. Every getter copies the pointer, returns 0 when it is null, and
 * otherwise casts it to SaleCashRequest* for the matching Module1 call.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace soldetec {
public unsafe class SaleCashRequestCs : BaseRequestCs
{
    public long getAmount()
    {
        long result = 0;
        BaseRequest* m_request = request;
        if (m_request != null)
        {
            result = soldetec.Module1.getAmount((SaleCashRequest*)m_request);
            GC.KeepAlive(this);
            return result;
        }
        GC.KeepAlive(this);
        return result;
    }
    public long getCashback()
    {
        long result = 0;
        BaseRequest* m_request = request;
        if (m_request != null)
        {
            // Cashback is read separately from the amount; this wrapper neither adds nor compares
            // the two.
            result = soldetec.Module1.getCashback((SaleCashRequest*)m_request);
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
            result = soldetec.Module1.getCurrency((SaleCashRequest*)m_request);
            GC.KeepAlive(this);
            return result;
        }
        GC.KeepAlive(this);
        return result;
    }
}
}
