/*
 * Declares an empty interface for the media service.
 */
namespace TORTELIO.Storage.Server.Services.Media
{
    public interface IMediaService
    {
    }
}
