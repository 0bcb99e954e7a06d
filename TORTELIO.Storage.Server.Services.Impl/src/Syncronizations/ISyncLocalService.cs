/*
 * Declares an empty interface for the synchronization services.
 */
namespace TORTELIO.Storage.Server.Services.Impl.Syncronizations
{
    public interface ISyncLocalService
    {
    }
}
