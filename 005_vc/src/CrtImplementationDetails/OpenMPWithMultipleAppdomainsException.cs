/*
 * Internal serializable exception with no message or state of its own, offering a parameterless
 * constructor and the serialization constructor.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace CrtImplementationDetails {
[Serializable]
internal class OpenMPWithMultipleAppdomainsException : System.Exception
{
    protected OpenMPWithMultipleAppdomainsException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }
    public OpenMPWithMultipleAppdomainsException()
    {
    }
}
}
