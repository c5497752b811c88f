/*
 * Reads the amount and receipt of a balance reply by casting the shared response pointer to
 * BalanceResponse. With no native response, the amount is 0 and the receipt is null.
 */
using System;
using dalsalin;

namespace soldetec
{
    public class BalanceResponseCs : BaseResponseCs
    {
        unsafe public Int64 getAmount()
        {
            if (null != response)
                return ((BalanceResponse*)response)->getAmount();
            return 0;
        }

        unsafe public String getReceipt()
        {
            if (null != response)
            {
                sbyte* f = ((BalanceResponse*)response)->getReceipt();
                if (null != f)
                    return new string(f);
            }

            return null;
        }
    }
}
