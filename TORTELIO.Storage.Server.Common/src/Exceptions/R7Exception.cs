/*
 * Base exception that exposes a detail code through the protected virtual ErrorCode. It returns
 * ErrorCodes.None (-1) unless a subclass overrides it, and only subclasses can read it.
 */
using System;
using System.Runtime.Serialization;
using TORTELIO.Storage.Server.Common.Consts;

namespace TORTELIO.Storage.Server.Common.Exceptions
{
    [Serializable]
    public class R7Exception : Exception
    {
        public R7Exception() : this(string.Empty)
        { }

        public R7Exception(string message) : base(message)
        { }

        protected R7Exception(SerializationInfo info, StreamingContext context) : base(info, context)
        { }

        public R7Exception(string message, Exception innerException) : base(message, innerException)
        { }

        protected virtual int ErrorCode => ErrorCodes.None;
    }
}
