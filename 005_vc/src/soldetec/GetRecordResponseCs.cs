/*
 * Reads the amount and receipt of a get-record reply by casting the shared response pointer,
 * falling back to 0 and null when no native response or receipt exists.
 */
using System;
using dalsalin;

namespace soldetec
{
    public class GetRecordResponseCs : BaseResponseCs
    {
        unsafe public Int64 getAmount()
        {
            if (null != response)
                return ((GetRecordResponse*)response)->getAmount();
            return 0;
        }

        unsafe public String getReceipt()
        {
            if (null != response)
            {
                sbyte* f = ((GetRecordResponse*)response)->getReceipt();
                if (null != f)
                    return new string(f);
            }

            return null;
        }
    }
}
