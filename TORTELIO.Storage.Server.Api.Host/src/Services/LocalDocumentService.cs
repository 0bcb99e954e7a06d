/*
 * Serves the document endpoints for a storage API: listing, searching, reading, copying,
 * favouriting, sharing, converting, creating, uploading and downloading documents. Every call
 * resolves a document or directory through the repositories, checks the caller's rights by
 * ownership, granted rights or a share link, and hands the actual storage work to the file,
 * document and directory services. Downloads stream the stored file back, replacing an empty
 * stored body with a bundled sample template when sample.docx sits in the application's base
 * directory. Most mutating and download paths also save a user action record so each operation
 * leaves an audit entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalDav.Server.Contracts;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Controllers;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Models.Documents;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Favorites;
using TORTELIO.Storage.Server.Dal.Files;
using LinkItem = TORTELIO.Storage.Server.Contracts.Entities.LinkItem;
using LinkLifeTimeType = TORTELIO.Storage.Server.Contracts.Entities.LinkLifeTimeType;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Dal.Reads;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Contacts;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Helpers;
using TORTELIO.Storage.Server.Services.Impl.Mappings;
using TORTELIO.Storage.Server.Services.Impl.UserActions;
using TORTELIO.Storage.Server.Services.UserActions;
using TORTELIO.Storage.Server.Services.UserQuotas;
using TORTELIO.Storage.Server.Services.Users;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Dal.Auth;
using FileResult = TORTELIO.Storage.Server.Services.Impl.Files.Entities.FileResult;


namespace TORTELIO.Storage.Server.Api.Host.Services
{
    /// <summary>
    /// Ties together about twenty collaborators that are set once in the constructor and never
    /// reassigned, so one instance can serve many requests; _cache and _isSampleExists are the only
    /// state it adds.
    /// </summary>
    public sealed class LocalDocumentService : ILocalDocumentService
    {
        private readonly IDocumentRepository _documentRepository;
        private readonly IFileService _fileService;
        /// <summary>
        /// Holds sample template bytes keyed by file extension without a leading dot, such as
        /// "docx", so GetTemplateStream reads each template from disk only when the entry is
        /// missing.
        /// </summary>
        private readonly ICache<string, byte[]> _cache;
        private readonly IUserActionService _actionService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly TORTELIO.Storage.Server.Services.Impl.Documents.IDocumentService _documentService;
        private readonly ICustomersService _customersService;
        private readonly TORTELIO.Storage.Server.Services.Impl.Documents.IDirectoryService _directoryService;
        private readonly TORTELIO.Storage.Server.Services.Impl.Documents.ILinkService _linkService;
        private readonly ISharedService _sharedService;
        private readonly ISearchDocumentService _searchDocumentService;
        private readonly IUserFavoriteRepository _favoriteRepository;
        private readonly IExportedDocumentRepository _exportedDocumentRepository;
        private readonly IUserQuotaService _userQuotaService;
        private readonly ILocalLogger _localLogger;
        private readonly IUserService _userService;
        private readonly IRoleService _roleService;
        private readonly IUserReadRepository _readRepository;
        /// <summary>
        /// Base directory of the running application, falling back to the current directory; sample
        /// templates are looked up here.
        /// </summary>
        private readonly string _directory;
        /// <summary>
        /// Set once in the constructor, and only from whether sample.docx exists; both download
        /// paths substitute a template for an empty stored stream only when this is true, whatever
        /// the document type.
        /// </summary>
        private bool _isSampleExists;
        /// <summary>
        /// Documents of this MIME type are served from their main file by DownloadOffline and need
        /// no separate offline file.
        /// </summary>
        private static string _pdfMimeType = "application/pdf";


        public LocalDocumentService(IDocumentRepository documentRepository,
                                    IFileService fileService,
                                    ICache<string, byte[]> cache,
                                    IUserActionService actionService,
                                    IMessageSettingsService messageSettingsService,
                                    TORTELIO.Storage.Server.Services.Impl.Documents.IDocumentService documentService,
                                    ICustomersService customersService,
                                    TORTELIO.Storage.Server.Services.Impl.Documents.IDirectoryService directoryService,
                                    TORTELIO.Storage.Server.Services.Impl.Documents.ILinkService linkService,
                                    ISharedService sharedService,
                                    ISearchDocumentService searchDocumentService,
                                    IUserFavoriteRepository favoriteRepository,
                                    IExportedDocumentRepository exportedDocumentRepository,
                                    IUserQuotaService userQuotaService,
                                    ILocalLogger localLogger,
                                    IUserService userService,
                                    IRoleService roleService,
                                    IUserReadRepository readRepository)
        {
            _documentRepository = documentRepository;
            _fileService = fileService;
            _cache = cache;
            _actionService = actionService;
            _messageSettingsService = messageSettingsService;
            _documentService = documentService;
            _customersService = customersService;
            _directoryService = directoryService;
            _linkService = linkService;
            _sharedService = sharedService;
            _searchDocumentService = searchDocumentService;
            _favoriteRepository = favoriteRepository;
            _exportedDocumentRepository = exportedDocumentRepository;
            _userQuotaService = userQuotaService;
            _localLogger = localLogger;
            _userService = userService;
            _roleService = roleService;
            _readRepository = readRepository;
            // AppDomain.CurrentDomain.BaseDirectory is normally set, so the current directory is
            // only a fallback for the rare null case.
            _directory = AppDomain.CurrentDomain.BaseDirectory ?? Directory.GetCurrentDirectory();
            _localLogger.Info("Current Base directory:" + _directory);
            // Only sample.docx is probed; sample.pptx, sample.xlsx and sample.draw are looked up
            // later, on demand, by GetTemplateStream.
            var dstPath = Path.Combine(_directory, "sample.docx");
            if (File.Exists(dstPath))
            {
                _isSampleExists = true;
            }
        }

        /// <summary>
        /// Maps a document id from an earlier export to its new id by looking it up in the
        /// exported-document repository; the user argument is not used.
        /// </summary>
        public long GetOldLink(long id, User user)
        {
            var item = _exportedDocumentRepository.GetByFromId(id);
            if (item == null)
            {
                // A missing mapping throws NotFound instead of returning 0, so callers never get
                // an invalid id back.
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found old id={id}");
            }
            return item.ToId;
        }

        /// <summary>
        /// Lists the other users who can reach a document: its owner, users with a direct right and
        /// all members of roles with a right, each mapped with full user and role info.
        /// </summary>
        public List<object> GetSharedUsers(User user, long entityId)
        {
            // Only a caller with Fullness rights on the file may see who else has access; anyone
            // else gets NotAllow before any rights are loaded.
            var hasRights = _sharedService.HasRights(EntityTypes.File, entityId, user, AccessType.Fullness);
            if (!hasRights)
            {
                throw new ApiException(ApiStatusCode.NotAllow,
                    $"User {user.Id} does not have access rights to document {entityId}");
            }

            var accessRightsInfo = _sharedService.CheckAccessRightResponse(EntityTypes.File, entityId, user);

            var ids = new List<long>();

            if (accessRightsInfo.OwnerId != null)
            {
                ids.Add(accessRightsInfo.OwnerId.Value);
            }

            if (accessRightsInfo.UserAccessRights.FastAny())
            {
                // Entries with Type 0 or below are skipped, so only principals holding a positive
                // access type are listed.
                ids.AddRange(accessRightsInfo.UserAccessRights.Where(u => u.Type > 0).Select(x => x.PrincipalId));
            }

            if (accessRightsInfo.RoleAccessRights.FastAny())
            {
                foreach (var role in accessRightsInfo.RoleAccessRights)
                {
                    // Role rights are expanded through IRoleService into member ids; a role with
                    // Type 0 or below adds no one.
                    if (role.Type > 0)
                    {
                        ids.AddRange(_roleService.GetUserIds(role.PrincipalId));
                    }
                }
            }

            if (ids.FastAny())
            {
                // Except removes the caller and also collapses duplicates. Example: owner 5, user
                // rights for 5 and 7, caller 7 gives ids [5, 5, 7], and Except {7} leaves [5].
                ids = ids.Except(new List<long>(1) { user.Id }).ToList();
                var users = new List<object>(ids.Count);
                // Customer info is passed to the mapping only in SaaS mode; otherwise null is
                // passed.
                var customers = SaasHelper.IsSaas(_messageSettingsService) ? _customersService.GetAvailableCustomers(user) : null;
                var res = _userService.GetByIds(ids, false);
                foreach (var res1 in res)
                {
                    users.Add(_userService.Map(res1,
                        MappingUserFlags.FullInfo | MappingUserFlags.RoleFullness,
                        customers));
                }

                return users;
            }

            // An empty list, not null, comes back when nobody besides the caller was found.
            return new List<object>(0);
        }


        /// <summary>
        /// Stores an uploaded form file as a plain file entity owned by the caller and returns it
        /// with a stream URL.
        /// </summary>
        public FileEntityExt SaveFile(IFormFile file,
                                      FileAccessModifier fileAccessModifier,
                                      User user)
        {
            // File names arrive HTML-encoded, so they are decoded for both Name and Description;
            // for example "a&amp;b.txt" becomes "a&b.txt".
            var document = new FileEntity
            {
                Name = WebUtility.HtmlDecode(file.FileName),
                MimeType = file.ContentType,
                OwnerId = user.Id,
                Size = file.Length,
                Description = WebUtility.HtmlDecode(file.FileName),
                AccessModifier = (int)fileAccessModifier
            };
            return SaveFileEntityExt(file.OpenReadStream(), document);
        }


        /// <summary>
        /// Persists the stream through IFileService and copies every saved field into a
        /// FileEntityExt, adding a download URL.
        /// </summary>
        public FileEntityExt SaveFileEntityExt(Stream stream, FileEntity fileInfo)
        {
            var saved = _fileService.Save(fileInfo, stream);
            return new FileEntityExt
                   {
                       AccessModifier = saved.AccessModifier,
                       Description = saved.Description,
                       DirectoryId = saved.DirectoryId,
                       ExternalId = saved.ExternalId,
                       Id = saved.Id,
                       Json = saved.Json,
                       MimeType = saved.MimeType,
                       Name = saved.Name,
                       OwnerId = saved.OwnerId,
                       Size = saved.Size,
                       Status = saved.Status,
                       Timestamp = saved.Timestamp,
                       Url = $"{_messageSettingsService.GetDefault(MessageKeys.ApiUrl, MessageKeys.ApiUrlDefault)}/v1/files/stream?id={saved.Id}"
                   };
        }


        /// <summary>
        /// Thin pass-through; rights and validation for unsharing are left to
        /// IDocumentService.UnShareEntity.
        /// </summary>
        public void UnShareDocumentUsers(ShareEntityRequest request)
        {
            _documentService.UnShareEntity(request);
        }

        /// <summary>
        /// Sharing is handed to ShareEntityQueue instead of running inline here.
        /// </summary>
        public void ShareDocumentUsers(ShareEntityRequest request)
        {
            _documentService.ShareEntityQueue(request);
        }

        /// <summary>
        /// Fetches several documents at once; NeedCheckRights makes the document service filter
        /// them by the caller's rights.
        /// </summary>
        public List<DocumentDataModel> Get(DocumentRequestModel request, User user)
        {
            // A null request, a null id list and an empty id list all end up as BadRequest.
            if (request?.Ids == null || request.Ids.Count == 0)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Empty collections of documents");
            }

            var req = new DocumentRequest
                      {
                          User = user,
                          Ids = request.Ids,
                          NeedCheckRights = true
                      };

            var res = _documentService.GetDocuments(req);

            return res;
        }


        /// <summary>
        /// Fetches one document by id through the same rights-checked call as the batch version.
        /// </summary>
        public DocumentDataModel Get(long id, User user)
        {
            var req = new DocumentRequest
                      {
                          User = user,
                          Ids = new List<long>
                                {
                                    id
                                },
                          NeedCheckRights = true
                      };

            // FirstOrDefault yields null when nothing is returned, and that null is handed to
            // ThrowAccessRights along with any found document.
            var res = _documentService.GetDocuments(req).FirstOrDefault();
            res.ThrowAccessRights();
            return res;
        }

        /// <summary>
        /// Finds documents by text, optionally limited to one directory, and returns only those the
        /// caller owns or may read.
        /// </summary>
        public IEnumerable<DocumentDataModel> Search(string text, User user, long? directoryId = null, SearchField field = SearchField.AllTime)
        {
            // docs is the main result list and temp1 collects the repository name matches; both
            // start empty so the later merge and LINQ calls never see null.
            List<DocumentInfo> docs = new List<DocumentInfo>(), temp1 = new List<DocumentInfo>();

            // Exactly mode only runs the repository name match; asterisks are stripped, so
            // "*plan*" searches for "plan".
            if (field == SearchField.Exactly)
            {
                docs = _documentRepository.Get(new GetDocument
                {
                    User = user,
                    DirectoryId = directoryId,
                    Like = text.Replace("*", "")
                });
            }
            else
            {
                // Other modes run the search service and the repository name match in parallel and
                // wait for both before merging.
                var tasks = new List<Task>(2);
                // A blank text skips the search service, so only the repository lookup runs and
                // docs keeps its empty list.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    var task = Task.Factory.StartNew(() =>
                    {
                        // Each task writes a different variable (docs or temp1), so the two never
                        // write the same list while running.
                        docs = _searchDocumentService.Search(text, user.Id, field);
                    });
                    tasks.Add(task);
                }
                // text.Replace is called here even for blank text, so a null text throws inside
                // this task and comes out of WaitAll as an AggregateException.
                var task1 = Task.Factory.StartNew(() =>
                {
                    temp1 = _documentRepository.Get(new GetDocument
                                                    {
                                                        User = user,
                                                        DirectoryId = directoryId,
                                                        Like = text.Replace("*", "")
                                                    });
                });
                tasks.Add(task1);
                Task.WaitAll(tasks.ToArray());
                if (temp1.FastAny())
                {
                    // Repository matches are appended after search-service matches, so service
                    // results come first in the output.
                    docs.AddRange(temp1);
                }
            }

            // Rights are looked up once for the distinct ids instead of once per document.
            var ids = docs.Select(x => x.Id).Distinct().ToList();
            // HasRightsToDocuments returns the ids with rights; they go into a dictionary so each
            // check in the loop below is a quick key lookup.
            var access = _documentService.HasRightsToDocuments(user, AccessType.None, ids).ToDictionary(x => x, x => x);

            var res = new List<DocumentDataModel>();
            foreach (var preDoc in docs)
            {
                // The search service takes no directory argument, so the directory filter is
                // applied again here to every merged result.
                if (directoryId.HasValue && preDoc.DirectoryId != directoryId)
                {
                    continue;
                }

                // Owners always see their own documents even when no shared right exists.
                if (preDoc.OwnerId == user.Id || access.ContainsKey(preDoc.Id))
                {
                    res.Add(preDoc.Map());
                }
            }

            return res;
        }


        /// <summary>
        /// Records that the user has read a document; returns false only when no user is given.
        /// </summary>
        public bool Read(long id, User user, bool doNotCheckRights = false)
        {
            if (user != null)
            {
                // doNotCheckRights lets callers that already checked access, such as
                // DownloadByLink, skip the repository lookup.
                if (doNotCheckRights)
                {
                    _readRepository.Add(id, user.Id, EntityTypes.File);
                }
                else
                {
                    // CheckAccessToFile throws NotFound or NotAllow, so the read is recorded only
                    // after access succeeds; its return value is not used.
                    var item = CheckAccessToFile(id, user, null, AccessType.None);
                    _readRepository.Add(id, user.Id, EntityTypes.File);
                }
                return true;
            }
            return false;
        }


        /// <summary>
        /// Copies one or more documents, each into its own directory or into request.DirectoryId,
        /// and returns the new documents.
        /// </summary>
        public List<DocumentDataModel> Copy(DocumentCopyRequest request)
        {
            List<DocumentDataModel> resp = new List<DocumentDataModel>();
            // A custom name would make every copy share the same name, so Name is only accepted
            // when exactly one id is given.
            if (request.Ids.Count > 1 && !string.IsNullOrEmpty(request.Name))
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"Name can not be set if Ids more than 1");
            }

            foreach (var id in request.Ids)
            {
                // Append rights on the source document are needed, and the loop stops with an
                // exception at the first id that fails; earlier copies stay saved.
                var documentInfo = CheckAccessToFile(id, request.User, null, AccessType.Append);
                var content = _fileService.Get(new FileRequest
                                               {
                                                   Id = documentInfo.FileId,
                                                   User = request.User
                                               });

                if (content?.Stream == null || content?.File == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Document not found {id}");
                }

                if (!string.IsNullOrEmpty(request.Name))
                {
                    documentInfo.Name = request.Name;
                }

                // The document's current directory is checked first, so documents sitting in Trash
                // cannot be copied even when another target directory is given.
                var dir = _directoryService.GetDirectory(documentInfo.DirectoryId);
                if (dir.Type == DirectoryType.Trash)
                {
                    throw new ApiException(ApiStatusCode.NotAllow, $"Can not copy to directory {dir.Id} with type {dir.Type}");
                }

                // With an explicit target, the copy moves there and CheckDirectory rejects
                // Corporate, Library, Trash and Temporary targets.
                if (request.DirectoryId.HasValue)
                {
                    documentInfo.DirectoryId = request.DirectoryId.Value;
                    dir = _directoryService.GetDirectory(documentInfo.DirectoryId);
                    CheckDirectory(dir);
                }

                // Append rights are checked on the final directory, whether it is the source
                // directory or the requested target.
                if (!_directoryService.HasRightsToDirectory(dir.Id, request.User, AccessType.Append))
                {
                    throw new ApiException(ApiStatusCode.NotAllow, $"Access deny to directory {dir.Id}");
                }

                // GetCopyName works out the name from the original name and the target directory,
                // so name clashes are handled there.
                var name = _documentService.GetCopyName(documentInfo.Name, documentInfo.DirectoryId);
                content.File.Name = name;
                // Resetting Id to 0 and clearing Hash makes the save produce a new file and
                // document instead of updating the source.
                content.File.Id = 0;
                documentInfo.Hash = string.Empty;

                var file = _documentService.SaveFile(content,
                                                     FileAccessModifier.OnlyForMe,
                                                     request.User,
                                                     null,
                                                     documentInfo.DirectoryId);

                documentInfo = _documentService.SaveDocument(file,
                                                             documentInfo.DirectoryId,
                                                             request.User);

                resp.Add(documentInfo.Map());
            }

            return resp;
        }

        /// <summary>
        /// Throws NotAllow for directory types that may not receive copies; all other types fall
        /// through silently.
        /// </summary>
        private static void CheckDirectory(DocumentDirectoryDataModel directory)
        {
            switch (directory.Type)
            {
                case DirectoryType.Corporate:
                case DirectoryType.Library:
                case DirectoryType.Trash:
                case DirectoryType.Temporary:
                    throw new ApiException(ApiStatusCode.NotAllow, $"Can not copy to directory {directory.Id} with type {directory.Type}");
            }
        }


        /// <summary>
        /// Adds (status 1) or removes (status 0) a document from the caller's favourites; any other
        /// status changes nothing but still returns true.
        /// </summary>
        public bool Favorite(long id, int status, User user)
        {
            var doc = _documentRepository.GetUserReads(user.Id, id);
            // The document name comes from GetUserReads and may be null, which leaves the name
            // part of the logged text empty.
            _actionService.LogUserActions(user.Id, UserActionType.FavedDocument, new ActionLogValue<long>(id), $"Документ добавили в избранное '{doc?.Name}'");
            // The access check throws for missing or inaccessible documents, so the favourites
            // list is only changed for reachable documents.
            var item = CheckAccessToFile(id, user, null, AccessType.None);
            if (status == 1)
            {
                _favoriteRepository.Add(new long[] { id }, user.Id, FavoriteTypes.Documents);
            }

            if (status == 0)
            {
                _favoriteRepository.Remove(new long[] { id }, user.Id, FavoriteTypes.Documents);
            }

            return true;
        }


        /// <summary>
        /// Pass-through to IDocumentService for the caller's share rights.
        /// </summary>
        public AccessRightResponse GetShares(User user)
        {
            return _documentService.GetShares(user);
        }


        /// <summary>
        /// Converts a document to another format and returns the id IDocumentService.Convert gives
        /// back.
        /// </summary>
        public long Convert(long id, string type, User user, string uid)
        {
            // uid may name a share link; the link, when found, lets access succeed even when the
            // user has no rights of their own.
            var link = _linkService.GetLink(uid);
            var doc = CheckAccessToFile(id, user, link, AccessType.None);
            return _documentService.Convert(doc, type, user);
        }


        /// <summary>
        /// Streams a document reached through a share link, possibly without a signed-in user.
        /// </summary>
        public IActionResult DownloadByLink(LinkItem link, User user = null, bool download = false)
        {
            // A missing link is treated as lack of access, not as NotFound.
            if (link == null)
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"You do not have access to file");
            }

            var item = _documentRepository.GetShort(new List<long> { link.EntityId }).FirstOrDefault();
            if (item == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found " + link.Uid);
            }

            // Links with OnlyForMe lifetime still need a signed-in user who owns the document or
            // holds some right to it; other lifetimes let anyone holding the link download.
            if (link.LifeTime == LinkLifeTimeType.OnlyForMe)
            {
                if (user == null ||
                    (item.OwnerId != user.Id &&
                     !_documentService.HasRightsToDocuments(user, AccessType.None, new List<long> { link.EntityId }).FastAny()))
                {
                    throw new ApiException(ApiStatusCode.NotAllow, $"You do not have access to file");
                }
            }

            var fileId = item.FileId;

            // Links of the Offline entity type serve the generated offline file instead of the
            // main file; if none exists yet the call ends with NotFound.
            if (link.EntityType == EntityTypes.Offline)
            {
                if (!item.OfflineFileId.HasValue)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Offline document is not generated for this doc  {item.Id}");
                }
                fileId = item.OfflineFileId.Value;
            }

            // No user is passed to the file request, so the file is fetched on the strength of the
            // link alone.
            var file = _fileService.Get(new FileRequest
            {
                Id = fileId,
            });

            if (file?.Stream == null || file?.File == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found {item.Id}");
            }

            // A zero-length stored stream is replaced by the matching sample template when
            // sample.docx was found at startup.
            if (_isSampleExists && file.Stream.Length == 0)
            {
                file.Stream = GetTemplateStream(file.File.MimeType);
            }

            if (user != null)
            {
                // Rights were already settled by the link, so the read is recorded without
                // checking them again.
                Read(item.Id, user, true);
            }

            var meta = file.File;

            // Range processing is always on here, so clients can resume or seek in link downloads.
            var resultContent = new FileStreamResult(file.Stream, meta.MimeType)
            {
                FileDownloadName = meta.Name,
                EnableRangeProcessing = true
            };
            // Clearing FileDownloadName makes the file display inline; it stays set, forcing an
            // attachment, when a download was requested or either stored MIME type is HTML.
            if (!download && !IsHtmlMimeType(meta.MimeType) && !IsHtmlMimeType(item.MimeType))
            {
                resultContent.FileDownloadName = null;
            }

            _actionService.Save(new List<UserActionData>
                {
                    new UserActionData
                    {
                        // Anonymous link downloads are logged under the link's UserId.
                        UserId = user?.Id ?? link.UserId,
                        Type = UserActionType.DownloadByLinkDocument,
                        EntityType = EntityTypes.File,
                        Date = DateTime.UtcNow,
                        Obj = new DownloadDocumentByLinkUserActionJson { Link = link, Version = fileId, Document = item, Context = user?.ApiContext},
                        Description = $"Скачивание документа по ссылке {item.Id}"
                    }
                });

            return resultContent;
        }

        /// <summary>
        /// Streams a document, or one of its earlier versions, to a signed-in user or a link
        /// holder.
        /// </summary>
        public IActionResult Download(long id, User user, bool enableRangeProcessing, bool download = false, long? fileId = null, string uid = null)
        {
            var link = _linkService.GetLink(uid);
            // With a valid link the user is not passed, so access is decided only by the link;
            // without one, the user's ownership or rights decide.
            var item = CheckAccessToFile(id, link == null ? user : null, link, AccessType.None);
            if (item == null)
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"You do not have access to file {id}");
            }

            var versionFileId = item.FileId;

            // A requested version is used only if it is one of the document's versions; an unknown
            // fileId quietly falls back to the current file.
            if (fileId.HasValue)
            {
                var versions = _documentRepository.GetVersions(id);
                if (versions.Any(x => x.FileId == fileId))
                {
                    versionFileId = fileId.Value;
                }
            }

            return Download(item, user, enableRangeProcessing, download, versionFileId, link);
        }

        /// <summary>
        /// Shared download step: loads the file, records the read, checks the stored body and
        /// builds the streaming response.
        /// </summary>
        private IActionResult Download(DocumentInfo doc, User user, bool enableRangeProcessing, bool download, long docFileId, LinkItem link = null)
        {
            var docId = doc.Id;
            var file = _fileService.Get(new FileRequest
                                        {
                                            Id = docFileId,
                                            User = user
                                        });

            if (file?.Stream == null || file?.File == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found {docId}");
            }

            // Reads are recorded only for signed-in users downloading without a link; Read
            // re-checks access and throws if it fails.
            if (user != null && link == null)
            {
                Read(doc.Id, user);
            }

            var meta = file.File;
            var stream = file.Stream;

            // Metadata claiming a non-zero size with an empty stream means storage lost the body,
            // so Gone is thrown; as a result the template below only ever replaces files stored
            // with size zero.
            if (meta.Size > 0 && stream.Length == 0)
            {
                throw new ApiException(ApiStatusCode.Gone, $"Document {doc.Id} not found  in file storage with Size:{meta.Size}");
            }

            var fileName = doc.Name;
            // A name without a dot gets the extension GetExtensionSafe gives for the stored MIME
            // type, appended as returned; blank results leave the name unchanged.
            if (!fileName.Contains("."))
            {
                var ext = FileMimeType.GetExtensionSafe(meta.MimeType);
                if (!string.IsNullOrWhiteSpace(ext))
                {
                    fileName += ext;
                }
            }

            if (_isSampleExists && stream.Length == 0)
            {
                file.Stream = GetTemplateStream(meta.MimeType);
                stream = file.Stream;
            }

            // The stored stream is wrapped in ProxyMemoryStream before being handed to the result.
            var resultContent = new FileStreamResult(new ProxyMemoryStream(stream), meta.MimeType)
            {
                FileDownloadName = fileName,
                EnableRangeProcessing = enableRangeProcessing
            };
            // For inline requests the download name is cleared so browsers display the file,
            // except for HTML types, which keep the attachment name and write a log entry.
            if (!download)
            {
                if (IsHtmlMimeType(doc.MimeType) || IsHtmlMimeType(meta.MimeType))
                {
                    _localLogger.Info($"Межсайтовый скриптинг хранимый (Stored XSS");
                }
                else
                {
                    resultContent.FileDownloadName = null;    
                }
                
            }

            _actionService.Save(new List<UserActionData>
                {
                    new UserActionData
                    {
                        // Anonymous downloads are logged with user id -1.
                        UserId = user?.Id ?? -1,
                        Type = UserActionType.DownloadDocument,
                        EntityType = EntityTypes.File,
                        Date = DateTime.UtcNow,
                        Obj = new DownloadDocumentUserActionJson { Link = link, Version = docFileId, Document = doc, Context = user?.ApiContext},
                        Description = $"Скачивание документа пользователем {doc.Id}"
                    }
                });

            return resultContent;
        }

        /// <summary>
        /// Compares only the media type: parameters after ';' are dropped and case is ignored, so
        /// "Text/HTML; charset=utf-8" counts as HTML and null or empty is not.
        /// </summary>
        private static bool IsHtmlMimeType(string mimeType)
        {
            var mime = (mimeType ?? string.Empty).Split(';')[0].Trim().ToLowerInvariant();
            return mime == "text/html" ||
                   mime == "text/x-html-insertion" ||
                   mime == "application/xhtml+xml" ||
                   mime == "text/webviewhtml";
        }

        /// <summary>
        /// Streams the offline form of a document: PDFs use their main file and other types need a
        /// generated offline file.
        /// </summary>
        public IActionResult DownloadOffline(long id, User user, bool enableRangeProcessing = false, bool download = false, string uid = null)
        {
            var link = _linkService.GetLink(uid);
            var item = CheckAccessToFile(id, link == null ? user : null, link, AccessType.None);
            if (item == null)
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"You do not have access to file {id}");
            }

            var fileId = item.FileId;

            if (item.MimeType != _pdfMimeType)
            {
                if (!item.OfflineFileId.HasValue)
                {
                    // Conflict tells the caller the offline file must be generated first; no
                    // generation is started here.
                    throw new ApiException(ApiStatusCode.Conflict, $"Please generate offline file for document id {id}");
                }

                fileId = item.OfflineFileId.Value;
            }

            return Download(item, user, enableRangeProcessing, download, fileId, link);
        }

        /// <summary>
        /// Replaces a document's content with bytes downloaded from an external URL and returns the
        /// updated document.
        /// </summary>
        public List<DocumentDataModel> Upload(string url, long id, User user, Device device, bool generateNewVersion = true, bool keepVersion = false)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"Url can not be empty");
            }

            try
            {
                var resp = new List<DocumentDataModel>(1);
                var doc = _documentRepository.GetShort(new List<long> { id }).FirstOrDefault();
                if (doc == null)
                {
                    // NotFound is raised inside the try block, so it is logged with the URL before
                    // being rethrown.
                    throw new ApiException(ApiStatusCode.NotFound);
                }
                byte[] bytes = null;
                // The handler allows TLS 1.0 through 1.2 and uses manual client certificate
                // selection for the download.
                var customCertHandler = new System.Net.Http.HttpClientHandler
                {
                   SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12,
                                                     ClientCertificateOptions = ClientCertificateOption.Manual
                };
                using (var client = new System.Net.Http.HttpClient(customCertHandler))
                {
                    // The call blocks on .Result; any non-success status is reported as NotFound
                    // for the URL.
                    var responseLink = client.GetAsync(url).Result;
                    if (!responseLink.IsSuccessStatusCode)
                    {
                        throw new ApiException(ApiStatusCode.NotFound, $"Not found: {url}");
                    }
                    bytes = responseLink.Content.ReadAsByteArrayAsync().Result;
                }

                // An empty body is treated the same as a failed download, so existing content is
                // never overwritten with nothing.
                if (!bytes.FastAny())
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Not found: {url}");
                }

                if (user != null)
                {
                    // The read is recorded before the content is saved, so a later save failure
                    // still leaves the read entry.
                    _readRepository.Add(id, user.Id, EntityTypes.File);
                }

                var fileId = doc.FileId;
                using (var body = new MemoryStream(bytes))
                {
                    body.Position = 0;

                    var modifier = FileAccessModifier.OnlyForMe;
                    // The new content keeps the document's existing name and MIME type; only size
                    // and owner come from this call, with owner -1 when there is no user.
                    var meta = new FileDataModel
                    {
                        OwnerId = user?.Id ?? -1,
                        MimeType = doc.MimeType,
                        Size = body.Length,
                        Name = doc.Name,
                        Description = doc.Name,
                        AccessModifier = modifier
                    };

                    // Without a new version the existing file id is carried in the metadata handed
                    // to SaveExists; otherwise Id stays unset.
                    if (!generateNewVersion)
                    {
                        meta.Id = fileId;
                    }

                    var file = new FileResult
                    {
                        File = meta,
                        Stream = body
                    };

                    _documentService.SaveExists(file, user, device, doc);

                    // keepVersion runs a second SaveExists with both the metadata and the document
                    // pointing back at the original file id.
                    if (keepVersion)
                    {
                        meta.Id = fileId;
                        doc.FileId = fileId;
                        _documentService.SaveExists(file, user, device, doc);
                    }

                    // The returned model is built from doc after the SaveExists calls, so it shows
                    // any changes they made to it.
                    resp.Add(doc.Map());
                    return resp;
                }
            }
            catch (Exception e)
            {
                // Every failure is logged with the URL and then rethrown unchanged, keeping the
                // original exception type and stack.
                _localLogger.Error("Url:" + url + ";" + e.Message, e);
                throw;
            }
        }


        /// <summary>
        /// Creates a new, empty document with the given name in a directory and logs an AddDocument
        /// action.
        /// </summary>
        public List<DocumentDataModel> Create(CreateDocumentRequest request, User user)
        {
            if (!request.DirectoryId.HasValue)
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"DirectoryId can not be empty");
            }

            var name = request.Name;
            if (string.IsNullOrEmpty(name))
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"Name can not be empty");
            }

            var spilts = name.Split('.');
            if (name.Contains(".") && spilts.Length <= 1)
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"Name can not be empty");
            }

            var directoryId = request.DirectoryId.Value;
            var directory = _directoryService.GetDirectory(directoryId);
            // An unknown directory skips the type check and goes straight to the name and upload
            // steps.
            if (directory != null)
            {
                switch (directory.Type)
                {
                    case DirectoryType.Corporate:
                    case DirectoryType.Library:
                    case DirectoryType.Trash:
                    case DirectoryType.Temporary:
                        throw new ApiException(ApiStatusCode.BadRequest, $"Can not create file into directory type {directory.Type}");
                }
            }

            // Names must be unique per directory; a match gives Conflict instead of creating a
            // second document.
            var exists = _documentRepository.GetIdByName(directoryId, name);
            if (exists != null)
            {
                throw new ApiException(ApiStatusCode.Conflict, $"Document with name {name} already exists in directory {request.DirectoryId}");
            }

            // A missing MIME type is worked out from the file name through
            // FileMimeType.GetMimeType.
            if (string.IsNullOrEmpty(request.MimeType))
            {
                request.MimeType = FileMimeType.GetMimeType(name);
            }

            // The content stream comes from GetEmptyDocs and is disposed when creation ends.
            using (var stream = GetEmptyDocs(name))
            {
                stream.Position = 0;

                var modifier = FileAccessModifier.OnlyForMe;
                var file = new FileResult
                           {
                               File = new FileDataModel
                                      {
                                          OwnerId = user.Id,
                                          MimeType = request.MimeType,
                                          Size = stream.Length,
                                          Name = name,
                                          Description = name,
                                          AccessModifier = modifier
                                      },
                               Stream = stream
                           };

                var resp = new List<DocumentDataModel>();

                // The upload info carries only the directory, so RoleIds and UserIds passed to the
                // upload are null and no extra sharing is set.
                var info = new DocumentUploadInfo
                {
                    Directories = new[] { directoryId },
                };

                // SkipSaveAction keeps the upload from logging its own action, since an
                // AddDocument action with the directory name is saved right after.
                var doc = _documentService.Upload(new UploadDocumentRequest
                                                  {
                                                      File = file,
                                                      User = user,
                                                      DirectoryId = directoryId,
                                                      Result = resp,
                                                      Rules = CopyRules.None,
                                                      RoleIds = info?.RoleIds,
                                                      UserIds = info?.UserIds,
                                                      SkipSaveAction = true
                                                  });

                _actionService.Save(new List<UserActionData>
                                    {
                                        new UserActionData
                                        {
                                            UserId = user?.Id ?? -1,
                                            Type = UserActionType.AddDocument,
                                            Date = DateTime.UtcNow,
                                            Obj = new AddDocumentUserActionJson
                                                      {
                                                          Name = request.Name,
                                                          DirectoryId = request.DirectoryId,
                                                          DirectoryName = directory?.Name,
                                                          MimeType = request.MimeType,
                                                          Context = user?.ApiContext
                                                      },
                                            Description = $"Создание документа в директории {directoryId}"
                                        }
                                    });
                // resp is filled by the document service through the request's Result property,
                // not by the return value of Upload.
                return resp;
            }
        }

        /// <summary>
        /// The name argument is not used; every new document starts from an empty stream.
        /// </summary>
        private MemoryStream GetEmptyDocs(string name)
        {
            return new MemoryStream(new byte[0]);
        }

        /// <summary>
        /// Returns bytes of the sample template matching a MIME type, or an empty stream when none
        /// applies or the file is missing.
        /// </summary>
        private MemoryStream GetTemplateStream(string mimetype)
        {
            // Leading and trailing dots are trimmed, so ".docx" becomes the cache key "docx".
            var ext = FileMimeType.GetExtensionSafe(mimetype)?.Trim('.');
            string dstPath = string.Empty;
            if (ext != null)
            {
                var cache = _cache[ext];
                // Any cached array, even an empty one from a missing template, is returned without
                // touching the disk again.
                if (cache != null)
                {
                    return new MemoryStream(cache);
                }

                // Old and new Office extensions share one sample each, such as "doc" and "docx"
                // both using sample.docx.
                switch (ext)
                {
                    case "doc":
                    case "docx":
                        dstPath = Path.Combine(_directory, "sample.docx");
                        break;
                    case "ppt":
                    case "pptx":
                        dstPath = Path.Combine(_directory, "sample.pptx");
                        break;
                    case "xls":
                    case "xlsx":
                        dstPath = Path.Combine(_directory, "sample.xlsx");
                        break;
                    case "draw":
                    case ".draw":
                        dstPath = Path.Combine(_directory, "sample.draw");
                        break;
                }    
            }

            // dstPath stays empty for unknown extensions, and File.Exists returns false for an
            // empty path, so the result is an empty stream.
            byte[] bytes = Array.Empty<byte>();
            if (File.Exists(dstPath))
            {
                bytes = System.IO.File.ReadAllBytes(dstPath);
            }

            if (ext != null)
            {
                // The bytes are cached even when empty, with 600000 passed to SetValue, so later
                // requests for that extension hit the cache.
                _cache.SetValue(ext, bytes, 600000);
            }
            return new MemoryStream(bytes);
        }

        /// <summary>
        /// Maps the last dot-separated part of a name to an OpenXML MIME type; the old doc, ppt and
        /// xls extensions map to the same OpenXML types, and anything else gives an empty string.
        /// </summary>
        private static string GetMimeByExtension(string name)
        {
            var mime = string.Empty;
            var exts = name.Split('.');
            var last = exts?.LastOrDefault();
            if (last != null)
            {
                switch (last)
                {
                    case "doc":
                    case "docx":
                        mime = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                        break;
                    case "ppt":
                    case "pptx":
                        mime = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                        break;
                    case "xls":
                    case "xlsx":
                        mime = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                        break;
                }   
            }
            
            return mime;
        }

        /// <summary>
        /// Wraps a form file as a FileResult owned by the caller and runs the common upload path.
        /// </summary>
        public List<DocumentDataModel> Upload(IFormFile file, 
                                              User user, 
                                              DocumentUploadInfo docHeaderInfo)
        {
            var modifier = FileAccessModifier.OnlyForMe;
            var meta = GetFileResult(file, modifier, user);
            return Upload(meta, user, docHeaderInfo);
        }


        /// <summary>
        /// When the upload names a directory type, replaces the target directory list with the
        /// user's directory of that type.
        /// </summary>
        private void FillDirectoryByType(User user, DocumentUploadInfo docHeaderInfo)
        {
            if (user == null)
            {
                return;
            }

            if (docHeaderInfo.DirectoryType.HasValue)
            {
                // A null result leaves Directories as they were, so the later validation decides
                // what happens.
                var directory = _directoryService.GetDirectory(docHeaderInfo.DirectoryType.Value, user);
                if (directory != null)
                {
                    docHeaderInfo.Directories = new []{directory.Id};
                }
            }
        }

        /// <summary>
        /// Common upload path: checks quota or link rights, picks the target directory and stores
        /// the file as a document.
        /// </summary>
        public List<DocumentDataModel> Upload(FileResult file, User user, DocumentUploadInfo docHeaderInfo)
        {
            var result = new List<DocumentDataModel>();

            // Signed-in uploads without a link are limited by the user's quota; link uploads skip
            // the quota check.
            if (user != null && docHeaderInfo.AccessByLink == null)
            {
                var metric = _userQuotaService.GetUserMetrics(user.Id, user.CustomerId);
                // At 100 percent or more of the quota the upload is refused with
                // RequestedRangeNotSatisfiable before anything is stored.
                if (metric != null && metric.UsedPercentage() >= 100)
                {
                    throw new ApiException(ApiStatusCode.RequestedRangeNotSatisfiable, $"the user quota has been exhausted UsedMemory:{metric.Metrics.UsedMemory}");
                }
                FillDirectoryByType(user, docHeaderInfo);

                if (docHeaderInfo.AccessByLink != null && docHeaderInfo.Directories == null && docHeaderInfo.AccessByLink.EntityType == EntityTypes.Directory)
                {
                    docHeaderInfo.Directories = new [] {docHeaderInfo.AccessByLink.EntityId};
                }
            }
            else
            {
                // Anonymous callers can only upload through a share link.
                if (docHeaderInfo.AccessByLink == null)
                {
                    throw new ApiException(ApiStatusCode.NotAllow, "Does not have access");
                }

                // A link to a directory targets that directory when the caller named none.
                if (docHeaderInfo.Directories == null && docHeaderInfo.AccessByLink.EntityType == EntityTypes.Directory)
                {
                   docHeaderInfo.Directories = new[] { docHeaderInfo.AccessByLink.EntityId }; 
                }

                long? dirId = docHeaderInfo.Directories?.FirstOrDefault();
                if (!dirId.HasValue)
                {
                    throw new ApiException(ApiStatusCode.NotFound, "Directory not found " + docHeaderInfo.AccessByLink.Uid);
                }

                // The first listed directory must accept uploads under the link's rights, as
                // decided by CanUpload.
                if (!CanUpload(docHeaderInfo, dirId.Value))
                {
                    throw new ApiException(ApiStatusCode.NotAllow, "Can not access by link " + docHeaderInfo.AccessByLink.Uid);
                }
            }


            // The directory id returned by docHeaderInfo.Validate(1) is the one the document is
            // uploaded to.
            long dirToUpload = docHeaderInfo.Validate(1);

            if (!string.IsNullOrEmpty(docHeaderInfo.Name))
            {
                var name = docHeaderInfo.Name;
                // A whitespace-only name is ignored, so the uploaded file keeps its original name.
                if (!string.IsNullOrWhiteSpace(name))
                {
                    file.File.Name = name;
                }
            }

            // DocumentId is passed on so the upload can target an existing document; the results
            // are added to result by the document service.
            var doc = _documentService.Upload(new UploadDocumentRequest
                                              {
                                                  File = file,
                                                  User = user,
                                                  DirectoryId = dirToUpload,
                                                  Result = result,
                                                  DocumentId = docHeaderInfo.DocumentId,
                                                  Rules = CopyRules.None,
                                                  RoleIds = docHeaderInfo?.RoleIds,
                                                  UserIds = docHeaderInfo?.UserIds,
                                                  AccessByLink = docHeaderInfo.AccessByLink,
                                                  Device = docHeaderInfo.Device
                                              });
            // A MixedMemoryStream is disposed here once the upload is done; any other stream type
            // is left for the caller to dispose.
            if (file.Stream is MixedMemoryStream mms)
            {
                using (file.Stream) { }
            }

            
            return result;
        }

        /// <summary>
        /// Decides whether a share link lets files be uploaded into a directory: admin or at least
        /// Append access on the link, or an Append or Admin right the directory service grants
        /// through the link.
        /// </summary>
        private bool CanUpload(DocumentUploadInfo docHeaderInfo, long dirId)
        {
            if (docHeaderInfo.AccessByLink == null) { return false; }

            if (docHeaderInfo.AccessByLink.AccessType == AccessType.Admin) { return true; }

            // This relies on the order of AccessType values, treating every value from Append
            // upward as enough to upload.
            if (docHeaderInfo.AccessByLink.AccessType >= AccessType.Append) { return true; }

            if (_directoryService.HasRightToDirectory(docHeaderInfo.AccessByLink, dirId, AccessType.Append))
            {
                return true;
            }

            if (_directoryService.HasRightToDirectory(docHeaderInfo.AccessByLink, dirId, AccessType.Admin))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uploads several form files into one directory, checking the caller's Append right on it
        /// once before any file is stored.
        /// </summary>
        public List<DocumentDataModel> Upload(IFormFileCollection files, User user, DocumentUploadInfo docHeaderInfo)
        {
            var result = new List<DocumentDataModel>();
            var dirToUpload = DocumentUploadHelpers.Validate(files, docHeaderInfo);

            CheckAccessToDirectory(dirToUpload, AccessType.Append, user);

            foreach (var file in files)
            {
                // Each file runs the full single-file path, so quota and link checks repeat per
                // file and a failure stops the rest with earlier files already stored.
                result.AddRange(Upload(file, user, docHeaderInfo));
            }

            return result;
        }


        /// <summary>
        /// Loads a document and returns it if the link, ownership or any right of the user grants
        /// access; otherwise throws, so it never returns null.
        /// </summary>
        private DocumentInfo CheckAccessToFile(long id, User user, LinkItem link, AccessType type)
        {
            var doc = _documentRepository.GetShort(new List<long> { id }).FirstOrDefault();
            if (doc == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found");
            }

            // The requested access type only applies to the link check; a link that fails still
            // lets a passed user get in.
            if (link != null)
            {
                var hasRightByLink = _documentService.HasRightDocument(link, doc, type);
                if (hasRightByLink)
                {
                    return doc;
                }
            }

            if (user != null)
            {
                // Owners pass without a rights lookup.
                if (doc.OwnerId == user.Id)
                {
                    return doc;
                }
                // User rights are checked with AccessType.None, so any right at all on the
                // document is enough here.
                var userAccessRights = _documentService.HasRightsToDocuments(user, AccessType.None, new List<long> { id });
                var has = userAccessRights.FastAny();
                if (has)
                {
                    return doc;
                }
            }

            // Both a missing user and a user without rights end here with NotAllow.
            throw new ApiException(ApiStatusCode.NotAllow, $"Please check your access rights for directory");
        }

        /// <summary>
        /// Throws NotAllow unless the directory service grants the user the given access type on
        /// the directory.
        /// </summary>
        private void CheckAccessToDirectory(long directoryId, AccessType type, User user)
        {
            var has = _directoryService.HasRightsToDirectory(directoryId, user, type);
            if (!has)
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"Please check your access rights for directory");
            }
        }


        /// <summary>
        /// Builds the FileResult for a form file with a decoded name, owner -1 for anonymous
        /// callers and Normal status.
        /// </summary>
        private FileResult GetFileResult(IFormFile file, FileAccessModifier modifier, User user)
        {
            var name = WebUtility.HtmlDecode(file.FileName);
            var stream = new FileResult()
            {
                File = new FileDataModel()
                {
                    Name = name,
                    MimeType = file.ContentType,
                    OwnerId = user?.Id ?? -1,
                    Size = file.Length,
                    Description = name,
                    AccessModifier = modifier,
                    Status = FileStatus.Normal
                },
                Stream = file.OpenReadStream()
            };
            return stream;
        }
    }
}
