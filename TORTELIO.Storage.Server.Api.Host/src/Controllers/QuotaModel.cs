/*
 * Quota response body: the allowed total size and the size already used, both as long.
 */
namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    public class QuotaModel
    {
        public long QuotaSize { get; set; }

        public long UsedSize { get; set; }
    }
}
