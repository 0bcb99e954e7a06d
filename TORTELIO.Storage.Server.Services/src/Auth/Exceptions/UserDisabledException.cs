/*
 * Exception that stores the User it was raised for in a private field; no member reads it back and
 * no message goes to the base.
 */
using TORTELIO.Storage.Server.Contracts.Exceptions;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Auth.Exceptions
{
    public class UserDisabledException : BaseException
    {
        #region Fields

        private readonly User _user;

        #endregion

        #region Constructors

        public UserDisabledException(User user)
        {
            _user = user;
        }

        #endregion
    }
}
