/*
 * One recorded sign-in event: the action type, who acted (an optional user id plus a login and a
 * name), when it happened, and the client's OS, browser, IP and optional device kind.
 */
using System;
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public class AuthUserAction
    {
        public AuthActionType AuthActionType { get; set; }

        public long? UserId { get; set; }

        public string Login { get; set; }

        public string Name { get; set; }

        public DateTime Date { get; set; }

        public string Os { get; set; }

        public string Browser { get; set; }

        public string Ip { get; set; }

        public DeviceKindType? DeviceType { get; set; }
    }
}
