// Stand-in for the ZatcaParser library's validation exception.
using System;

namespace ZatcaParser.Exceptions
{
    /// <summary>Thrown when a signed invoice does not match its QR code or signature.</summary>
    public class ZatcaValidationException : Exception
    {
        public ZatcaValidationException(string message) : base(message)
        {
        }

        public ZatcaValidationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
