using System;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Extensions
{
    /// <summary>
    /// Reads a raw multipart body: the first file section becomes the stream (in memory, rewound),
    /// a "description" field its description. Null when the body is not multipart or holds no file.
    /// </summary>
    public static class MultipartRequestHelper
    {
        public static FileResult Multipart(this HttpRequest request, ModelStateDictionary modelState)
        {
            if (!MediaTypeHeaderValue.TryParse(request.ContentType, out var contentType)
                || string.IsNullOrEmpty(HeaderUtilities.RemoveQuotes(contentType.Boundary).Value))
            {
                modelState.AddModelError("File", "Multipart content expected");
                return null;
            }

            var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(contentType.Boundary).Value, request.Body);
            FileResult result = null;
            string description = null;
            MultipartSection section;
            while ((section = reader.ReadNextSectionAsync().GetAwaiter().GetResult()) != null)
            {
                if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition))
                    continue;
                if (disposition.IsFileDisposition() && result == null)
                {
                    var stream = new MemoryStream();
                    section.Body.CopyToAsync(stream).GetAwaiter().GetResult();
                    stream.Position = 0;
                    result = new FileResult
                    {
                        Stream = stream,
                        File = new FileDataModel
                        {
                            Name = HeaderUtilities.RemoveQuotes(disposition.FileNameStar.HasValue ? disposition.FileNameStar : disposition.FileName).Value,
                            MimeType = section.ContentType ?? "application/octet-stream",
                            Size = stream.Length
                        }
                    };
                }
                else if (disposition.IsFormDisposition() && string.Equals(disposition.Name.Value?.Trim('"'), "description", StringComparison.OrdinalIgnoreCase))
                {
                    description = new StreamReader(section.Body).ReadToEndAsync().GetAwaiter().GetResult();
                }
            }

            if (result == null)
                modelState.AddModelError("File", "File can not be null");
            else
                result.File.Description = description;
            return result;
        }
    }
}
