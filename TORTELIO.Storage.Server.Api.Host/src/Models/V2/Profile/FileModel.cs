/*
 * Binds an uploaded form file to a user id and a file name.
 */
using Microsoft.AspNetCore.Http;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Profile
{
    public class FileModel
    {
        public long UserId { get; set; }
        public string FileName { get; set; }
        public IFormFile FormFile { get; set; }
    }
}
