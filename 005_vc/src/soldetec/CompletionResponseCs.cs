/*
 * Reads the amount and receipt of a completion reply by casting the shared response pointer. The
 * amount is 0 and the receipt is null when nothing native is there.
 */
using System;
using dalsalin;

namespace soldetec
{
    public class CompletionResponseCs : BaseResponseCs
    {

        unsafe public Int64 getAmount()
        {
            if (null != response)
                return ((CompletionResponse*)response)->getAmount();
            return 0;
        }

        unsafe public String getReceipt()
        {
            if (null != response)
            {
                sbyte* f = ((CompletionResponse*)response)->getReceipt();
                if (null != f)
                    return new string(f);
            }

            return null;
        }
    }
}
