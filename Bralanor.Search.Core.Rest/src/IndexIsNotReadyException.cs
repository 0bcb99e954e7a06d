/*
 * Thrown by SearchService when an index is still not ready after GetByIds has polled it.
 */
using System;

namespace Bralanor.Search.Core.Rest;

public sealed class IndexIsNotReadyException : Exception
{
    public IndexIsNotReadyException(string message)
        : base(message)
    {
    }

    public IndexIsNotReadyException(string message, Exception ex)
        : base(message, ex)
    {
    }
}
