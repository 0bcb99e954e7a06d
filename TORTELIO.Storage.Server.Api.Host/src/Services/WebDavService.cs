/*
 * Maps WebDAV listing, download, delete and write requests onto the directory and document
 * services. A path is trimmed of slashes and split into segments; the last segment becomes the
 * Like name and the whole list becomes RequestedPath. GetFolderByName drops the last segment and
 * asks for the folder named by the new last segment, and GetFileInfo then picks the document with
 * the requested name inside that folder. Listings become WebDavCollection and WebDavFile elements
 * under a DAV multistatus root, with hrefs made from the host plus the URL-encoded path. A missing
 * item gives a 404 propstat entry or an ApiException with NotFoundError.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using System.Web;
using System.Xml.Linq;
using FileStorage.Core.Helpers;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Models;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;
using FileResult = TORTELIO.Storage.Server.Services.Impl.Files.Entities.FileResult;
using TORTELIO.Storage.Server.Services.Impl;
using StringHelper = TORTELIO.Storage.Server.Common.StringHelper;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public sealed class WebDavService : IWebDavService
    {
        readonly IDirectoryService _directoryService;
        readonly ILocalDocumentService _localDocumentService;
        readonly IDocumentService _documentService;
        readonly ILogger _logger;
        /// <summary>
        /// This is the same DAV: namespace that WebDavElement uses, so the service's elements and
        /// the model's elements share one namespace.
        /// </summary>
        readonly XNamespace davNs = WebDavElement.Dav;

        public WebDavService(IDirectoryService directoryService,
            ILocalDocumentService localDocumentService,
            IDocumentService documentService,
            ILoggerFactory loggerFactory
        )
        {
            _logger = loggerFactory.CreateLogger<WebDavService>();
            _directoryService = directoryService;
            _localDocumentService = localDocumentService;
            _documentService = documentService;
        }

        /// <summary>
        /// For example, "docs/reports/" counts as a folder because of its trailing slash, becomes
        /// the segments docs and reports, and lists the children and documents of "reports". By
        /// contrast, "docs/a.txt" is looked up as a file, and its href is built from docs plus the
        /// file name.
        /// </summary>
        public XDocument GetWebDavItem(string path, User user, string host)
        {
            // Declaring xmlns:d makes every DAV element serialize with the d prefix.
            var multiStatus = new XElement(davNs + "multistatus",
                new XAttribute(
                    XNamespace.Xmlns + "d",
                    davNs));

            var directoryRequest = new DocumentDirectoryRequest {User = user};

            // A trailing slash marks a folder request; this has to be checked before the slashes
            // are trimmed below.
            var isRoot =
                StringHelper.IsNullOrEmpty(path)
                || path.LastOrDefault() == '/';


            path = path?.Trim('/');
            string[] pathElements = null;
            string lastPathItem = null;

            if (!string.IsNullOrWhiteSpace(path))
            {
                pathElements = path.Split('/');

                if (pathElements.FastAny())
                {
                    lastPathItem = pathElements[pathElements.Length - 1];
                    if (lastPathItem != string.Empty)
                    {
                        directoryRequest.Like = lastPathItem;
                        directoryRequest.RequestedPath = pathElements.ToList();
                    }
                }
            }

            #region Handle PROPFIND

            if (isRoot)
            {
                // With no last segment (the root), the whole tree is fetched and its top-level
                // folders are listed. Otherwise the folder is looked up by name and its contents
                // are listed.
                var directoryInfo = StringHelper.IsNullOrEmpty(lastPathItem)
                    ? _directoryService.GetDirectoryTree(directoryRequest)
                    : _directoryService.GetDirectoryTreeByName(directoryRequest);

                if (string.IsNullOrWhiteSpace(lastPathItem))
                {
                    fillRootFolder(multiStatus, directoryInfo, host, pathElements);
                }
                else
                {
                    fillNoramlFolder(multiStatus, directoryInfo, host, pathElements);
                }
            }
            else
            {
                var fileInfo = GetFileInfo(directoryRequest);
                // The range [..^1] drops the file name, so the href is built from the parent
                // segments; for a one-segment path it gives an empty array. When no file is found,
                // GetFileInfo returns null and the entry becomes a 404 response.
                multiStatus.Add(FileToWebDavFile(fileInfo, host, pathElements?[..^1]));
            }

            var document = new XDocument(new XDeclaration("1.0", "utf-8", null), multiStatus);

            #endregion

            return document;
        }

        /// <summary>
        /// Like has to be read first, because GetFolderByName overwrites it and shortens
        /// RequestedPath. The name match uses ==, so it is case-sensitive. The result is null when
        /// either the folder or the file is missing.
        /// </summary>
        DocumentDataModel GetFileInfo(DocumentDirectoryRequest dirRequest)
        {
            var fileName = dirRequest.Like;
            var folder = GetFolderByName(dirRequest);

            // looking for it in folder
            if (folder != null)
            {
                return folder.Documents.FirstOrDefault(f => f.Name == fileName);
            }

            return null;
        }

        /// <summary>
        /// This changes the request it is given. For example, docs, reports, a.txt loses a.txt,
        /// Like becomes "reports", and the directory service is asked for that folder.
        /// RequestedPath must already be set; it is not set for an empty path.
        /// </summary>
        DocumentDirectoryDataModel GetFolderByName(DocumentDirectoryRequest dirRequest)
        {
            var directoryName = dirRequest.RequestedPath.LastOrDefault();
            // The last segment is removed by its position, so an equal name earlier in the path
            // stays.
            dirRequest.RequestedPath.RemoveAt(dirRequest.RequestedPath.LastIndexOf(directoryName));

            dirRequest.Like = dirRequest.RequestedPath.LastOrDefault();
            var directoryInfo = _directoryService.GetDirectoryTreeByName(dirRequest);
            // Only the first folder the directory service returns is used; null when it returns
            // none.
            return directoryInfo.FirstOrDefault();
        }

        /// <summary>
        /// When the document is found, the result of Download is returned unchanged. When the
        /// document is missing or Download throws, the reply is a 207 multistatus whose single
        /// entry reports 404, rather than an HTTP 404 status.
        /// </summary>
        public IActionResult GetFileData(string path, User user, string host)
        {
            var dirRequest = GetDocumentDirectoryRequest(path, user);

            // looking for the file
            var fileInfo = GetFileInfo(dirRequest);

            // file found => process
            if (fileInfo != null)
            {
                try
                {
                    var result = _localDocumentService.Download(
                        fileInfo.Id,
                        user
                    );
                    return result;
                }
                catch (Exception e)
                {
                    // if something went wrong => 404
                    _logger.LogError(e, $"{path};{e.Message}");
                }
            }

            // file not found => return 404
            var multiStatus = new XElement(davNs + "multistatus",
                new XAttribute(
                    XNamespace.Xmlns + "d",
                    davNs));

            // The href here is the raw request path, with no host and no encoding.
            multiStatus.Add(GetNotFoundXElement(path));

            var document = new XDocument(new XDeclaration("1.0", "utf-8", null), multiStatus);

            return new WebDavResult
            {
                StatusCode = HttpStatusCode.MultiStatus,
                Content = document
            };
        }

        DocumentDataModel GetDocumentDataModel(string path, User user)
        {
            var dirRequest = GetDocumentDirectoryRequest(path, user);

            var fileInfo = GetFileInfo(dirRequest);

            return fileInfo;
        }

        /// <summary>
        /// This parses the path the same way GetWebDavItem does, but without the trailing-slash
        /// test. For example, "/docs/a.txt/" gives Like "a.txt" and RequestedPath docs, a.txt. A
        /// blank path leaves both unset.
        /// </summary>
        static DocumentDirectoryRequest GetDocumentDirectoryRequest(string path, User user)
        {
            var directoryRequest = new DocumentDirectoryRequest {User = user};


            path = path?.Trim('/');
            string[] pathElements = null;
            string lastPathItem = null;

            if (!string.IsNullOrWhiteSpace(path))
            {
                pathElements = path.Split('/');

                if (pathElements.FastAny())
                {
                    lastPathItem = pathElements[pathElements.Length - 1];
                    if (lastPathItem != string.Empty)
                    {
                        directoryRequest.Like = lastPathItem;
                        directoryRequest.RequestedPath = pathElements.ToList();
                    }
                }
            }

            return directoryRequest;
        }

        public IActionResult Delete(string path, User user)
        {
            var dirRequest = GetDocumentDirectoryRequest(path, user);
            // The file name is captured before GetFolderByName replaces Like with the parent
            // folder's name.
            var fileName = dirRequest.Like;

            // looking for the directory
            var directoryDataModel = GetFolderByName(dirRequest);
            if (directoryDataModel == null)
            {
                throw new ApiException(ApiStatusCode.NotFoundError, $"Directory not found {path}");
            }

            // looking for the file
            var documentId = _documentService.GetIdByName(directoryDataModel.Id, fileName, user);

            if (!documentId.HasValue)
            {
                throw new ApiException(ApiStatusCode.NotFoundError, $"File not found {path}");
            }

            _documentService.DeleteDocument(new[] {documentId.Value}, user, false);

            // A successful delete returns 200 with the URL-path-encoded request path in the
            // Location header.
            var result = new WebDavResult
            {
                Headers = new Dictionary<string,string>
                {
                    {"Location", HttpUtility.UrlPathEncode(path)}
                },
                StatusCode = HttpStatusCode.OK
            };

            return result;
        }

        /// <summary>
        /// Write file.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// You should use path since it isn't precise for file names with uncommon symblols, i.e. (ok廢棄).emf
        /// </param>
        /// <param name="user">User.</param>
        /// <param name="host">Host.</param>
        /// <param name="stream">Stream.</param>
        public IActionResult WriteFileData(string path, User user, string host, Stream stream)
        {
            // Rewinding requires a seekable stream, and the size recorded below is the stream's
            // full Length.
            stream.Position = 0;

            // path handling
            var dirRequest = GetDocumentDirectoryRequest(path, user);
            var fileName = dirRequest.Like;
            var mime = fileName.GetMimeType();

            // looking for direcory
            var directoryDataModel = GetFolderByName(dirRequest);
            if (directoryDataModel == null)
            {
                throw new ApiException(ApiStatusCode.NotFoundError, $"Directory not found {path}");
            }

            // looking for the file
            var documentId = _documentService.GetIdByName(directoryDataModel.Id, fileName, user);

            // prepare meta
            var documentUploadInfo = new DocumentUploadInfo
            {
                DocumentId = documentId,
                Directories = new[] {directoryDataModel.Id}
            };

            var fileModel = new FileDataModel
            {
                AccessModifier = FileAccessModifier.Private,
                MimeType = mime,
                Name = fileName,
                Size = stream.Length,
                OwnerId = user.Id
            };

            // For an existing document, its stored description and MIME type replace the values
            // derived from the name.
            if (documentId.HasValue)
            {
                var document =
                    _documentService.GetDocuments(new List<long> {documentId.Value}).FirstOrDefault();
                if (document != null)
                {
                    fileModel.Description = document.Description;
                    fileModel.MimeType = document.MimeType;
                }
            }

            // upload files
            var documents = _localDocumentService.Upload(new FileResult
                {
                    Stream = stream,
                    File = fileModel
                },
                user, documentUploadInfo);

            // The reply is 201 Created even when an existing document was replaced. The ETag is
            // the id of the first uploaded document, or null if none came back.
            var result = new WebDavResult
            {
                Headers = new Dictionary<string, string>()
                {
                    {"Location", HttpUtility.UrlPathEncode(path)},
                    {"ETag", documents.FirstOrDefault()?.Id.ToString()}
                },
                StatusCode = HttpStatusCode.Created
            };

            return result;
        }

        /// <summary>
        /// For example, host "h", path segments docs and name "My Files" give the href
        /// "h/docs/My%20Files". A missing timestamp is replaced by the local time, which is then
        /// used for both dates.
        /// </summary>
        XElement DirectoryToCollection(DocumentDirectoryDataModel directory, string host, string[] path)
        {
            var urlPath = string.Empty;
            if (path != null)
            {
                urlPath = string.Join('/', path) + "/";
            }

            var fullpath = HttpUtility.UrlPathEncode($"{host}/{urlPath}{directory.Name}");
            var webDavItem = new WebDavCollection(
                fullpath,
                directory.Timestamp ?? DateTime.Now,
                directory.Name,
                directory.Timestamp ?? DateTime.Now
            );

            return webDavItem.AsXml();
        }

        /// <summary>
        /// The creation date comes from Timestamp and the last-modified date from Date. A null file
        /// gives a 404 entry whose href is the joined parent path, for example "docs/".
        /// </summary>
        XElement FileToWebDavFile(DocumentDataModel file, string host, string[] path)
        {
            var urlPath = string.Empty;
            var fullpath = string.Empty;
            if (path != null)
            {
                urlPath = string.Join('/', path) + "/";
                fullpath = HttpUtility.UrlPathEncode($"{host}/{urlPath}");
            }

            if (file != null)
            {
                fullpath = HttpUtility.UrlPathEncode($"{host}/{urlPath}{file.Name}");
            }

            if (file != null)
            {
                var webDavFile = new WebDavFile(
                    fullpath,
                    file.Timestamp ?? DateTime.Now,
                    file.Name,
                    file.Date ?? DateTime.Now,
                    file.Size,
                    file.MimeType
                );

                return webDavFile.AsXml();
            }
            else
            {
                return GetNotFoundXElement(urlPath);
            }
        }

        /// <summary>
        /// This entry's propstat holds only the 404 status, with no prop block.
        /// </summary>
        static XElement GetNotFoundXElement(string pathToFile)
        {
            XNamespace w = (XNamespace) @"DAV:";
            var status = new XElement(w + "status", "HTTP/1.1 404 Not Found");
            var notFoundProp = new XElement(w + "propstat", status);
            var href = new XElement(w + "href", pathToFile);
            var notFound = new XElement(w + "response", href, notFoundProp);

            return notFound;
        }

        /// <summary>
        /// Only the top-level folders are added, without their children. pathElements is null at
        /// the root, so each href is the host plus the folder name.
        /// </summary>
        void fillRootFolder(
            XElement multiStatus,
            List<DocumentDirectoryDataModel> directoryInfo,
            string host,
            string[] pathElements
        )
        {
            foreach (var dir in directoryInfo)
            {
                multiStatus.Add(DirectoryToCollection(dir, host, pathElements));
            }
        }

        /// <summary>
        /// Only the first folder returned is used, and the folder itself gets no entry. Its child
        /// folders become collections and its documents become files, with hrefs under the full
        /// requested path, for example "h/docs/reports/child". If no folder is found, the
        /// multistatus stays empty.
        /// </summary>
        void fillNoramlFolder(
            XElement multiStatus,
            List<DocumentDirectoryDataModel> directoryInfo,
            string host,
            string[] pathElements
        )
        {
            var lastFolder = directoryInfo.FirstOrDefault();
            if (lastFolder == null)
            {
                return;
            }

            if (lastFolder.Children != null)
            {
                foreach (var dir in lastFolder.Children)
                {
                    multiStatus.Add(DirectoryToCollection(dir, host, pathElements));
                }
            }

            if (lastFolder.Documents != null)
            {
                foreach (var file in lastFolder.Documents)
                {
                    multiStatus.Add(FileToWebDavFile(file, host, pathElements));
                }
            }
        }
    }
}
