using System;

namespace Elrelia.Signer.Enroll.Exceptions
{
    /// <summary>
    /// An enrolment failure the caller reports to the user with its code.
    /// </summary>
    public class HandledException : Exception
    {
        public Code Code { get; private set; }

        public HandledException(string message, Code code, Exception innerException = null)
            : base(message, innerException)
        {
            Code = code;
        }
    }
}
