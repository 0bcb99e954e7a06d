/*
 * Message recording one authentication action with the login, an optional user id, the action
 * type, date, user agent and IP address.
 */
using System;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Server.Services.Messages
{
    public class AddUserAuthHistoryMessage
    {
        /// <summary>
        /// Nullable, so an entry can be built with only a login and no user id.
        /// </summary>
        public long? UserId { get; set; }

        public string Login { get; set; }

        public AuthActionType AuthActionType { get; set; }

        public DateTime Date { get; set; }

        public string UserAgent { get; set; }

        public string Ip { get; set; }
    }
}
