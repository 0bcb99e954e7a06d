/*
 * Implements IMediaService with a parameterless constructor and no further members.
 */
using TORTELIO.Storage.Server.Services.Media;

namespace TORTELIO.Storage.Server.Services.Impl.Attachments
{
    public class MediaService : IMediaService
    {
        public MediaService()
        {
            
        }
    }
}
