namespace BravaRex.Common
{
    using System;

    /// <summary>
    /// A driver call failed. StatusCode is the driver's Win32 status, kept when the exception is wrapped again.
    /// </summary>
    public class DriverAccessException : Exception
    {
        public DriverAccessException(string message)
            : base(message)
        {
        }

        public DriverAccessException(string message, Exception innerException)
            : base(message, innerException)
        {
            DriverAccessException inner = innerException as DriverAccessException;
            if (inner != null)
            {
                this.StatusCode = inner.StatusCode;
            }
        }

        public DriverAccessException(string message, long statusCode)
            : base(message)
        {
            this.StatusCode = statusCode;
        }

        public long StatusCode { get; private set; }
    }
}
