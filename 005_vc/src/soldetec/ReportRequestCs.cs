/*
 * Reads the code and value of a Report request through the native pointer inherited from
 * BaseRequestCs, cast to ReportRequest*; getCode returns 0 when the pointer is null.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace soldetec {
public unsafe class ReportRequestCs : BaseRequestCs
{
    public uint getCode()
    {
        uint result = 0;
        BaseRequest* m_request = request;
        if (m_request != null)
        {
            result = soldetec.Module1.getCode((ReportRequest*)m_request);
            GC.KeepAlive(this);
            return result;
        }
        GC.KeepAlive(this);
        return result;
    }
    public string getValue()
    {
        sbyte* result = default;
        BaseRequest* m_request = request;
        if (m_request != null)
        {
            // A null pointer or a null value gives null; otherwise the text is copied into a new
            // managed string.
            result = soldetec.Module1.getValue((ReportRequest*)m_request);
            if (result != null)
            {
                GC.KeepAlive(this);
                return new string(result);
            }
        }
        return null;
    }
}
}
