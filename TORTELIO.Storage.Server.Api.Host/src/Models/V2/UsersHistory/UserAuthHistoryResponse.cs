/*
 * Returns a page of authentication actions with a total count; each action has an optional user
 * id, a name, an action type, a date, ip, os, browser and an optional device kind.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.UsersHistory
{
    public class UserAuthHistoryResponse
    {
        public List<UserAuthHistoryInfo> Actions { get; set; }
        public int TotalCount { get; set; }
    }
    
    public class UserAuthHistoryInfo
    {
        /// <summary>
        /// UserId is nullable, so an action may have no user attached.
        /// </summary>
        public long? UserId { get; set; }

        public string Name { get; set; }

        public AuthActionType ActionType { get; set; }

        public DateTime Date { get; set; }

        public string Ip { get; set; }

        public string Os { get; set; }

        public string Browser { get; set; }

        public DeviceKindType? DeviceType { get; set; }
    }
}
