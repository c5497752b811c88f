/*
 * Copies the zero-terminated text returned by Module1.getVersion into a new managed string.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace soldetec {
public unsafe class VersionCs
{
    public static string getVersion()
    {
        return new string(soldetec.Module1.getVersion());
    }
}
}
