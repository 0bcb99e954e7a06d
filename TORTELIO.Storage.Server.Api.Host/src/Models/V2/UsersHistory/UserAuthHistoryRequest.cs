/*
 * Pages authentication history filtered by a date range, user ids and action types, and sorted by
 * a field and a direction; the class is sealed against subclassing.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Common;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.UsersHistory
{
    public sealed class UserAuthHistoryRequest : BasePagedRequest
    {
        public DateRangeModel DateRange { get; set; }
        
        public List<long> UserIds { get; set; }
        
        public List<AuthActionType> ActionTypes { get; set; }

        public SortMode SortDirection { get; set; }
        public AuthUserActionsSortField SortField { get; set; }
    }
}
