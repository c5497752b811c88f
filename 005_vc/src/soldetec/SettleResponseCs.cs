/*
 * Reads the receipt of a Settle response through the inherited native pointer, cast to
 * SettleResponse*; a null pointer or a null receipt gives null, and otherwise a copied managed
 * string is returned.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace soldetec {
public unsafe class SettleResponseCs : BaseResponseCs
{
    public string getReceipt()
    {
        sbyte* result = default;
        BaseResponse* m_response = response;
        if (m_response != null)
        {
            result = soldetec.Module1.getReceipt((SettleResponse*)m_response);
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
