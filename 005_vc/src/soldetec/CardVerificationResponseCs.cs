/*
 * Reads the receipt text of a card verification reply through the shared response pointer, giving
 * null when either the response or its receipt is absent.
 */
using System;
using dalsalin;

namespace soldetec
{
    public class CardVerificationResponseCs : BaseResponseCs
    {
        unsafe public String getReceipt()
        {
            if (null != response)
            {
                sbyte* f = ((CardVerificationResponse*)response)->getReceipt();
                if (null != f)
                    return new string(f);
            }

            return null;
        }
    }
}
