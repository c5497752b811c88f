/*
 * Assembly attribute that may be applied many times; its constructor accepts a name and keeps
 * nothing.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace vc.cppcli.attributes.ba {
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal class CppInlineNamespaceAttribute : Attribute
{
    public CppInlineNamespaceAttribute(string name)
    {
    }
}
}
