using System;
using System.Runtime.Serialization;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;

namespace CrtImplementationDetails {
/// <summary>
/// Load failure that carries two causes: the primary one as InnerException and a later one as
/// NestedException.
/// </summary>
[Serializable]
internal class ModuleLoadExceptionHandlerException : ModuleLoadException
{
    /// <summary>
    /// Placeholders: 0 is the type, 1 the message, 2 the primary exception and 3 the nested
    /// exception.
    /// </summary>
    private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
    private System.Exception nestedExceptionValue;
    /// <summary>
    /// Reads back the nested exception under the same key that GetObjectData writes. The two keys
    /// must stay identical.
    /// </summary>
    protected ModuleLoadExceptionHandlerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
        string name;
        System.Type type;
        type = typeof(System.Exception);
        name = "NestedException";
        NestedException = (System.Exception)info.GetValue(name, type);
        {
            GC.KeepAlive(this);
        }
    }
    public ModuleLoadExceptionHandlerException(string message, System.Exception innerException, System.Exception nestedException) : base(message, innerException)
    {
        NestedException = nestedException;
    }
    public System.Exception NestedException
    {
        get
        {
            return nestedExceptionValue;
        }
        set
        {
            nestedExceptionValue = value;
        }
    }
    /// <summary>
    /// Each missing part becomes an empty string, so the format never receives null. For example,
    /// with no nested exception the nested section is printed empty.
    /// </summary>
    public override string ToString()
    {
        object[] array;
        string innerText;
        string nestedText;
        string result;
        innerText = ((InnerException == null) ? string.Empty : InnerException.ToString());
        nestedText = ((NestedException == null) ? string.Empty : NestedException.ToString());
        array = new object[4];
        System.Type type = GetType();
        array[0] = type;
        object messageText = ((Message == null) ? string.Empty : Message);
        array[1] = messageText;
        array[2] = ((innerText == null) ? string.Empty : innerText);
        array[3] = ((nestedText == null) ? string.Empty : nestedText);
        result = string.Format(formatString, array);
        {
            GC.KeepAlive(this);
        }
        return result;
    }
    /// <summary>
    /// Base data is written first, then the nested exception is added under the key the
    /// deserialising constructor reads.
    /// </summary>
    [SecurityCritical]
    public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
        System.Exception nestedException;
        System.Type type;
        base.GetObjectData(info, context);
        type = typeof(System.Exception);
        nestedException = NestedException;
        info.AddValue("NestedException", nestedException, type);
        {
            GC.KeepAlive(this);
        }
    }
}
}
