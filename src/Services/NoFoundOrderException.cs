using System;
namespace MelveVo.Plugin.Payments.KlarnaCheckout.Services
{
    /// <summary>
    /// Custom exception whose three constructors only forward to the matching Exception
    /// constructors, adding no state of its own.
    /// </summary>
    public class NoFoundOrderException : Exception
    {
        public NoFoundOrderException()
            : base()
        {
        }
        public NoFoundOrderException(string message)
            : base(message)
        {
        }
        /// <summary>
        /// Keeps the caught error as InnerException so its stack trace stays available.
        /// </summary>
        public NoFoundOrderException(string message, Exception err)
            : base(message, err)
        {
        }
    }
}
