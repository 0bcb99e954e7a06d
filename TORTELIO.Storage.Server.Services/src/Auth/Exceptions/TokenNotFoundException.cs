/*
 * Exception with the usual four constructors, each passing its arguments unchanged to
 * BaseException.
 */
using System;
using System.Runtime.Serialization;
using TORTELIO.Storage.Server.Contracts.Exceptions;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Auth.Exceptions
{
    public class TokenNotFoundException : BaseException
    {
        #region Constructors

        public TokenNotFoundException()
        {
        }

        public TokenNotFoundException(string message) : base(message)
        {
        }

        public TokenNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Protected serialization constructor of the standard SerializationInfo pattern, letting
        /// the exception be rebuilt from serialized data.
        /// </summary>
        protected TokenNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion
    }
}
