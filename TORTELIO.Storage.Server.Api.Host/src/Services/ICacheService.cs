/*
 * Memberless interface; resolving it gives callers nothing to call.
 */
namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public interface ICacheService
    {
    }
}
