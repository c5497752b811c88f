using System;

namespace HardwareAccess.Exceptions
{
    /// <summary>
    /// Exception that is thrown when a validation fails.
    /// </summary>
    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message)
        {
            
        }
    }
}
