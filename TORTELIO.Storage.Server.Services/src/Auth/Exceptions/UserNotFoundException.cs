/*
 * Exception that keeps the login it was raised for privately, without exposing it or passing a
 * message on.
 */
using TORTELIO.Storage.Server.Contracts.Exceptions;

namespace TORTELIO.Storage.Server.Services.Auth.Exceptions
{
    public class UserNotFoundException : BaseException
    {
        #region Fields

        private readonly string _login;

        #endregion

        #region Constructors

        public UserNotFoundException(string login)
        {
            _login = login;
        }

        #endregion
    }
}
