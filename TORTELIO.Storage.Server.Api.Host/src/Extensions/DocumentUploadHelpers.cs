using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using LinkItem = TORTELIO.Storage.Server.Contracts.Entities.LinkItem;

namespace TORTELIO.Storage.Server.Api.Host.Extensions
{
    /// <summary>
    /// Where and how an upload is stored: the target directories (or a directory type), the
    /// document to add a version to, a new name, who it is shared with, and the link and device of
    /// a guest upload.
    /// </summary>
    public class DocumentUploadInfo
    {
        public long[] Directories { get; set; }

        public DirectoryType? DirectoryType { get; set; }

        public long? DocumentId { get; set; }

        public string Name { get; set; }

        public long[] UserIds { get; set; }

        public long[] RoleIds { get; set; }

        public LinkItem AccessByLink { get; set; }

        public Device Device { get; set; }

        /// <summary>
        /// The directory the files go to: the first of Directories. Throws when there is no file or
        /// no directory.
        /// </summary>
        public long Validate(int filesCount)
        {
            if (filesCount <= 0)
                throw new ApiException(ApiStatusCode.BadRequest, "No file to upload");
            var directory = Directories?.FirstOrDefault();
            if (directory == null)
                throw new ApiException(ApiStatusCode.BadRequest, "Directory not set");
            return directory.Value;
        }
    }

    public static class DocumentUploadHelpers
    {
        /// <summary>
        /// Reads the upload headers named after the DocumentUploadInfo properties: Directories,
        /// UserIds and RoleIds as comma-separated ids, DocumentId, and Name (URL-encoded).
        /// </summary>
        public static DocumentUploadInfo ParseHeader(HttpRequest request)
        {
            var headers = request.Headers;
            return new DocumentUploadInfo
            {
                Directories = ParseIds(headers["Directories"]),
                UserIds = ParseIds(headers["UserIds"]),
                RoleIds = ParseIds(headers["RoleIds"]),
                DocumentId = long.TryParse(headers["DocumentId"], out var documentId) ? documentId : null,
                Name = string.IsNullOrEmpty(headers["Name"]) ? null : System.Net.WebUtility.UrlDecode(headers["Name"].ToString())
            };
        }

        public static long Validate(IFormFileCollection files, DocumentUploadInfo info)
        {
            return info.Validate(files?.Count ?? 0);
        }

        private static long[] ParseIds(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            var ids = new List<long>();
            foreach (var part in value.Split(','))
            {
                if (long.TryParse(part.Trim(), out var id))
                    ids.Add(id);
            }
            return ids.Count == 0 ? null : ids.ToArray();
        }
    }
}
