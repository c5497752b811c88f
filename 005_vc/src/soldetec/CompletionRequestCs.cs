/*
 * Reads amount and currency from a completion request by casting the shared request pointer; both
 * read as 0 while no native request is attached.
 */
using System;
using dalsalin;

namespace soldetec
{
    public class CompletionRequestCs : BaseRequestCs
    {
        unsafe public Int64 getAmount()
        {
            if (null != request)
                return ((CompletionRequest*)request)->getAmount();
            return 0;
        }

        unsafe public UInt32 getCurrency()
        {
            if (null != request)
                return ((CompletionRequest*)request)->getCurrency();
            return 0;
        }
    }
}
