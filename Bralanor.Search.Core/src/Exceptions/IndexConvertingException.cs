using System;

namespace Bralanor.Search.Core.Exceptions
{
    /// <summary>
    /// The index is being converted to the segment format and cannot be used until that ends.
    /// </summary>
    public sealed class IndexConvertingException : InvalidOperationException
    {
        public IndexConvertingException(string name) : base($"Index {name} is being converted to the segment format")
        {
        }
    }
}
