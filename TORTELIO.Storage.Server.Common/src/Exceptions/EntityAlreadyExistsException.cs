/*
 * An R7Exception that reports GeneralErrors.ObjectAlreadyExists (51004) through its overridden
 * ErrorCode. The parameterless constructor uses an empty message, and the protected constructor
 * restores the exception during serialization, as [Serializable] requires.
 */
using System;
using System.Runtime.Serialization;
using TORTELIO.Storage.Server.Common.Consts;

namespace TORTELIO.Storage.Server.Common.Exceptions
{
    [Serializable]
    public class EntityAlreadyExistsException : R7Exception
    {
        public EntityAlreadyExistsException() : this(string.Empty)
        { }

        public EntityAlreadyExistsException(string message) : base(message)
        { }

        protected EntityAlreadyExistsException(SerializationInfo info, StreamingContext context) : base(info, context)
        { }

        public EntityAlreadyExistsException(string message, Exception innerException) : base(message, innerException)
        { }

        protected override int ErrorCode => ErrorCodes.GeneralErrors.ObjectAlreadyExists;
    }
}
