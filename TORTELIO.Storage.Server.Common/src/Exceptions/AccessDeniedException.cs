using System;

namespace TORTELIO.Storage.Server.Common.Exceptions
{
    /// <summary>
    /// Thrown when the user may not act on the entity, e.g. is not a member of the chat.
    /// </summary>
    [Serializable]
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException(string message) : base(message)
        { }
    }
}
