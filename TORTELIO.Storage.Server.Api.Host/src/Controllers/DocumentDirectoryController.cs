/*
 * Exposes HTTP endpoints under api/v1/DocumentDirectory for listing, searching, creating,
 * renaming, copying, moving, archiving, restoring, clearing, deleting and sharing document
 * directories. Each action takes the caller from the base controller, checks its arguments, and
 * hands the work to the directory, document, link, access-rights or user-action services. Listings
 * returned by Get are kept in a shared cache under a hash of every query parameter plus the user
 * id. The POST copy, move, rename, restore, update, add and delete actions empty that whole cache
 * through ClearCache, so the next listing is rebuilt. Deletes also pass through a second
 * short-lived cache that holds one entry per directory id, so the same directory is not deleted
 * again within a few moments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac.Features.Indexed;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.V2;
using TORTELIO.Storage.Server.Dal.Core;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Contacts;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.UserActions;
using StringHelper = TORTELIO.Storage.Server.Common.StringHelper;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    /// <summary>
    /// Every action requires an authenticated caller because of the class-level Authorize
    /// attribute, except Get, which opts out so that anonymous callers can use a shared link uid.
    /// </summary>
    [ApiController]
    [Route("api/v1/[controller]")]
    [Authorize]
    public class DocumentDirectoryController : BaseController
    {
        private readonly IDocumentService _documentService;
        private readonly IAccessRightsService _accessRightsService;
        /// <summary>
        /// Holds Get results under a SHA-1 key built from the request parameters. ClearCache
        /// empties it completely, so no entries survive a change made through this controller.
        /// </summary>
        private readonly ICache<string, List<DocumentDirectoryDataModel>> _cache;
        /// <summary>
        /// Marks directory ids that DeletePost has recently deleted, under keys of the form
        /// "dir_{id}", so repeated delete calls within the entry lifetime are skipped.
        /// </summary>
        private readonly ICache<string, string> _cacheDelete;
        private readonly IUserActionService _actionService;
        private readonly ILinkService _linkService;
        private readonly IDirectoryService _directoryService;
        private readonly IDeviceManager _deviceManager;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IApplicationRepository _applicationRepository;

        /// <summary>
        /// All dependencies come from the container, and the constructor only stores them. No
        /// action builds its own services.
        /// </summary>
        public DocumentDirectoryController(IDocumentService documentService
            , IAccessRightsService accessRightsService
            , ICache<string, List<DocumentDirectoryDataModel>> cache
            , ICache<string, string> cacheDelete
            , IUserActionService actionService
            , ILinkService linkService
            , IDirectoryService directoryService
            , IDeviceManager deviceManager
            , IMessageSettingsService messageSettingsService
            , IApplicationRepository applicationRepository
        )
        {
            _cacheDelete = cacheDelete;
            _documentService = documentService;
            _accessRightsService = accessRightsService;
            _cache = cache;
            _actionService = actionService;
            _linkService = linkService;
            _directoryService = directoryService;
            _deviceManager = deviceManager;
            _messageSettingsService = messageSettingsService;
            _applicationRepository = applicationRepository;
        }




        [HttpGet]
        [Route("CopyPattern")]
        public IActionResult CopyPattern()
        {
            // CurrentIdentity.User is used here, while most other actions read CurrentUser. Both
            // are resolved by the base controller.
            var user = CurrentIdentity.User;
            _directoryService.CopyPattern(user);
            return Ok(true);
        }

        // Необходимо только для поиска файлов РМ. Это исключить надо
        [HttpGet]
        [Route("Search")]
        public IActionResult Search(string text, long? id = null, int? size = null, int? offset = null, SearchField field = SearchField.Name
            , int? sortOrder = null, string sortField = null)
        {
            // The directory search honours sortOrder and sortField. The document search below does
            // not, and only the document search uses the SearchField, so the two result lists can
            // be ordered and matched differently.
            var directoryRequest = new DocumentDirectoryRequest
            {
                Like = text,
                Offset = offset ?? 0,
                Size = size ?? 100,
                SortOrder = sortOrder,
                SortField = sortField
            };
            // Without an id, the directory search is not limited to a parent directory. The
            // document search gets the same nullable id as its DirectoryId.
            if (id != null)
            {
                directoryRequest.Id = id.Value;
            }
            var user = CurrentUser;
            directoryRequest.User = user;
            
            var documents = _documentService.SearchDocuments(new DocumentRequest
            {
                Like = text,
                DirectoryId = id,
                User = user,
                Size = size ?? 100,
                Offset = offset ?? 0,
                Field = field,
            });
            var directories = _directoryService.SearchDirectory(directoryRequest);
            // Each Total is the count of the page actually returned, not of all matches. With size
            // 100 and 250 matching directories, Total is 100.
            return Ok(new
            {
                Directories = new
                {
                    Data = directories,
                    Total = directories.Count,
                },
                
                Documents = new
                {
                    Data = documents,
                    Total = documents.Count
                }
            });
        }

        [AllowAnonymous]
        [HttpGet]
        [Route("Get")]
        public List<DocumentDirectoryDataModel> Get(long? id, string uid = null, DirectoryType? type = null, bool recursive = false, string like = null,
            int? size = 1000, int? offset = null, int? sortOrder = null, string sortField = null, string mimeType = null, string extension = null)
        {
            // This can be null because the action allows anonymous access. Access is then granted
            // only through a link uid.
            var user = CurrentUser;

            var request = new DocumentDirectoryRequest
            {
                User = user,
                Like = like,
                Recursive = recursive,
                Size = size,
                SortField = sortField,
                SortOrder = sortOrder,
                Offset = offset,
                MimeType = mimeType,
                Extension = extension
            };
            // A uid switches the request to link-based access. The link is resolved for the
            // current user, request.User is cleared so the service treats the call as anonymous,
            // and the calling device is registered under the configured domain.
            if (!string.IsNullOrEmpty(uid))
            {
                // если есть link, то получаем и User будет null, значит действия анонимные
                request.AccessByLink = _linkService.GetLink(uid, user, true);
                request.User = null;
                
                if (!string.IsNullOrWhiteSpace(uid))
                {
                    var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
                    var userAgent = AddDeviceUid(domain);
                    request.Device = _deviceManager.GetOrAddDevice(userAgent);
                }
            }
            // если не определен User и не определен AccessByLink, значит нет прав
            if (user == null && request.AccessByLink == null)
            {
                if (request.User == null)
                {
                    // если user null, значит не пришел и токен
                    throw new ApiException(ApiStatusCode.AccessDenied, "You does not have access right to Directory");
                }

                if (request.AccessByLink == null)
                {
                    throw new ApiException(ApiStatusCode.NotAccess, "You does not have access right to Directory");
                }
            }
            
            if (id != null)
            {
                request.Id = id.Value;
            }

            // Well-known root types are resolved only for an authenticated user. For those types
            // the resolved directory id replaces any id passed in. If no such directory exists,
            // the passed id, or none, stays in the request.
            if (type != null && user != null)
            {
                if (type == DirectoryType.PersonalRoot 
                    || type == DirectoryType.SharedRoot 
                    || type == DirectoryType.Archive
                    || type == DirectoryType.Pattern
                    || type == DirectoryType.PersonalCallRecords
                    || type == DirectoryType.Mailing
                    || type == DirectoryType.Template
                    || type == DirectoryType.Import
                    )
                {
                    var directory = _directoryService.GetDirectory(type.Value, user);
                    if (directory != null)
                    {
                        request.Id = directory.Id;
                    }
                }
            }

            // The key is built from the raw inputs, not from the resolved directory id. For
            // example, id 5, recursive false, default size 1000 and user 7 give the text
            // "5___False__1000______7" before hashing. Link callers have no user id in the key,
            // but their uid is in it.
            var cacheKey = StringHelper.GetSha1Hash($"{id}_{uid}_{type}_{recursive}_{like}_{size}_{offset}_{sortOrder}_{sortField}_{mimeType}_{extension}_{user?.Id}");
            // A hit returns the stored list as it is. Link validation and device registration
            // above have already run, but the directory service is not called again.
            var cacheData = _cache[cacheKey];
            if (cacheData != null)
            {
                // возвращаем данные из кэша
                return cacheData;
            }

            var result = _directoryService.GetDirectoryTree(request);
            
            // Requests for a specific directory are cached for a value of 3. Requests without an
            // id, which includes root lookups by type, are cached for 7000, in whatever unit the
            // cache uses.
            var cacheTime = 3;
            if (id == null)
            {
                cacheTime = 7000;
            }

            // и сохраняем в кэш
             _cache.SetValue(cacheKey, result, cacheTime);
            
            
            return result;
        }

        [HttpGet]
        [Route("Copy")]
        public IActionResult Copy(long id, long toDirectoryId, CopyRules rule)
        {
            // Both ids must be positive. A zero or negative value is rejected before the directory
            // service is called.
            if (toDirectoryId <= 0)
            {
                return BadRequest("toDirectoryId can not be 0");
            }

            if (id <= 0)
            {
                return BadRequest("Id can not be 0");
            }

            // The single id is wrapped in a list so that the same CopyDirectory overload serves
            // both copy routes. The returned id is passed straight through to the client.
            long res = _directoryService.CopyDirectory(new List<long> { id }, toDirectoryId, CurrentUser, rule);
            return Ok(new { id = res });
        }

        [HttpPost]
        [Route("Archive")]
        public IActionResult Archive([FromBody] ArchiveDirectoryRequest request)
        {
            // With a missing body the call fails before any archive work. DocumentIds is forwarded
            // as it is, while the GET variant below passes null for it.
            if (request == null)
            {
                return BadRequest();
            }

            long res = _directoryService.ArchiveDirectory(request.Id, CurrentUser, request.DocumentIds);
            return Ok(new { id = res });
        }

        [HttpGet]
        [Route("Archive")]
        public IActionResult Archive(long id)
        {
            long res = _directoryService.ArchiveDirectory(id, CurrentUser, null);
            return Ok(new { id = res });
        }

        [HttpPost]
        [Route("Copy")]
        public IActionResult Copy(MoveDirectoryRequest request)
        {
            // ToDirectoryId must be present and positive, and Ids must have at least one element.
            // When no rule is given, CopyRules.Skip is used.
            if (request.ToDirectoryId == null)
            {
                return BadRequest("toDirectoryId can not be null");
            }

            if (request.ToDirectoryId <= 0)
            {
                return BadRequest("toDirectoryId can not be 0");
            }

            if (!request.Ids.FastAny())
            {
                return BadRequest("Id can not be 0");
            }

            long res = _directoryService.CopyDirectory(request.Ids, request.ToDirectoryId.Value, CurrentUser, request.Rule ?? CopyRules.Skip);

            ClearCache();

            return Ok(new { id = res });
        }

        /// <summary>
        /// Empties the entire listing cache, not just the entries for the affected directories, so
        /// every cached Get result is rebuilt on its next request.
        /// </summary>
        private void ClearCache()
        {
            _cache.Clear();
        }
        
         [HttpGet]
        [Route("GetShares")]
        public IActionResult GetShares()
        {
            return Ok(_documentService.GetDirectoryShares(CurrentUser));
        }
        

        [HttpPost]
        [Route("ShareBulk")]
        public IActionResult ShareBulk([FromBody] MassDocumentRequest[] request)
        {
            // Items are validated one at a time inside the loop. An invalid item throws after the
            // earlier items have already been queued for sharing.
            if (request == null)
            {
                return BadRequest();
            }

            foreach (var dir in request)
            {
                ShareMethod(dir);
            }

            return Ok(true);
        }

        [HttpPost]
        [Route("Share")]
        public IActionResult Share([FromBody] MassDocumentRequest request)
        {
            ShareMethod(request);
            return Ok(true);
        }

        /// <summary>
        /// Validation always runs before mapping, so MapAndSaveShare can read AccessType.Value and
        /// Ids without null checks.
        /// </summary>
        private void ShareMethod(MassDocumentRequest request)
        {
            ValidateShare(request);

            MapAndSaveShare(request);
        }

        /// <summary>
        /// Requires a body, a non-null Ids, at least one of ToUserIds or ToRoleIds, and an
        /// AccessType. Each failure raises an ApiException with InvalidState. An empty but non-null
        /// Ids array passes.
        /// </summary>
        private static void ValidateShare(MassDocumentRequest request)
        {
            if (request == null)
            {
                throw new ApiException(ApiStatusCode.InvalidState, "Request can not be empty");
            }

            if (request.Ids == null)
            {
                throw new ApiException(ApiStatusCode.InvalidState, "Ids can not be empty");
            }

            if (request.ToUserIds == null && request.ToRoleIds == null)
            {
                throw new ApiException(ApiStatusCode.InvalidState, "ToUserIds or ToRoleIds can not be empty");
            }

            if (request.AccessType == null)
            {
                throw new ApiException(ApiStatusCode.InvalidState, "AccessType can not be empty");
            }
        }

        private void MapAndSaveShare(MassDocumentRequest request)
        {
            // Recursive defaults to true when not sent, so a share applies to the directory's
            // contents unless the client sends false explicitly.
            var model = new ShareEntityRequest
            {
                User = CurrentUser,
                Ids = request.Ids.ToList(),
                UserIds = request.ToUserIds,
                Type = request.AccessType.Value,
                RoleIds = request.ToRoleIds,
                Notify = request.Notify,
                Recursive = request.Recursive ?? true,
                EntityType = EntityTypes.Directory,
            };
            // The share goes to ShareEntityQueue, while unsharing below calls UnShareEntity.
            _documentService.ShareEntityQueue(model);
        }

        [HttpPost]
        [Route("UnShareBulk")]
        public IActionResult UnShareBulk([FromBody] MassDocumentRequest[] request)
        {
            if (request == null)
            {
                return BadRequest();
            }

            // As in ShareBulk, each request is validated and applied in turn, so a later invalid
            // item throws after the earlier ones have been unshared.
            foreach (var correspondence in request)
            {
                UnShareMethod(correspondence);
            }

            return Ok();
        }

        [HttpPost]
        [Route("UnShare")]
        public IActionResult UnShare([FromBody] MassDocumentRequest request)
        {
            UnShareMethod(request);
            return Ok();
        }

        private void UnShareMethod(MassDocumentRequest request)
        {
            // The same validation as sharing applies, so AccessType must be present even though
            // the unshare model does not use it.
            ValidateShare(request);

            var model = new ShareEntityRequest
            {
                User = CurrentUser,
                Ids = request.Ids.ToList(),
                UserIds = request.ToUserIds,
                Notify = request.Notify,
                Recursive = request.Recursive ?? true,
                RoleIds = request.ToRoleIds,
                EntityType = EntityTypes.Directory,
            };
            _documentService.UnShareEntity(model);
        }

        [HttpPost]
        [Route("GetDocuments")]
        public PagingResult<DocumentDataModel> GetDocuments([FromBody] DocumentDirectoryRequest request)
        {
            // The caller's identity always overwrites any user sent in the body.
            request.User = CurrentIdentity.User;
            // When only Ids is given, the first of them is used as the directory whose documents
            // are paged.
            if (request.Id == null)
            {
                // ReSharper disable once PossibleInvalidOperationException
                request.Id = request.Ids.FirstOrDefault();
            }

            return _directoryService.GetDocuments(request);
        }


        [HttpGet]
        [Route("MarkAsRead")]
        public IActionResult MarkAsRead(long id)
        {
            // The directory is looked up first only so that its name can go into the log text. The
            // name is printed as empty if the directory is not found, and marking still proceeds.
            var directory = _directoryService.GetDirectory(id);
            _actionService.LogUserActions(CurrentIdentity.User.Id, UserActionType.MarkDirectoryAsRead, new { Id = id }, $"Директория '{directory?.Name}' помечена как прочитанная");

            // The read time is taken as UTC at the moment of the request.
            _directoryService.MarkDirectoryAsRead(id, CurrentIdentity.User, DateTime.UtcNow);
            return Ok(true);
        }

        // Clear all doc
        [HttpGet]
        [Route("Clear")]
        public IActionResult Clear(long? id)
        {
            // A nullable id lets a missing query value produce a 400 response instead of silently
            // binding to 0.
            if (id == null)
            {
                return BadRequest("id can not be null");
            }
            // ClearDirectory takes an array of ids, and this route always sends exactly one.
            long res = _documentService.ClearDirectory(new long[] { id.Value }, CurrentIdentity.User);
            return Ok(new { id = res });
        }

        [HttpGet]
        [Route("Rename")]
        public IActionResult Rename(long id, string name)
        {
            // Zero and negative ids are both rejected, as is an empty name. A name made only of
            // whitespace passes, since IsNullOrEmpty is used.
            if (id <= 0)
            {
                return BadRequest("Id can not be less than 0");
            }

            if (string.IsNullOrEmpty(name))
            {
                return BadRequest($"Name can not be empty {name}");
            }

            var directory = _directoryService.RenameDirectory(id, name, CurrentIdentity.User);
            
            ClearCache();
            
            return Ok(directory);
        }

        [HttpPost]
        [Route("Restore")]
        public IActionResult Restore([FromBody] MoveDirectoryRequest request)
        {
            if (request?.Ids == null)
                return BadRequest("Ids is empty");

            // The rule is always Skip, whatever the client sent, so the fallback in the call below
            // is never used. ToDirectoryId is forwarded even when null.
            request.Rule = CopyRules.Skip;

            var result = _documentService.RestoreDirectory(request.Ids.ToArray(), CurrentIdentity.User, request.ToDirectoryId, request.Rule ?? CopyRules.Skip);
            
            ClearCache();
            
            return Ok(new { id = result });
        }

        [HttpPut]
        [Route("Update")]
        public IActionResult Update([FromBody] UpdateDocumentDirectoryRequest request)
        {
            // Returns 404 when the directory does not exist. Returns 406 unless the caller owns it
            // or holds Edit rights on it.
            var directory = _directoryService.GetDirectory(request.Id);
            if (directory == null)
            {
                return StatusCode(404, $"Directory not found {request.Id}");
            }

            var user = CurrentUser;

            if (directory.OwnerId != user.Id && !_directoryService.HasRightsToDirectory(directory.Id, user, AccessType.Edit))
            {
                return StatusCode(406);
            }

            // Reads the stored parent id and requires it to have a value. For a directory without
            // a parent, Value throws InvalidOperationException.
            long parentId = directory.ParentId.Value;


            // Name and Description fall back to the stored values when they are null. Order,
            // AuthorId and ParentId always come from the stored directory. Color, RoleIds and
            // UserIds are taken from the request even when null.
            DocumentDirectory res = _directoryService.UpdateDirectory(new DocumentDirectoryDto
            {
                Id = request.Id,
                CustomerId = user.CustomerId,
                Name = request.Name ?? directory.Name,
                Description = request.Description ?? directory.Description,
                IconId = request.IconId ?? request.IconId,
                Color = request.Color,
                Order = directory.Order,
                RoleIds = request.RoleIds,
                UserIds = request.UserIds,
                AuthorId = directory.AuthorId,
                ParentId = parentId,
                SendNotification = request.SendNotification
            });
            
            ClearCache();

            return Ok(res);
        }

        [HttpPost]
        [Route("AddSubDirectory")]
        public IActionResult AddSubDirectory([FromBody] AddDocumentDirectoryRequest request)
        {
            if (request == null)
            {
                return BadRequest("Request can not be null");
            }

            // The parent must exist, the name must not be blank, and only Personal or Shared types
            // may be created this way. The caller must own the parent or hold Edit rights on it.
            var parentDirectoryModel = _directoryService.GetDirectory(request.ParentId);

            if (parentDirectoryModel == null)
            {
                return BadRequest("Parent id can no be null");
            }

            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return BadRequest("Parent id can no be null");
            }

            if (request.Type != DirectoryType.Personal && request.Type != DirectoryType.Shared)
            {
                return BadRequest($"Directory can not be type {request.Type}");
            }

            var user = CurrentUser;

            if (parentDirectoryModel.OwnerId != user.Id && !_directoryService.HasRightsToDirectory(parentDirectoryModel.Id, user, AccessType.Edit))
            {
                return StatusCode(406);
            }
            
            // The creator becomes both author and owner of the new directory, and the customer
            // comes from the caller.
            var res = _directoryService.AddDirectory(new DocumentDirectoryDto
            {
                CustomerId = user.CustomerId,
                Name = request.Name,
                Color = request.Color,
                Description = request.Description,
                IconId = request.IconId,
                Order = request.Order,
                ParentId = request.ParentId,
                RoleIds = request.RoleIds,
                UserIds = request.UserIds,
                AuthorId = user.Id,
                OwnerId = user.Id,
                SendNotification = request.SendNotification,
                Type = request.Type
            });
            
             ClearCache();

            return Ok(res);
        }

        [HttpGet]
        [Route("GenerateLink")]
        public IActionResult GenerateLink(long id, LinkLifeTimeType lifeTime = LinkLifeTimeType.None, AccessType accessType = AccessType.None)
        {
            // By default the link has no lifetime type and no access type. The entity is always
            // recorded as a directory.
            LinkDataModel link = _linkService.CreateLink(new LinkItem
            {
                EntityId = id,
                LifeTime = lifeTime,
                AccessType = accessType,
                EntityType = EntityTypes.Directory,
            }, CurrentUser, null);

            return Ok(link);
        }

        [HttpPost]
        [Route("GetDetails")]
        public IActionResult GetDetails([FromBody] DocumentDirectoryDetailsRequest request)
        {
            // The whole request body is logged as the action payload before the details are read.
            _actionService.LogUserActions(CurrentIdentity.User.Id, UserActionType.DirectoryDetails, request, $"Получены детали директорий");

            List<DocumentDirectoryDetailsDataModel> documents = _directoryService.GetDirectoryDetails(new GetDocument
            {
                DirectoryIds = request.DirectoryIds,
                User = CurrentIdentity.User
            });

            return Ok(documents);
        }

        [HttpGet]
        [Route("GetSubDirectory")]
        public List<DocumentDirectoryDataModel> GetSubDirectory(long id)
        {
            var directory = _directoryService.GetDirectory(id);
            // The parent's name is fetched only for the log text. The subdirectories come from the
            // document service, not the directory service.
            _actionService.LogUserActions(CurrentIdentity.User.Id, UserActionType.DirectorySubGet, new { Id = id }, $"Получение поддиректорий для '{directory?.Name}'");

            var result = _documentService.GetSubDirectory(new DocumentDirectoryRequest
            {
                Id = id,
                User = CurrentIdentity.User
            });

            return result;
        }

        [HttpDelete]
        [Route("Delete")]
        public IActionResult Delete(long id)
        {
            // Wraps the single id in a mass request and reuses DeletePost, so the GET-style delete
            // goes through the same repeat-delete check.
            var models = new MassDocumentRequest();
            models.Ids = new[] { id };
            return DeletePost(models);
        }

        [HttpPost]
        [Route("Delete")]
        public IActionResult DeletePost([FromBody] MassDocumentRequest request)
        {
            if (request?.Ids == null)
            {
                return BadRequest();
            }

            var ids = new List<long>();
            // An id is deleted only if IgnoreCache is set or no "dir_{id}" entry exists. Each
            // accepted id is then marked with a lifetime of 5. For example, a second request for
            // directory 12 within that window is skipped unless IgnoreCache is true.
            foreach (var directory in request.Ids)
            {
                var isInCache = $"dir_{directory}";
                if (request.IgnoreCache || !_cacheDelete.IsExists(isInCache))
                {
                    ids.Add(directory);
                    _cacheDelete.SetValue(isInCache, directory.ToString(), 5);
                }
            }

            long res = 0;
            // The listing cache is cleared only when something was actually deleted.
            if (ids.FastAny())
            {
                res = _documentService.DeleteDirectory(ids.ToArray(), CurrentUser);
                ClearCache();
            }
            else
            {
                // When every id was skipped, the response is still 200 with id 0. The message
                // lists all requested ids.
                return Ok(new { id = res, message = "To many times try to delete folder " + string.Join(",", request?.Ids) + " "});
                
            }
            

            return Ok(new { id = res });
        }


        // Move folder
        [HttpGet]
        [Route("Move")]
        public IActionResult Move(long id, long toDirectoryId, CopyRules rule = CopyRules.Skip)
        {
            // This GET variant does no validation, and the rule defaults to Skip when the query
            // omits it.
            long res = _documentService.MoveDirectory(new List<long> { id }, toDirectoryId, CurrentUser, rule);

            ClearCache();

            return Ok(new { id = res });
        }

        // Move folder
        [HttpPost]
        [Route("Move")]
        public IActionResult Move([FromBody] MoveDirectoryRequest request)
        {
            // Rejects a missing body, an empty Ids list and a missing target before moving. When
            // no rule is given, Skip is used.
            if (request == null)
            {
                return BadRequest("request is null");
            }

            if (!request.Ids.FastAny())
            {
                return BadRequest("Ids can not be empty");
            }

            if (request.ToDirectoryId == null)
            {
                return BadRequest("To directory can not be null");
            }
            
            long res = _documentService.MoveDirectory(request.Ids, request.ToDirectoryId.Value, CurrentUser, request.Rule ?? CopyRules.Skip);

            ClearCache();

            return Ok(new { id = res });
        }

        [HttpPost]
        [Route("Conflict")]

        public IActionResult Conflict([FromBody] MoveDirectoryRequest request)
        {
            // Uses the same checks as Move, but only asks whether moving the directories into the
            // target would conflict. Nothing is moved, and the cache is left untouched.
            if (request == null)
            {
                return BadRequest("request is null");
            }

            if (!request.Ids.FastAny())
            {
                return BadRequest("Ids can not be empty");
            }

            if (request.ToDirectoryId == null)
            {
                return BadRequest("To directory can not be null");
            }


            // The service's answer is returned under the property name flag.
            var res = _documentService.CheckDirectoryConflict(request.Ids, request.ToDirectoryId.Value, CurrentUser);
            
            return Ok(new {flag = res});
        }

        /// <summary>
        /// Without a Route attribute, this GET action answers at the controller's base route with
        /// the id as a query value.
        /// </summary>
        [HttpGet]
        public IActionResult HasWritable(long id)
        {
            var directory = _directoryService.GetDirectory(id);
            _actionService.LogUserActions(CurrentIdentity.User.Id, UserActionType.HasWriteRights, new { Id = id }, $"Проверка прав доступа на запись в директорию '{directory?.Name}'");

            // Edit rights on the directory are checked first. Without them the answer is false and
            // the application lookup is skipped.
            if (!_accessRightsService.HasRights(id, CurrentIdentity.User, EntityTypes.Directory, AccessType.Edit))
            {
                return Ok(false);
            }

            // When the directory is writable, the answer is whether the user holds rights on the
            // application record found by this fixed name. Write access is then reported only if
            // the user also has access to that application.
            Application application = _applicationRepository.Find("arm");
            bool hasArm = _accessRightsService.HasRights(application.Id, CurrentIdentity.User, EntityTypes.Application, AccessType.None);
            
            return Ok(hasArm);
        }
    }
}
