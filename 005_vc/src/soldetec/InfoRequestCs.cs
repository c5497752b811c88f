/*
 * Reads the code and value of an info request through the shared request pointer. The code reads 0
 * and the value null while no native request is attached, and a null native value also gives null.
 */
using System;
using dalsalin;

namespace soldetec
{
    public class InfoRequestCs : BaseRequestCs
    {
        unsafe public UInt32 getCode()
        {
            if (null != request)
                return ((InfoRequest*)request)->getCode();
            return 0;
        }

        unsafe public String getValue()
        {
            if (null != request)
            {
                sbyte* f = ((InfoRequest*)request)->getValue();
                if (null != f)
                    return new string(f);
            }

            return null;
        }
    }
}
