/*
 * Root exception type that adds no members to Exception; each constructor hands its arguments
 * straight to the matching base constructor, the protected one restoring an instance from
 * serialization data.
 */
using System;
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Exceptions
{
    public class BaseException : Exception
    {
        public BaseException()
        {
        }

        public BaseException(string message) : base(message)
        {
        }

        public BaseException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected BaseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
