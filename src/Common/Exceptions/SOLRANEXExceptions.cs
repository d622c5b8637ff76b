using System;

namespace Common.Exceptions
{
    /// <summary>A rule of the business refused the request; its message goes back to the caller.</summary>
    public class SOLRANEXBusinessException : Exception
    {
        public SOLRANEXBusinessException(string message) : base(message) { }
    }

    /// <summary>The request or the system state is not usable; the error is logged with a ticket.</summary>
    public class SOLRANEXSystemException : Exception
    {
        public SOLRANEXSystemException(string message) : base(message) { }
    }
}
