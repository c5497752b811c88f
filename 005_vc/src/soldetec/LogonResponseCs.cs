/*
 * Reads the receipt of a logon reply through the shared response pointer, or null when there is no
 * response or receipt.
 */
using System;
using dalsalin;

namespace soldetec
{
    public class LogonResponseCs : BaseResponseCs
    {
        unsafe public String getReceipt()
        {
            if (null != response)
            {
                sbyte* f = ((LogonResponse*)response)->getReceipt();
                if (null != f)
                    return new string(f);
            }

            return null;
        }
    }
}
