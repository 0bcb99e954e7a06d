/*
 * Callers pass in their ModelState, which receives a File error whenever null is returned. Both
 * paths build the same kind of FileResult: a MemoryStream at position zero, with Size taken from
 * the copied length. The async multipart and stream calls are waited on synchronously, so the
 * extension stays a plain method.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http.Features;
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
    /// A form the action's binding has read already is taken from Request.Form, the body being spent.
    /// </summary>
    public static class MultipartRequestHelper
    {
        public static FileResult Multipart(this HttpRequest request, ModelStateDictionary modelState)
        {
            // The form feature is checked instead of reading Request.Form, which would parse the
            // body. Only a form that an earlier step has already parsed is taken.
            if (request.HasFormContentType && request.HttpContext.Features.Get<IFormFeature>()?.Form != null)
                return FromForm(request.Form, modelState);

            // A content type that fails to parse, or has no boundary, cannot be split into
            // sections and is rejected. application/json is one example.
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
            // Sections are read to the end even after the file is found, so a description placed
            // after the file is still picked up.
            while ((section = reader.ReadNextSectionAsync().GetAwaiter().GetResult()) != null)
            {
                // Sections without a parsable Content-Disposition are skipped.
                if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition))
                    continue;
                // Only the first file section is copied. Later file sections match neither branch
                // and are just read past.
                if (disposition.IsFileDisposition() && result == null)
                {
                    var stream = new MemoryStream();
                    section.Body.CopyToAsync(stream).GetAwaiter().GetResult();
                    stream.Position = 0;
                    // The name prefers filename* over filename. A section without a Content-Type
                    // is treated as application/octet-stream. Size is the copied length, not a
                    // header value.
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
                    // The field name matches whatever its case and quotes. When several
                    // description fields arrive, the last one wins.
                    description = new StreamReader(section.Body).ReadToEndAsync().GetAwaiter().GetResult();
                }
            }

            // The description is attached only after the loop because it may come before or after
            // the file.
            if (result == null)
                modelState.AddModelError("File", "File can not be null");
            else
                result.File.Description = description;
            return result;
        }

        private static FileResult FromForm(IFormCollection form, ModelStateDictionary modelState)
        {
            // As on the raw path, only the first file counts. The description is the first value
            // of the description field, or null when there is none.
            var file = form.Files.FirstOrDefault();
            if (file == null)
            {
                modelState.AddModelError("File", "File can not be null");
                return null;
            }

            // Copied into memory and rewound, just like the raw path, so callers get the same kind
            // of stream either way.
            var stream = new MemoryStream();
            file.CopyTo(stream);
            stream.Position = 0;
            return new FileResult
            {
                Stream = stream,
                File = new FileDataModel { Name = file.FileName, MimeType = file.ContentType ?? "application/octet-stream", Size = stream.Length, Description = form["description"].FirstOrDefault() }
            };
        }
    }
}
