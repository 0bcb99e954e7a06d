/*
 * Serves the HTTP API for shareable links to files, documents, document versions, folder trees,
 * projects, email attachments and login-by-link entries. Signed-in users create, list, edit and
 * delete links, and may be anonymous or signed in when they resolve them. Every endpoint goes
 * through ILinkService to look up a link by uid or id. It then applies the link's lifetime,
 * password and per-entity access checks before handing off to the file, document, directory,
 * project, email or sharing services. The controller keeps no state between requests; all services
 * arrive through the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Controllers.Helpers;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Services;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.V2.Auth;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Files;
using LinkItem = TORTELIO.Storage.Server.Contracts.Entities.LinkItem;
using LinkLifeTimeType = TORTELIO.Storage.Server.Contracts.Entities.LinkLifeTimeType;
using TORTELIO.Storage.Server.Services.Impl.Mappings;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Documents;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Projects;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Files;
using StringHelper = TORTELIO.Storage.Server.Common.StringHelper;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Route("api/v1/[controller]")]
    public class LinkController : BaseController2
    {
        /// <summary>
        /// Injected services and repositories, each assigned once in the constructor and only read
        /// afterwards.
        /// </summary>
        private readonly ILocalDocumentService _localDocumentService;

        private readonly IDocumentService _documentService;

        private readonly IProjectService _projectService;

        private readonly IDirectoryService _directoryService;

        private readonly TORTELIO.Storage.Server.Services.Emails.IEmailService _emailService;

        private readonly ILinkService _linkService;

        private readonly ISharedService _sharedService;

        private readonly IMessageSettingsService _messageSettingsService;

        private readonly IRegistrationManager _registrationManager;

        private readonly IUserRepository _userRepository;

        private readonly ICsCryptoStorageService _cryptoStorageService;

        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;

        private readonly IFileService _fileService;

        private readonly ILinkItemRepository _linkItemRepository;

        /// <summary>
        /// Takes every dependency through constructor injection and stores it unchanged in the
        /// matching readonly field.
        /// </summary>
        public LinkController(
            ILocalDocumentService localDocumentService,
            IDocumentService documentService,
            IProjectService projectService,
	        IDirectoryService directoryService,
            TORTELIO.Storage.Server.Services.Emails.IEmailService emailService,
            ILinkService linkService,
            ISharedService sharedService,
            IMessageSettingsService messageSettingsService,
            IRegistrationManager registrationManager,
            IUserRepository userRepository,
            ICsCryptoStorageService cryptoStorageService,
            IDocumentDirectoryRepository documentDirectoryRepository,
            IFileService fileService,
            ILinkItemRepository linkItemRepository)
        {
            _localDocumentService = localDocumentService;
            _documentService = documentService;
            _projectService = projectService;
	        _directoryService = directoryService;
            _emailService = emailService;
            _linkService = linkService;
            _sharedService = sharedService;
            _messageSettingsService = messageSettingsService;
            _registrationManager = registrationManager;
            _userRepository = userRepository;
            _cryptoStorageService = cryptoStorageService;
            _documentDirectoryRepository = documentDirectoryRepository;
            _fileService = fileService;
            _linkItemRepository = linkItemRepository;
        }

        /// <summary>
        /// Needs an authenticated caller; the service receives the current user together with the
        /// uid, so any ownership rule for deleting is applied there.
        /// </summary>
        [Authorize]
        [HttpDelete]
        [Route("")]
        public IActionResult Delete(string uid)
        {
            _linkService.Delete(uid, CurrentUser);
            return Ok();
        }

        /// <summary>
        /// Creates a new link to entity id of the given type and returns whatever CreateLink
        /// produces. The uid parameter names an existing link being replaced, not the new link's
        /// uid.
        /// </summary>
        [HttpGet]
        [Route("Generate")]
        public IActionResult GenerateLink(long id, EntityTypes type = EntityTypes.Document, 
        string uid = null, LinkLifeTimeType lifeTime = LinkLifeTimeType.Permanent, 
        AccessType accessType = AccessType.Read, string password = null, DateTime? expirationDate = null)
        {
            var user = CurrentUser;
            // An anonymous caller may only regenerate an existing link by uid; with no user and no
            // uid the request is refused outright.
            if (user == null && string.IsNullOrEmpty(uid))
            {
                throw new ApiException(ApiStatusCode.PermissionDenied);
            }

            // Looks up the link being replaced, if any; with a null or unknown uid oldLink is null
            // and nothing is inherited.
            var oldLink = _linkService.GetLink(uid, (AccessType?)null);

            var oldAccessType = oldLink?.AccessType;
            // An existing link's access type wins over the requested one, so regenerating a Read
            // link stays Read even if accessType=Write is passed.
            accessType = oldAccessType ?? accessType;

            // A new Guid uid is always issued, so a regenerated link never reuses the old uid; the
            // old link is passed to CreateLink separately.
            var link = new LinkItem
            {
                EntityId = id,
                LifeTime = lifeTime,
                AccessType = accessType,
                EntityType = type,
                Uid = Guid.NewGuid().ToString(),
                Password = password,
                ExpirationDate = expirationDate
            };

            var response = _linkService.CreateLink(link, user, oldLink);

            return Ok(response);
        }

        /// <summary>
        /// Reports whether the caller may open the link. It returns true for allowed cases, the
        /// directory tree for folder-tree links, NotFound for an unknown uid, and throws for denied
        /// access.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        [Route("CheckRights")]
        public IActionResult CheckRights(string uid)
        {
            var user = CurrentUser;
            var item = _linkService.GetLink(uid, (AccessType?)null);
            if (item != null)
            {
                // Public links are open to everyone and skip all further checks, including the
                // entity rights checks below.
                if (item.LifeTime == LinkLifeTimeType.Public)
                {
                    return Ok(true);
                }

                // Any non-public link needs a signed-in user; anonymous callers get AccessDenied,
                // not PermissionDenied.
                if (user == null)
                {
                    throw new ApiException(ApiStatusCode.AccessDenied, $"Access denied to internal link {uid}");
                }

                switch (item.EntityType)
                {
                    case EntityTypes.File:
                        if (user == null)
                        {
                            throw new ApiException(ApiStatusCode.PermissionDenied, $"Access denied to link {uid}");
                        }

                        // The file counts as reachable only if GetFileInfo, run with
                        // CheckAccessRights, returns it for this user.
                        var file = _fileService.GetFileInfo(new FileRequest
                        { CheckAccessRights = true, Id = item.EntityId, User = user });
                        if (file == null)
                        {
                            throw new ApiException(ApiStatusCode.PermissionDenied, $"Access denied to link {uid}");
                        }

                        break;
                    case EntityTypes.EmailAttachment:
                        var attach = _emailService.GetMessageAttachment(item.EntityId, user, false);
                        if (attach == null)
                        {
                            throw new ApiException(ApiStatusCode.PermissionDenied, $"Access denied to link {uid}");
                        }

                        break;
                    case EntityTypes.Document:
                    case EntityTypes.DocumentVersion:
                        // Access is granted only when the document id survives the rights filter
                        // for the link's own access type; an empty result means denied.
                        var ids = _documentService.HasRightsToDocuments(user, item.AccessType, new List<long> { item.EntityId });
                        if (!ids.FastAny())
                        {
                            throw new ApiException(ApiStatusCode.PermissionDenied, $"Access denied to link {uid}");
                        }

                        break;
                    // Folder-tree links return the tree itself instead of true, and do no per-user
                    // rights check here.
                    case EntityTypes.FolderTree_Document:
                        var documents = _directoryService.GetDirectoryTree(new DocumentDirectoryRequest()
                        {
                            Id = item.EntityId
                        });

                        return Ok(documents);
                }
            }
            else
            {
                return NotFound(uid ?? "");
            }

            // Entity types not listed in the switch, such as Folder or ProjectTree, reach this
            // point and are reported as accessible.
            return Ok(true);
        }

        /// <summary>
        /// Reads the cookie domain from message settings, falling back to the default domain; Link
        /// prefixes it with a dot so the auth cookies cover subdomains.
        /// </summary>
        private string GetDomain()
        {
            return _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
        }

        /// <summary>
        /// Resolves a link and acts on it according to its entity type. It streams files and
        /// attachments, downloads documents, returns trees or projects, shares folders and projects
        /// with the caller, or signs the caller in as the link owner and redirects. Unresolvable
        /// cases end in NotFound.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        [Route("")]
        public IActionResult Link(string uid, bool download = true, string secure = null, string password = null, string redirect = null)
        {
            var user = CurrentUser;
            var link  = _linkService.GetLink(uid, user, true);
            if (link != null)
            {
                // Password-protected links compare the stored value with the SHA-1 hash of the
                // supplied password, so the stored Password is expected to hold that hash.
                if (!string.IsNullOrEmpty(link.Password))
                {
                    if (string.IsNullOrEmpty(password))
                    {
                        throw new ApiException(ApiStatusCode.PermissionDenied, "Access denied please set password");
                    }

                    if (link.Password != StringHelper.GetSha1Hash(password))
                    {
                        throw new ApiException(ApiStatusCode.PermissionDenied, "Access denied incorrect password");
                    }
                }

                // The lifetime checks apply only to anonymous callers; a signed-in user skips
                // straight to the entity handling.
                if (link != null && user == null)
                {
                    switch (link.LifeTime)
                    {
                        case LinkLifeTimeType.Permanent:
                        {
                            // An anonymous Permanent link to a Document needs a User-Agent
                            // containing "Node.js" and a non-blank secure value. Other entity
                            // types under a Permanent link pass without these checks.
                            if (link!.EntityType == EntityTypes.Document)
                            {
                                var userAgent = Request.Headers["User-Agent"];
                                var userAgentStr = userAgent.ToString();
                                if (userAgentStr == null || string.IsNullOrWhiteSpace(secure) ||
                                    !userAgentStr.Contains("Node.js"))
                                {
                                    throw new ApiException(ApiStatusCode.PermissionDenied,
                                        "Access denied this link is internal (only for)");
                                }

                                if (!string.IsNullOrWhiteSpace(secure))
                                {
                                    // The secure value must decrypt and deserialize to an
                                    // EncryptAccessInfo; a null result is refused. Its contents
                                    // are not otherwise used here.
                                    string decryptedInfo = _cryptoStorageService.Decrypt(secure);
                                    var accessInfo = JsonConvert.DeserializeObject<EncryptAccessInfo>(decryptedInfo);
                                    if (accessInfo == null)
                                    {
                                        throw new ApiException(ApiStatusCode.PermissionDenied,
                                            "Access denied this link is internal");
                                    }
                                }
                            }
                            
                            break;
                        }

                        // Internal links are never usable anonymously; Public links fall through
                        // with no check.
                        case LinkLifeTimeType.Internal:
                            throw new ApiException(ApiStatusCode.PermissionDenied, "Access denied to internal link");
                    }
                }

                // user2 is the link owner. Folder, project and login-by-link handling act on their
                // behalf, so a missing owner is rejected there.
                var user2 = _userRepository.Get(link.UserId);

                switch (link.EntityType)
                {
                    case EntityTypes.File:
                        var fileStream = _fileService.Get(link.EntityId);
                        // Item1 is the stream and Item2 the file entity; with no stream the switch
                        // breaks out and the method returns NotFound.
                        if (fileStream?.Item1 != null)
                        {
                            var entity = fileStream.Item2;
                            // Range processing lets clients request partial content, for example
                            // to seek in media. Setting FileDownloadName makes the response an
                            // attachment download.
                            var file = new FileStreamResult(fileStream?.Item1, entity.MimeType)
                            { FileDownloadName = entity.Name, EnableRangeProcessing = true };
                            // Clearing the download name drops the attachment disposition so the
                            // browser shows the file inline.
                            if (download == false)
                            {
                                file.FileDownloadName = null;
                            }

                            return file;
                        }

                        break;
                    case EntityTypes.Document:
                    case EntityTypes.DocumentVersion:
                        // Documents and document versions are served by the local document
                        // service, which receives the possibly null user and the download flag.
                        return _localDocumentService.DownloadByLink(link, user, download);
                    case EntityTypes.FolderTree_Document:
                        var documents = _directoryService.GetDirectoryTree(new DocumentDirectoryRequest()
                        {
                            Id = link.EntityId
                        });
                        return Ok(documents);
                    case EntityTypes.Folder:
                        // Opening a folder link shares that folder with the signed-in caller.
                        // Anonymous use is refused because there is no user to grant rights to.
                        if (user == null)
                        {
                            throw new ApiException(ApiStatusCode.PermissionDenied,
                                "Can not use link without user");
                        }

                        if (user2 == null)
                        {
                            throw new ApiException(ApiStatusCode.BadRequest, string.Format("User not found {0}", link.UserId));
                        }

                        // The share is issued as the link owner (user2), granting the caller
                        // (user.Id) the link's access type on this one entity. The request object
                        // itself is returned to the client.
                        var folderShare = new ShareEntityRequest
                        {
                            EntityType = link.EntityType,
                            Ids = new List<long> { link.EntityId },
                            Type = link.AccessType,
                            UserIds = new List<long> { user.Id },
                            User = user2
                        };
                        _sharedService.ShareEntity(folderShare, Request.GetApiContext());
                        return Ok(folderShare);
                    case EntityTypes.ProjectTree:
                        // A project link shares the project with the signed-in caller the same way
                        // a folder link does, and returns the short project record.
                        if (user == null)
                        {
                            throw new ApiException(ApiStatusCode.PermissionDenied,
                                "Can not use link without user");
                        }

                        if (user2 == null)
                        {
                            throw new ApiException(ApiStatusCode.BadRequest, string.Format("User not found {0}", link.UserId));
                        }

                        // The project must exist before sharing; a missing project is a BadRequest
                        // naming the entity id.
                        var project = _projectService.GetProjectShort(link.EntityId);
                        if (project == null)
                        {
                            throw new ApiException(ApiStatusCode.BadRequest, string.Format("Project not found {0}", link.EntityId));
                        }

                        var shared = new ShareEntityRequest
                        {
                            EntityType = link.EntityType,
                            Ids = new List<long> { link.EntityId },
                            Type = link.AccessType,
                            UserIds = new List<long> { user.Id },
                            User = user2
                        };
                        _sharedService.ShareEntity(shared, Request.GetApiContext());
                        return Ok(project);
                    case EntityTypes.EmailAttachment:
                        // The attachment lookup here passes true as its last argument, whereas
                        // CheckRights and Info pass false.
                        var attachs = _emailService.GetMessageAttachment(link.EntityId, user, true);
                        if (attachs != null)
                        {
                            // The message is fetched with the caller's user before any owner
                            // substitution below, so for anonymous callers this call receives
                            // null.
                            var message = _emailService.GetMessage(attachs.MessageId, user, true);

                            if (user == null)
                            { 
                                // For anonymous callers the attachment owner stands in as the user
                                // for the GetAttachments call below.
                                user = _userRepository.Get(attachs.OwnerId);
                            }

                            FileStreamResult file = null;
                            // A stored attachment is streamed from file storage by FileId;
                            // otherwise its content is read from the message by file name, using
                            // the message's id and folder.
                            if (attachs.FileId.HasValue)
                            {
                                var fileStr = _fileService.Get(attachs.FileId.Value);
                                var entity = fileStr.Item2;
                                file = new FileStreamResult(fileStr.Item1, entity.MimeType)
                                { FileDownloadName = entity.Name, EnableRangeProcessing = true };
                            }
                            else
                            {
                                var entity = _emailService.GetAttachments(message.Id, message.FolderId, user, attachs.FileName);
                                file = new FileStreamResult(entity.Stream, entity.MimeType)
                                { FileDownloadName = entity.FileName, EnableRangeProcessing = true };
                            }

                            if (download == false)
                            {
                                file.FileDownloadName = null;
                            }

                            return file;
                        }

                        break;
                    // Login-by-link signs the caller in as the link owner, using the owner's login
                    // and stored password hash, then sets auth and device cookies.
                    case EntityTypes.LinkAuthorization:
                        if (user2 == null)
                        {
                            throw new ApiException(ApiStatusCode.BadRequest, string.Format("User not found {0}", link.UserId));
                        }

                        var loginRequest = new LoginRequest
                        {
                            Ip = HttpContext.Request.GetIp(),
                            Login = user2.Login,
                            PasswordHash = user2.PasswordHash
                        };

                        // The device id comes from the device cookie when present, otherwise a
                        // fresh Guid, so the login is always tied to some device id.
                        if (string.IsNullOrEmpty(loginRequest.DeviceId))
                        {
                            if (Request.Cookies.ContainsKey(TokenResponseExtension.NameDeviceUidCookie))
                            {
                                loginRequest.DeviceId = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];
                            }

                            if (string.IsNullOrEmpty(loginRequest.DeviceId))
                            {
                                loginRequest.DeviceId = Guid.NewGuid().ToString();
                            }
                        }

                        var domain = GetDomain();

                        // MultiLogin yields tokens that become auth cookies on ".domain". The
                        // device cookie is written with the same device id sent to the login.
                        var result = _registrationManager.MultiLogin(loginRequest);
                        Response.AddAuthCookie(result.Tokens, "." + domain);
                        Response.AddDeviceCookie(Request, "." + domain, loginRequest.DeviceId);


                        // Without an explicit redirect the caller is sent to the configured admin
                        // URL, or to its default when unset.
                        if (redirect == null)
                        {
	                        redirect = _messageSettingsService.Get(MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault);
                        }

                        return RedirectHelper.GetRedirect(redirect);
                }
            }

            // Reached for an unknown uid and for file or attachment links whose content could not
            // be found; an absent uid is reported as an empty string.
            return NotFound(uid ?? "");
        }

        /// <summary>
        /// Returns link metadata plus the linked entity for editor or viewer clients. For documents
        /// it also returns the JWT and payload from the edit response. A missing uid gives
        /// BadRequest.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        [Route("Info")]
        public IActionResult Info(string uid = null, string password = null, EditorType editorType = EditorType.Mobile)
        {
            if (uid != null)
            {
                var jwt = string.Empty;
                object payload = null;

                var user = CurrentUser;
                var link = _linkService.GetLink(uid, user, true);
                if (link == null)
                {
                    return NotFound("Not found uid:" + uid);
                }

                // Internal links need a signed-in user; Permanent and Public links can be read
                // anonymously here, unlike in Link.
                if (link != null && link.LifeTime == LinkLifeTimeType.Internal && user == null)
                {
                    throw new ApiException(ApiStatusCode.PermissionDenied, "Access denied to internal link");
                }

                // A wrong password gives status 406 with an error flag rather than an exception,
                // so clients can prompt for the password.
                if (!string.IsNullOrEmpty(link.Password))
                {
                    if (link.Password != StringHelper.GetSha1Hash(password))
                        return StatusCode(406, new {error = true});
                }

                object doc = null;
                var version = 0L;
                // The data model is built from the link before the switch; for documents its
                // Version may be overwritten below.
                var dataModel = _linkService.GetMapLink(link);

                switch (link.EntityType)
                {
                    case EntityTypes.Document:
                        // For documents the edit response supplies the token, payload and document
                        // in one call; version is taken from the document's FileId, or 0 when
                        // there is no document.
                        var result = _linkService.GetEditResponse(new GetPayloadRequest
                        {
                            Id = link.EntityId, Link = link, User = user, DataModel = dataModel, EditorType = editorType
                        });
                        jwt = result.Link.Jwt;
                        payload = result.Link.Payload;
                        doc = result.Document;
                        version = result.Document?.FileId ?? 0;
                        break;
                    case EntityTypes.FolderTree_Document:
                        // The folder-tree root is looked up by the link's entity id; an unknown id
                        // leaves doc null.
                        var rootDir = _documentDirectoryRepository.Get(new List<long> { link.EntityId }).FirstOrDefault();
                        doc = rootDir;
                        break;
                    case EntityTypes.EmailAttachment:
                        doc = _emailService.GetMessageAttachment(link.EntityId, user, false);
                        break;
                    case EntityTypes.ProjectTree:
                        doc = _projectService.GetProjectShort(link.EntityId);
                        break;
                }

                // Only a positive version replaces the data model's version; for example FileId 57
                // sets Version to 57, while 0 keeps what GetMapLink produced.
                if (version > 0)
                {
                    dataModel.Version = version;
                }

                if (doc != null)
                {
                    // When an entity resolves, the link is projected without its Password field
                    // and exposes only a passwordProtected flag.
                    return Ok(new { link = new { link.EntityId, link.UserId, link.LifeTime, link.Id, link.Version, link.AccessType, link.EntityType, link.VersionUid, passwordProtected = !string.IsNullOrEmpty(link.Password), jwt, payload }, document = doc, dataModel });
                }

                // When no entity resolves, for example an unhandled type or a missing folder, the
                // whole link object is returned with the data model instead of the projection.
                return Ok(new { link, dataModel });

            }

            return BadRequest("uid or id is not filled");
        }

        /// <summary>
        /// Lists the caller's links, optionally of one type, one page at a time. Offset 30 with
        /// count 30 returns items 31 to 60, and nulls fall back to 0 and 30.
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("All")]
        public IActionResult GetAll(EntityTypes? type = null, int? offset = 0, int? count = 30)
        {
            var links = _linkItemRepository.GetLinks(CurrentUser.Id, type);
            return Ok(links.Skip(offset ?? 0).Take(count ?? 30));
        }

        /// <summary>
        /// Overwrites access type, expiration date, lifetime and password of the link with the
        /// given id, then saves the mapped entity and returns it.
        /// </summary>
        [Authorize]
        [HttpPut]
        [Route("Edit")]
        public IActionResult Edit([FromBody] LinkItemModel request)
        {
            if (request == null)
            {
                return BadRequest();
            }

            // The link is looked up with the current user, so which links can be edited is decided
            // by GetLink.
            var link = _linkService.GetLink(request.Id, CurrentUser);
            link.AccessType = request.AccessType;
            link.ExpirationDate = request.ExpirationDate;
            link.LifeTime = request.LifeTime;
            // The password is stored exactly as sent, so it must already be in the hashed form
            // that Link and Info compare against.
            link.Password = request.Password;
            _linkItemRepository.Save(link.Map());
            return Ok(link);
        }

        /// <summary>
        /// Returns the links of the given type for the listed entity ids, restricted to entities on
        /// which the caller holds full (Rule) access.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("GetByIds")]
        public IActionResult GetByIds([FromBody] GetLinkRequest request)
        {
            if (request?.Ids == null)
            {
                return BadRequest();
            }

            if (request.EntityType == null)
            {
                return BadRequest("request.EntityType can not be empty");
            }

            //Only for full access type
            var ids = request.Ids;

            // Documents are filtered in one batch call; folder trees are checked one id at a time.
            // Other entity types keep every requested id unfiltered.
            if (request.EntityType is EntityTypes.Document)
            { 
                ids = _documentService.HasRightsToDocuments(CurrentUser, AccessType.Rule, request.Ids);
            }
            else if (request.EntityType is EntityTypes.FolderTree_Document)
            {
                var dirs = new List<long>();
                foreach (var id in ids)
                {
                    if (_directoryService.HasRightsToDirectory(id, CurrentUser, AccessType.Rule))
                    {
                        dirs.Add(id);
                    }
                }

                ids = dirs;
            }

            // An empty result means the caller has no full access to any requested entity, so the
            // whole request is refused rather than returning an empty list.
            if (!ids.Any())
            {
                throw new ApiException(ApiStatusCode.PermissionDenied, "Only full access rights can access to External link");
            }

            // The repository receives only the Public lifetime in its lifetime list. Any LifeTime
            // in the request is applied afterwards in memory to the returned links.
            var links = _linkItemRepository.GetLinks(ids, request.EntityType.Value, null, new List<Dal.Files.LinkLifeTimeType>
            { Dal.Files.LinkLifeTimeType.Public});
            if (request.LifeTime != null)
            {
                links = links.Where(x => x.LifeTime == request.LifeTime.Value).ToList();
            }

            return Ok(links);
        }
    }

    /// <summary>
    /// Body of GetByIds. Ids and EntityType are required, while LifeTime optionally narrows the
    /// result and uses the data-layer lifetime enum.
    /// </summary>
    public sealed class GetLinkRequest
    {
        public EntityTypes? EntityType { get; set; }

        public Dal.Files.LinkLifeTimeType ?LifeTime { get; set; }

        public List<long> Ids { get; set; }
    }

    /// <summary>
    /// Body of Edit. Id selects the link, and every other property replaces the stored value,
    /// including null for Password or ExpirationDate.
    /// </summary>
    public sealed class LinkItemModel
    {
        public long Id { get; set; }

        public LinkLifeTimeType LifeTime { get; set; }

        public AccessType AccessType { get; set; }

        public string Password { get; set; }

        public DateTime? ExpirationDate { get; set; }
    }
}
