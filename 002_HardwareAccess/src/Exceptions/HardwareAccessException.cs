using System;

namespace HardwareAccess.Exceptions
{
    /// <summary>
    /// Exception that is thrown when a operation can't ve completed.!
    /// </summary>
    public class HardwareAccessException : ApplicationException
    {
        public HardwareAccessException(string message) : base(message)
        {
        }

        public HardwareAccessException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Exception that is thrown when a hardware operation could not be completed.
    /// </summary>
    public class HardwareOperationException : ApplicationException
    {
        public HardwareOperationException(string message) : base(message)
        {
        }

        public HardwareOperationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
