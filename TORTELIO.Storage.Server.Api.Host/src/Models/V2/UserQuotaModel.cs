/*
 * Plain data holder for a quota: id, name, size, user count, optional customer and default flag.
 */
namespace TORTELIO.Storage.Server.Api.Host.Models.V2
{
    public class UserQuotaModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public int UserCount { get; set; }
        public int? CustomerId { get; set; }
        public bool? IsDefault { get; set; }
    }
}
