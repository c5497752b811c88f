/*
 * Internal serializable exception type with no state of its own; each of its three constructors
 * passes its arguments unchanged to System.Exception.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace CrtImplementationDetails {
[Serializable]
internal class Exception : System.Exception
{
    protected Exception(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }
    public Exception(string message, System.Exception innerException) : base(message, innerException)
    {
    }
    public Exception(string message) : base(message)
    {
    }
}
}
