using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.StaticFiles;

namespace TORTELIO.Storage.Server.Common.Extensions
{
    /// <summary>
    /// MIME types by file name, extensions by MIME type, and image types by content.
    /// </summary>
    public static class FileMimeType
    {
        private const string Default = "application/octet-stream";

        private static readonly FileExtensionContentTypeProvider Provider = new FileExtensionContentTypeProvider();

        /// <summary>
        /// "report.docx" gives the Word MIME type; an unknown or missing extension gives
        /// application/octet-stream.
        /// </summary>
        public static string GetMimeType(this string fileName)
        {
            return !string.IsNullOrEmpty(fileName) && Provider.TryGetContentType(fileName, out var mime) ? mime : Default;
        }

        /// <summary>
        /// The usual extension of MIME types that have several.
        /// </summary>
        private static readonly Dictionary<string, string> Preferred = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "application/msword", ".doc" },
            { "application/vnd.ms-excel", ".xls" },
            { "application/vnd.ms-powerpoint", ".ppt" },
            { "image/jpeg", ".jpg" },
            { "text/plain", ".txt" },
            { "text/html", ".html" }
        };

        /// <summary>
        /// The extension with its dot, e.g. ".pdf" for application/pdf; null when the MIME type is
        /// unknown.
        /// </summary>
        public static string GetExtension(this string mimeType)
        {
            if (string.IsNullOrWhiteSpace(mimeType))
                return null;
            var mime = mimeType.Split(';')[0].Trim();
            return Preferred.TryGetValue(mime, out var extension)
                ? extension
                : Provider.Mappings.FirstOrDefault(x => string.Equals(x.Value, mime, StringComparison.OrdinalIgnoreCase)).Key;
        }

        /// <summary>
        /// As GetExtension, with an empty string for an unknown MIME type.
        /// </summary>
        public static string GetExtensionSafe(this string mimeType)
        {
            return mimeType.GetExtension() ?? string.Empty;
        }

        /// <summary>
        /// Image type read from the first bytes of a seekable stream, whose position is kept;
        /// anything else gives application/octet-stream.
        /// </summary>
        public static string GetContentType(this Stream stream)
        {
            var head = new byte[8];
            var position = stream.Position;
            var read = stream.Read(head, 0, head.Length);
            stream.Position = position;
            if (read >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF)
                return "image/jpeg";
            if (read >= 8 && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47)
                return "image/png";
            if (read >= 2 && head[0] == 0x42 && head[1] == 0x4D)
                return "image/bmp";
            if (read >= 4 && head[0] == 0x47 && head[1] == 0x49 && head[2] == 0x46 && head[3] == 0x38)
                return "image/gif";
            return Default;
        }
    }
}
