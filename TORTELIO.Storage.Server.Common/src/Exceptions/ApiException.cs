/*
 * An exception carrying an ApiStatusCode plus a numeric detail code from ErrorCodes. Every
 * constructor ends in the three-argument one that sets Code; those taking errorCodes set it
 * afterwards, and all the others leave it 0. When no message is given, GetMessage supplies one
 * from the status code.
 */
using System;
using TORTELIO.Storage.Server.Common.Consts;

namespace TORTELIO.Storage.Server.Common.Exceptions
{
    public class ApiException : Exception
    {
        public ApiStatusCode Code { get; }

        /// <summary>
        /// 0 unless a constructor taking errorCodes is used; note that 0 differs from
        /// ErrorCodes.None, which is -1.
        /// </summary>
        public int ErrorCodes { get; }

        public ApiException() : this (ApiStatusCode.UnknownError)
        { }

        /// <summary>
        /// Passes a null message, so Message shows the framework's default text rather than
        /// GetMessage's.
        /// </summary>
        public ApiException(ApiStatusCode code, int errorCodes) : this(code, null, null)
        {
            ErrorCodes = errorCodes;
        }

        public ApiException(ApiStatusCode code, int errorCodes, string message) : this(code, message, null)
        {
            ErrorCodes = errorCodes;
        }

        public ApiException(Exception exception) : this(ApiStatusCode.UnknownError, exception)
        { }

        public ApiException(ApiStatusCode code) : this(code, GetMessage(code, null), null)
        { }

        public ApiException(ApiStatusCode code, string message) : this(code, message, null)
        { }

        public ApiException(ApiStatusCode code, Exception exception) : this(code, GetMessage(code, exception), exception)
        {}

        public ApiException(ApiStatusCode code, string message, Exception exception) : base(message, exception)
        {
            Code = code;
        }

        /// <summary>
        /// Forbidden returns the inner exception's message, or a Russian default when that is
        /// absent or empty. AuthError returns fixed Russian text. Every other code, including the
        /// UnknownError used by ApiException(Exception), gives an empty string.
        /// </summary>
        public static string GetMessage(ApiStatusCode code, Exception exception)
        {
            switch (code)
            {
                case ApiStatusCode.Forbidden:
                    return !string.IsNullOrEmpty(exception?.Message) ? exception?.Message : "Доступ запрещён";
                case ApiStatusCode.AuthError:
                    return "Неверный логин или пароль.";
            }

            return string.Empty;
        }
    }
}
