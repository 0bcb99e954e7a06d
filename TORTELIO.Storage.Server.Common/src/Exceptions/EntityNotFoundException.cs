/*
 * An R7Exception that reports GeneralErrors.ObjectNotFound (51001) through its overridden
 * ErrorCode. The parameterless constructor uses an empty message, and the protected constructor
 * restores the exception during serialization, as [Serializable] requires.
 */
using System;
using System.Runtime.Serialization;
using TORTELIO.Storage.Server.Common.Consts;

namespace TORTELIO.Storage.Server.Common.Exceptions
{
    [Serializable]
    public class EntityNotFoundException : R7Exception
    {
        public EntityNotFoundException() : this(string.Empty)
        { }

        public EntityNotFoundException(string message) : base(message)
        { }

        protected EntityNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        { }

        public EntityNotFoundException(string message, Exception innerException) : base(message, innerException)
        { }

        protected override int ErrorCode => ErrorCodes.GeneralErrors.ObjectNotFound;
    }
}
