/*
 * Exception with only a parameterless constructor, so it carries no message or inner exception of
 * its own.
 */
using TORTELIO.Storage.Server.Contracts.Exceptions;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Auth.Exceptions
{
    public class TokenExpiredException : BaseException
    {
        #region Constructors

        public TokenExpiredException()
        {
        }

        #endregion
    }
}
