/*
 * Abstract base holding optional paging and sorting values for requests; any of the four may be
 * null.
 */
namespace TORTELIO.Storage.Server.Services.Impl.Entities
{
    public abstract class PagingRequestBase
    {
        public int? Offset { get; set; }

        public int? Size { get; set; }

        public int? SortOrder { get; set; }

        public string SortField { get; set; }
    }
}
