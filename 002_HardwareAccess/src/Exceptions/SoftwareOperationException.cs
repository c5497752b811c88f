using System;

namespace HardwareAccess.Exceptions
{
    /// <summary>
    /// Exception that is use when a software operation fails.
    /// </summary>
    public class SoftwareOperationException : Exception
    {
        public SoftwareOperationException(string message) : base(message)
        {
        }

        public SoftwareOperationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
