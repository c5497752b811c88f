/*
 * Carries two failures together: the primary one as InnerException and a later one in
 * NestedException. ToString prints both in one framed report. GetObjectData and the serialization
 * constructor store and restore the nested exception under the key NestedException.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;

namespace CrtImplementationDetails {
[Serializable]
internal class ModuleLoadExceptionHandlerException : ModuleLoadException
{
    /// <summary>
    /// Placeholders: {0} is the runtime type, {1} the message, {2} the primary exception's text and
    /// {3} the nested exception's text.
    /// </summary>
    private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
    private System.Exception nestedExceptionValue;
    protected ModuleLoadExceptionHandlerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
        // This must use the same key and type that GetObjectData writes, or reading the value
        // throws during deserialization.
        NestedException = (System.Exception)info.GetValue("NestedException", typeof(System.Exception));
        GC.KeepAlive(this);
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
    public override string ToString()
    {
        // A null inner exception, nested exception or message becomes an empty string, so the
        // frame always prints, with empty sections where nothing was set.
        string innerText = ((InnerException == null) ? string.Empty : InnerException.ToString());
        string nestedText = ((NestedException == null) ? string.Empty : NestedException.ToString());
        string result = string.Format(formatString, GetType(), (Message == null) ? string.Empty : Message,
            (innerText == null) ? string.Empty : innerText, (nestedText == null) ? string.Empty : nestedText);
        GC.KeepAlive(this);
        return result;
    }
    [SecurityCritical]
    public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
        base.GetObjectData(info, context);
        // base.GetObjectData runs first, so the standard exception fields are written before the
        // extra value.
        info.AddValue("NestedException", NestedException, typeof(System.Exception));
        GC.KeepAlive(this);
    }
}
}
