/*
 * Serves the file endpoints: metadata lookup, paging, download or inline streaming, deletion,
 * upload, and an editor payload backed by a one-day read link. Access is enforced differently per
 * action: a service call with CheckAccessRights for metadata and streams, and a comparison with
 * the file's owner for deletion. EditRights chains GetFileInfo, CreateLink and MapEdit, which
 * builds a token from the link and returns user, document, link and file details in one object.
 * Upload takes a form-bound file or, when none is bound, reads the multipart body itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Dal.Files;
using LinkItem = TORTELIO.Storage.Server.Contracts.Entities.LinkItem;
using LinkLifeTimeType = TORTELIO.Storage.Server.Contracts.Entities.LinkLifeTimeType;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Documents;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl.Mappings;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Services;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    /// <summary>
    /// All actions require authentication except those marked AllowAnonymous (Download and Stream).
    /// </summary>
    [Authorize]
    [Route ("api/v1/[controller]")]
    public class FilesController : BaseController
    {
        private readonly IFileRepository _fileRepository;
        private readonly IFileService _fileService;
        /// <summary>
        /// The link service and the JWT manager are used only by EditRights and MapEdit.
        /// </summary>
        readonly ILinkService _linkService;

        readonly IJwtManager _jwtManager;

        /// <summary>
        /// Handles saving for both upload paths.
        /// </summary>
        private readonly ILocalDocumentService _localDocumentService;

        public FilesController (
            IFileRepository fileRepository,
            IFileService fileService,
            ILinkService linkService,
            IJwtManager jwtManager,
            ILocalDocumentService localDocumentService)
        {
            _fileRepository = fileRepository;
            _fileService = fileService;
            _linkService = linkService;
            _jwtManager = jwtManager;
            _localDocumentService = localDocumentService;
        }

        /// <summary>
        /// Served at GetRights. A null file info, whether the file is missing or unreadable,
        /// becomes an ApiException before any link is created.
        /// </summary>
        [HttpGet, Route ("GetRights")]
        public IActionResult EditRights (long id)
        {
            var user = CurrentUser;

            // Информация о файле
            var fileEntity = _fileService.GetFileInfo (new FileRequest {CheckAccessRights = true, Id = id, User = user});

            if (fileEntity == null)
                throw new ApiException (ApiStatusCode.ERROR_NO_FILE_RIGTHS,
                    $"User does not have access right to entity {id}");

            // The read link expires 24 hours after the request, measured in UTC.
            var linkItem = new LinkItem {
                EntityId = id,
                LifeTime = LinkLifeTimeType.OneDay,
                AccessType = AccessType.Read,
                EntityType = EntityTypes.File,
                ExpirationDate = DateTime.UtcNow.AddDays (1)
            };
            // The created link model is passed on as mapped and is also included in the response.
            var linkDataModel = _linkService.CreateLink (linkItem, user);

            return MapEdit (fileEntity, linkItem, user, linkDataModel);
        }

        /// <summary>
        /// Paging defaults to offset 0 and 30 items; both values go to the repository as given.
        /// </summary>
        [HttpGet, Route ("Items")]
        public IActionResult Items (int offset = 0, int count = 30)
        {
            var user = CurrentUser;

            var data = _fileRepository.Get (new ListOptions {Count = count, Offset = offset, User = user});

            return Ok (data);
        }

        private IActionResult MapEdit ([CanBeNull] FileDataModel fileEntity, LinkItem linkItem, Contracts.Models.User currentUser, [NotNull] LinkDataModel mapped)
        {
            if (fileEntity == null)
                throw new ApiException (ApiStatusCode.ERROR_NO_FILE_RIGTHS, "User does not have access right to entity ");

            // Item1 of the returned pair becomes the document's Jwt and Item2 its Payload.
            var jwt = _jwtManager.GetPayload (fileEntity.Name, fileEntity.MimeType, linkItem, currentUser, mapped);

            // With no user, the name becomes "Anonymous"; otherwise firstname carries the login,
            // not a first name.
            var userName = currentUser == null ? "Anonymous" : currentUser.Login;

            var user = new {
                id = currentUser?.Id,
                firstname = userName,
                middlename = currentUser?.Contact.MiddleName,
                lastname = currentUser?.Contact.Surname,
                name = currentUser?.Name
            };

            var document = new LinkEditDocumentInfo {
                AccessType = linkItem.AccessType,
                EntityType = linkItem.EntityType,
                Uid = linkItem.VersionUid,
                Jwt = jwt.Item1,
                Payload = jwt.Item2,
                IsValidLicense = true
            };

            // The file id is returned both as key and as id.
            var result = new {
                user,
                document,
                mapped,
                info = new {
                    key = fileEntity.Id,
                    title = fileEntity.Name,
                    ownerId = fileEntity.OwnerId,
                    id = fileEntity.Id,
                    mimeType = fileEntity.MimeType,
                    size = fileEntity.Size
                }
            };

            return Ok (result);
        }

        /// <summary>
        /// Checks access through the file service, then reloads the entity from the repository and
        /// maps it for the response.
        /// </summary>
        [HttpGet]
        public FileDataModel Get (long id)
        {
            var fileInfo = _fileService.GetFileInfo (new FileRequest {CheckAccessRights = true, Id = id, User = CurrentUser});
            if (fileInfo == null)
                throw new ApiException (ApiStatusCode.ERROR_NO_FILE_RIGTHS,
                    $"User does not have access right to entity {id}");

            var file = _fileRepository.Get (id);
            return file.Map ();
        }

        /// <summary>
        /// Sets a download file name, so the response is sent as an attachment.
        /// </summary>
        [AllowAnonymous]
        [HttpGet, Route ("Download")]
        public IActionResult Download (long id)
        {
            return GetFileStream (id);
        }

        /// <summary>
        /// Returns 404 for an unknown id and throws ApiException unless the caller owns the file.
        /// Deletion goes through the service as a one-element list.
        /// </summary>
        [HttpDelete, Route ("")]
        public IActionResult Delete (long id)
        {
            var fileEntity = _fileRepository.Get (id);
            if (fileEntity == null)
            {
                return NotFound ($"File not found {id}");
            }

            if (fileEntity.OwnerId != CurrentUser.Id)
            {
                throw new ApiException (ApiStatusCode.ERROR_NO_FILE_RIGTHS,
                    $"User does not have access rights {id}");
            }

            _fileService.Delete (new List<long> {id});
            return Ok ();
        }

        /// <summary>
        /// Wraps the service's stream in a FileStreamResult. With range processing enabled, clients
        /// can request byte ranges and receive partial responses.
        /// </summary>
        private IActionResult GetFileStream (long id, bool download = true)
        {
            var response = _fileService.Get (new FileRequest {Id = id, User = CurrentUser, CheckAccessRights = true});
            // A null response, stream or file info all yield 404.
            if (response?.Stream == null || response?.File == null)
            {
                return NotFound ();
            }

            var stream = response.Stream;
            var file = response.File;

            var fileResult = new FileStreamResult (stream, file.MimeType) {
                FileDownloadName = file.Name,
                EnableRangeProcessing = true
            };

            // Without a download name, ASP.NET Core emits no Content-Disposition header, so the
            // content can be shown inline.
            if (!download)
                fileResult.FileDownloadName = null;

            return fileResult;
        }

        [AllowAnonymous]
        [HttpGet, Route ("Stream")]
        public IActionResult Stream (long id)
        {
            return GetFileStream (id, download: false);
        }

        [HttpPost, Route ("Upload")]
        public IActionResult Upload ([FromForm] FileUploadRequest request)
        {
            var file = request?.File;
            // When no access modifier is given, Private is used.
            var accessType = request.FileAccessModifier ?? FileAccessModifier.Private;
            var currentUser = CurrentUser;

            // Случай когда передают на прямую из чат сервера.
            if (file == null)
            {
                // No form file was bound, so the multipart body is parsed directly; a missing file
                // part gives 400.
                var response = Request.Multipart (ModelState);
                var fileInfo = response?.File;

                if (fileInfo == null) return BadRequest ("File can not be null");

                // The size comes from the stream length, the owner is the caller, and the access
                // modifier is stored as its integer value.
                var fileEntity = new FileEntity {
                    Name = fileInfo.Name,
                    MimeType = fileInfo.MimeType,
                    OwnerId = currentUser.Id,
                    Size = response.Stream.Length,
                    Description = fileInfo.Description,
                    AccessModifier = (int) accessType
                };
                var fromStream = _localDocumentService.SaveFileEntityExt(response.Stream, fileEntity);

                return Ok(fromStream);
            }

            // Стандартный загрузчик файлов.
            var entity = _localDocumentService.SaveFile (file, accessType, currentUser);
            return Ok (entity);
        }


    }

    /// <summary>
    /// A file entity extended with a Url string.
    /// </summary>
    public class FileEntityExt : FileEntity
    {
        public string Url { get; set; }
    }
}
