/*
 * Declares a class that holds no state and has only an empty public constructor.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace soldetec {
public unsafe class TLVSerealizatorCs
{
    public TLVSerealizatorCs()
    {
    }
}
}
