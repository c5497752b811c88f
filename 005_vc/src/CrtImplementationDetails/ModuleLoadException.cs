/*
 * Internal serializable exception whose three constructors only pass their arguments to
 * System.Exception. It also exposes a fixed message constant describing a nested exception raised
 * after the primary one while the module loads.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace CrtImplementationDetails {
[Serializable]
internal class ModuleLoadException : System.Exception
{
    public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";
    protected ModuleLoadException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }
    public ModuleLoadException(string message, System.Exception innerException) : base(message, innerException)
    {
    }
    public ModuleLoadException(string message) : base(message)
    {
    }
}
}
