/*
 * Returns a page of per-user space items plus a Total item of the same shape.
 */
using TORTELIO.Storage.Server.Services.Common;

namespace TORTELIO.Storage.Server.Api.Host.Models.Statistics
{
    public class UserSpaceStatisticsResponse : BasePagedResponse<UserSpaceStatisticsItem>
    {
        public UserSpaceStatisticsItem Total { get; set; }
    }
    
    /// <summary>
    /// Each item has a name and long counts for space, documents and files.
    /// </summary>
    public class UserSpaceStatisticsItem
    {
        public string Name { get; set; }
        
        public long Space { get; set; }
        
        public long DocsCount { get; set; }
        
        public long FilesCount { get; set; }
    }
}
