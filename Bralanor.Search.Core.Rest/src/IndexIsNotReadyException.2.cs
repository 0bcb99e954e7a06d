/*
 * A sealed exception that carries a message and can optionally wrap an inner exception as its
 * cause.
 */
using System;

namespace Bralanor.Search.Core.Rest
{
    public sealed class IndexIsNotReadyException : Exception
    {
        public IndexIsNotReadyException(string message) : base(message)
        {
        }

        /// <summary>
        /// Passes ex to the base class, where it is kept as InnerException.
        /// </summary>
        public IndexIsNotReadyException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
