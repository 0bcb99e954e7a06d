/*
 * Paged request and response shapes for user activity figures, where each item holds Visitors,
 * Auths, Documents and Files counts and the response adds a separate Total item beside the page.
 */
using System;
using TORTELIO.Storage.Server.Dal.Core;

namespace TORTELIO.Storage.Server.Services.Impl.Profiles
{
    public class UserActivityRequest : Common.BasePagedRequest
    {
        public UserActivitySort SortField { get; set; }

        public int SortOrder { get; set; }
    }

    public class UserActivityResponse : Common.BasePagedResponse<UserActivityItem>
    {
        public UserActivityItem Total { get; set; }
    }

    public class UserActivityItem
    {
        public DateTime? Date { get; set; }
        public long Visitors { get; set; }
        public long Auths { get; set; }
        public long Documents { get; set; }
        public long Files { get; set; }
    }
}
