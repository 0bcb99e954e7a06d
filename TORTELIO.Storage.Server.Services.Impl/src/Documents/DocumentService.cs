/*
 * Manages stored documents and their directories on behalf of a user: every public operation first
 * checks rights, then changes records through the repositories, and logs the change as a user
 * action where it does so. Rights come from ownership, from a right stored on the document or
 * directory, or from a right on the containing directory; links are judged separately by
 * HasRightDocument. Uploading saves the content through the file service and either creates a
 * document or adds a version to an existing one; each save publishes indexing and metrics
 * messages. Deleting first moves items into the owner's trash root and removes them only from
 * there. Long work such as moving directories, clearing, converting and queued sharing is
 * published on the bus with a freshly saved UserTask whose id is returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Services.Documents;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Mappings;
using TORTELIO.Storage.Server.Services.Impl.UserActions;
using TORTELIO.Storage.Server.Services.UserActions;
using LinkItem = TORTELIO.Storage.Server.Contracts.Entities.LinkItem;
using UserTaskType = TORTELIO.Storage.Server.Contracts.Chat.Repositories.UserTaskType;

namespace TORTELIO.Storage.Server.Services.Impl.Documents
{
    /// <summary>
    /// Documents: a named entry in a directory whose content is the current one of its file
    /// versions. A user may do anything with the documents they own; others need a right on the
    /// document (stored under EntityTypes.File) or on its directory. Deleting moves a document or
    /// directory to its owner's trash (the GlobalTrash root); deleting from the trash removes it.
    /// Moves, clears, conversions and shares are queued for the processing host.
    /// </summary>
    public sealed class DocumentService : IDocumentService
    {
        /// <summary>
        /// Message-setting key whose non-empty value makes GetConvertedUri sign the conversion
        /// request with a token from the JWT manager.
        /// </summary>
        private const string DocumentServerSecretKey = "files.docservice.secret";

        private readonly IDocumentRepository _documentRepository;
        private readonly IDocumentDirectoryRepository _directoryRepository;
        private readonly IDirectoryHierarchyRepository _hierarchyRepository;
        private readonly IDirectoryService _directoryService;
        private readonly IFileService _fileService;
        private readonly IFileRepository _fileRepository;
        /// <summary>
        /// User rights are added through this service, while deleting and listing them goes
        /// straight to _userRightsRepository below.
        /// </summary>
        private readonly IAccessRightsService _accessRightsService;
        private readonly IUserAccessRightsRepository _userRightsRepository;
        private readonly IRoleAccessRightsRepository _roleRightsRepository;
        private readonly ILinkItemRepository _linkRepository;
        private readonly ISingleRmqBus _bus;
        private readonly ITaskRepository _taskRepository;
        private readonly IUserActionService _actionService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IJwtManager _jwtManager;

        public DocumentService(IDocumentRepository documentRepository,
            IDocumentDirectoryRepository directoryRepository,
            IDirectoryHierarchyRepository hierarchyRepository,
            IDirectoryService directoryService,
            IFileService fileService,
            IFileRepository fileRepository,
            IAccessRightsService accessRightsService,
            IUserAccessRightsRepository userRightsRepository,
            IRoleAccessRightsRepository roleRightsRepository,
            ILinkItemRepository linkRepository,
            ISingleRmqBus bus,
            ITaskRepository taskRepository,
            IUserActionService actionService,
            IMessageSettingsService messageSettingsService,
            IJwtManager jwtManager)
        {
            _documentRepository = documentRepository;
            _directoryRepository = directoryRepository;
            _hierarchyRepository = hierarchyRepository;
            _directoryService = directoryService;
            _fileService = fileService;
            _fileRepository = fileRepository;
            _accessRightsService = accessRightsService;
            _userRightsRepository = userRightsRepository;
            _roleRightsRepository = roleRightsRepository;
            _linkRepository = linkRepository;
            _bus = bus;
            _taskRepository = taskRepository;
            _actionService = actionService;
            _messageSettingsService = messageSettingsService;
            _jwtManager = jwtManager;
        }

        public long? GetIdByName(long directoryId, string fileName, User user)
        {
            // Read on the directory is required even to learn whether a name is taken there; a
            // refusal throws NotAllow rather than returning null.
            CheckDirectory(directoryId, user, AccessType.Read);
            return _documentRepository.GetIdByName(directoryId, fileName);
        }

        public bool IsExistsInDirectory(long directoryId, string name, User user)
        {
            CheckDirectory(directoryId, user, AccessType.Read);
            return _documentRepository.IsExistsInDirectory(directoryId, name);
        }

        /// <summary>
        /// Asks the document server (message setting documentServerUrl) to convert; returns the
        /// address of the result. The request is signed when files.docservice.secret is set.
        /// </summary>
        public string GetConvertedUri(ConvertFile body)
        {
            // TrimEnd removes a trailing slash from the configured base, so a base with or without
            // one gives a single slash before ConvertService.ashx.
            var url = _messageSettingsService.GetDefault(MessageKeys.DocumentServerUrl, MessageKeys.DocumentServerUrlDefault).TrimEnd('/') + "/ConvertService.ashx";
            if (!string.IsNullOrEmpty(_messageSettingsService.GetDefault(DocumentServerSecretKey, string.Empty)))
            {
                // The token is built from the body's own fields and then sent inside that same
                // body, so the server can compare the signed values with the request.
                body.Token = _jwtManager.Encode(JObject.FromObject(body).ToObject<Dictionary<string, object>>());
            }

            using (var client = new HttpClient())
            {
                // The call blocks on the HTTP task and on reading the reply; any response body
                // that is not a JSON object makes JObject.Parse throw.
                var response = client.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result;
                var result = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                var fileUrl = result.Value<string>("fileUrl");
                // A reply without fileUrl, for example one carrying only an error field, is turned
                // into MethodFailure with the full reply in the message.
                if (string.IsNullOrEmpty(fileUrl))
                {
                    throw new ApiException(ApiStatusCode.MethodFailure, $"Document server did not convert {body.Title}: {result.ToString(Formatting.None)}");
                }

                return fileUrl;
            }
        }

        /// <summary>
        /// The highest right the user holds on the document, Owner for its owner; null without one.
        /// </summary>
        public AccessType? GetMaxRightsDocuments(User user, long id, EntityTypes entityTypes)
        {
            var document = GetShort(id);
            if (document == null || user == null)
            {
                return null;
            }

            if (document.OwnerId == user.Id)
            {
                return AccessType.Owner;
            }

            // Ordered from highest to lowest, so the FirstOrDefault below yields the highest level
            // the directory grants.
            var levels = new[] { AccessType.Full, AccessType.Delete, AccessType.Write, AccessType.Review, AccessType.Comment, AccessType.Read };
            // The document's own right is stored under EntityTypes.File with the document id as
            // key; no entry leaves own null.
            AccessType? own = _accessRightsService.GetRights(new List<long> { id }, user, EntityTypes.File).TryGetValue(id, out var right) ? right.Type : null;
            // Each level costs one directory check until the first one that passes; when none
            // passes, inherited is null.
            AccessType? inherited = levels.Where(x => _directoryService.HasRightsToDirectory(document.DirectoryId, user, x)).Select(x => (AccessType?)x).FirstOrDefault();
            // The greater of the two by AccessType's numeric order wins, and either one alone is
            // returned when the other is null; both null gives null.
            return own == null || (inherited != null && inherited > own) ? inherited : own;
        }

        public DocumentInfo SaveDocument(FileEntity fileInfo, long directoryId, User user, Device device = null, long[] roleIds = null, long[] userIds = null)
        {
            // Without a user, for example when called from CopyDocuments, ownership comes from the
            // file record.
            var document = new DocumentInfo
            {
                FileId = fileInfo.Id,
                Name = fileInfo.Name,
                Description = fileInfo.Description,
                DirectoryId = directoryId,
                OwnerId = user?.Id ?? fileInfo.OwnerId,
                Date = DateTime.UtcNow
            };
            // Save must give the new document its id, because the next two calls and the share
            // below use document.Id.
            _documentRepository.Save(new List<DocumentInfo> { document });
            // Linking first and then making it current puts the file into the version list and
            // marks it as the current version.
            _documentRepository.LinkVersion(fileInfo.Id, document.Id);
            _documentRepository.ChangeVersion(fileInfo.Id, document.Id);
            if (roleIds.FastAny() || userIds.FastAny())
            {
                ShareEntity(new ShareEntityRequest
                {
                    Ids = new List<long> { document.Id },
                    UserIds = userIds?.ToList(),
                    RoleIds = roleIds?.ToList(),
                    Type = AccessType.Read,
                    EntityType = EntityTypes.Document,
                    User = user ?? new User { Id = document.OwnerId ?? 0 }
                });
            }

            Indexing(document);
            // Re-read so the caller gets the stored state rather than the local object.
            return GetShort(document.Id);
        }

        private void Indexing(DocumentInfo document)
        {
            // A document with no owner is indexed under user id 0.
            var userId = document.OwnerId ?? 0;
            _bus.Publish(new IndexingDocumentMessage { UserId = userId, DocumentId = document.Id });
            _bus.Publish(new CalcUserMetricsDocumentMessage { UserId = userId, DocumentId = document.Id });
        }

        /// <summary>
        /// Saves the file into the directory: as a new version of the document of the same name
        /// (or of DocumentId) unless the rule is Copy (a new name) or Skip (nothing saved).
        /// Without a link, the user needs Append on the directory.
        /// </summary>
        public DocumentInfo Upload(UploadDocumentRequest request)
        {
            var user = request.User;
            var meta = request.File.File;
            // A link request skips the Append check, since the link itself was judged elsewhere; a
            // signed-in user coming by link keeps their own ownership.
            if (request.AccessByLink == null)
            {
                CheckDirectory(request.DirectoryId, user, AccessType.Append);
            }
            else if (user == null)
            {
                // An anonymous upload by link is owned by the user who made the link.
                meta.OwnerId = request.AccessByLink.UserId;
            }

            // An explicit DocumentId wins over looking the name up in the target directory.
            var existingId = request.DocumentId ?? _documentRepository.GetIdByName(request.DirectoryId, meta.Name);
            var existing = existingId == null ? null : GetShort(existingId.Value);
            // Copy never overwrites: the file gets the first free copy name and takes the
            // new-document branch below.
            if (existing != null && request.Rules == CopyRules.Copy)
            {
                meta.Name = GetCopyName(meta.Name, request.DirectoryId);
                existing = null;
            }

            DocumentInfo document;
            if (existing == null)
            {
                // meta.Id is passed on, so a non-zero id makes SaveFile replace that file rather
                // than create one.
                var file = SaveFile(request.File, meta.AccessModifier, user, request.Device, request.DirectoryId);
                document = SaveDocument(file, request.DirectoryId, user, request.Device, request.RoleIds, request.UserIds);
            }
            else
            {
                // With Skip the existing document is returned unchanged, yet it still goes into
                // Result and the action log.
                if (request.Rules != CopyRules.Skip)
                {
                    SaveExists(request.File, user, request.Device, existing);
                }

                document = GetShort(existing.Id);
            }

            // Result is an optional collector filled by the caller, for example when uploading
            // several files in one request.
            request.Result?.Add(document.Map());
            if (!request.SkipSaveAction)
            {
                // The action is logged against the user, else the document owner, else -1.
                _actionService.LogUserActions(user?.Id ?? document.OwnerId ?? -1, UserActionType.UploadFile,
                    new UploadDocumentUserActionJson { Document = document, FileId = document.FileId, ExitstFileId = existing?.FileId, DirectoryId = request.DirectoryId, Context = user?.ApiContext },
                    $"Загрузка документа {document.Id}", EntityTypes.File);
            }

            return document;
        }

        public bool HasRightDocument(LinkItem contextLink, DocumentInfo doc, AccessType type)
        {
            // A link must grant the level asked for and must not have expired; a link with no
            // expiration date never expires.
            if (contextLink == null || doc == null || !contextLink.AccessType.HasRights(type)
                || (contextLink.ExpirationDate != null && contextLink.ExpirationDate < DateTime.UtcNow))
            {
                return false;
            }

            switch (contextLink.EntityType)
            {
                case EntityTypes.Document:
                case EntityTypes.DocumentVersion:
                case EntityTypes.File:
                case EntityTypes.OfflineDocument:
                    // A link on a document, version, file or offline copy covers only the document
                    // with exactly that id.
                    return contextLink.EntityId == doc.Id;
                default:
                    // Any other link type is taken as a directory link and is checked against the
                    // document's directory by the directory service.
                    return _directoryService.HasRightToDirectory(contextLink, doc.DirectoryId, type);
            }
        }

        /// <summary>
        /// The conversion runs on the processing host; returns the id of its task.
        /// </summary>
        public long Convert(DocumentInfo doc, string type, User user)
        {
            // The task record is saved before publishing, so its id exists for the message and for
            // the caller even if processing has not started.
            var task = NewTask(user, UserTaskType.ConvertDocument);
            _bus.Publish(new ConvertDocumentMessage { Type = type, DocumentId = doc.Id, Task = task });
            return task.Id;
        }

        private UserTask NewTask(User user, UserTaskType type)
        {
            // Without a user both the task's user and owner are -1.
            return _taskRepository.Save(new UserTask { Type = type, Status = UserTaskStatus.Start, UserId = user?.Id ?? -1, OwnerId = user?.Id ?? -1 });
        }

        /// <summary>
        /// A file model with an id keeps that file and gets the new content in its place.
        /// </summary>
        public FileEntity SaveFile(FileResult fileResult, FileAccessModifier modifier, User user, Device device, long? directoryId)
        {
            var meta = fileResult.File;
            var file = new FileEntity
            {
                Id = meta.Id,
                Name = meta.Name,
                MimeType = string.IsNullOrEmpty(meta.MimeType) ? meta.Name.GetMimeType() : meta.MimeType,
                Description = meta.Description ?? meta.Name,
                OwnerId = user?.Id ?? meta.OwnerId,
                AccessModifier = (int)modifier,
                Status = meta.Status,
                DirectoryId = directoryId
            };
            // An existing file keeps the directory it already has; when no record is found for the
            // id, the given directory is used.
            if (file.Id != 0)
            {
                file.DirectoryId = _fileRepository.Get(file.Id)?.DirectoryId ?? directoryId;
            }

            return _fileService.Save(file, fileResult.Stream);
        }

        /// <summary>
        /// Saves the file as the document's current version; the former ones stay its versions.
        /// </summary>
        public void SaveExists(FileResult fileResult, User user, Device device, DocumentInfo doc)
        {
            var file = SaveFile(fileResult, fileResult.File.AccessModifier, user, device, doc.DirectoryId);
            // A different id means the file service stored new content as a new file; the same id
            // means an existing file was overwritten in place and the version list needs no
            // change.
            if (file.Id != doc.FileId)
            {
                // The old current file is linked too, so it stays listed among the versions after
                // the new one becomes current.
                _documentRepository.LinkVersion(doc.FileId, doc.Id);
                _documentRepository.LinkVersion(file.Id, doc.Id);
                _documentRepository.ChangeVersion(file.Id, doc.Id);
                doc.FileId = file.Id;
            }

            // Indexing runs in both cases, because the content changed either way.
            Indexing(doc);
        }

        public List<DocumentInfo> GetDocuments(List<long> ids)
        {
            return _documentRepository.GetShort(ids);
        }

        /// <summary>
        /// Copies the documents of the directory into another; a name that is there already is
        /// skipped (Skip), copied under a new name (Copy) or saved as a new version of it.
        /// </summary>
        public void CopyDocuments(DocumentDirectory fromDirectory, long toDirectoryId, CopyRules rules)
        {
            // Copies are owned by the target directory's owner; if that directory is not found,
            // each file keeps its own owner.
            var ownerId = _directoryRepository.Get(new List<long> { toDirectoryId }).FirstOrDefault()?.OwnerId;
            foreach (var document in _documentRepository.GetShort(fromDirectory.Id))
            {
                var existingId = _documentRepository.GetIdByName(toDirectoryId, document.Name);
                // With Skip and the name taken, the content is never loaded; a document whose
                // content has no stream is passed over as well.
                var content = existingId != null && rules == CopyRules.Skip ? null : _fileService.Get(document);
                if (content?.Stream == null)
                {
                    continue;
                }

                // The using disposes the content stream after each document, including on the
                // continue below.
                using (content.Stream)
                {
                    // A zero id makes SaveFile store a new file rather than overwrite the source
                    // document's file.
                    content.File.Id = 0;
                    content.File.Name = document.Name;
                    content.File.OwnerId = ownerId ?? content.File.OwnerId;
                    // With None or Overwrite and the name taken, the copy becomes a new version of
                    // the document already in the target.
                    if (existingId != null && rules != CopyRules.Copy)
                    {
                        SaveExists(content, null, null, GetShort(existingId.Value));
                        continue;
                    }

                    // Reached when the name is free or the rule is Copy; for a free name
                    // GetCopyName returns the name unchanged.
                    content.File.Name = GetCopyName(document.Name, toDirectoryId);
                    SaveDocument(SaveFile(content, content.File.AccessModifier, null, null, toDirectoryId), toDirectoryId, null);
                }
            }
        }

        /// <summary>
        /// A copy of the directory under the parent, or the directory of that name there: kept
        /// (Overwrite, None), left out (Skip: null) or joined by a copy under a new name (Copy).
        /// </summary>
        public DocumentDirectory GetOrAdd(long parentId, DocumentDirectory directory, CopyRules rule)
        {
            var name = directory.Name;
            // The lookup is by name under the parent only, so any directory of that name counts as
            // existing.
            var existing = _directoryRepository.GetExists(parentId, name, null);
            if (existing != null)
            {
                if (rule == CopyRules.Skip)
                {
                    return null;
                }

                if (rule != CopyRules.Copy)
                {
                    return existing;
                }

                // Only Copy reaches here with a name clash; the repository supplies a name not yet
                // used under the parent.
                name = _directoryRepository.GetCopyName(parentId, name);
            }

            // The clone drops its hash, pattern, trash origin and deleted flag, so it becomes an
            // ordinary live directory under the new parent.
            var copy = directory.Clone();
            copy.Name = name;
            copy.Hash = null;
            copy.ParentId = parentId;
            copy.SourceParentId = null;
            copy.PatternId = null;
            copy.IsDeleted = false;
            _directoryRepository.Save(new List<DocumentDirectory> { copy });
            // Save has assigned copy.Id by now; the hierarchy entry is what later parent and child
            // lookups read.
            _directoryService.AddHierarchy(parentId, copy.Id);
            return copy;
        }

        public bool CheckConflictDocument(long[] ids, User user, long? toDirectoryId)
        {
            // Without a target directory there is never a conflict; otherwise one clashing name is
            // enough for true.
            return toDirectoryId != null && _documentRepository.GetShort(ids.ToList())
                .Any(x => _documentRepository.IsExistsInDirectory(toDirectoryId.Value, x.Name));
        }

        /// <summary>
        /// Emptying runs on the processing host; returns the id of its task.
        /// </summary>
        public long ClearDirectory(long[] directoryIds, User user)
        {
            // Every id is checked before anything is queued, so one refusal throws and no task is
            // created.
            foreach (var id in directoryIds)
            {
                CheckDirectory(id, user, AccessType.Delete);
            }

            var task = NewTask(user, UserTaskType.DeleteDirectory);
            _bus.Publish(new ClearDirectoryMessage { DirectoryIds = directoryIds, User = user, Task = task, Context = user?.ApiContext });
            return task.Id;
        }

        /// <summary>
        /// Removes the directory's documents and sub-directories for good.
        /// </summary>
        public void ClearDirectory(long? id, User user)
        {
            // A null id is a no-op; nothing is checked or removed.
            if (id == null)
            {
                return;
            }

            CheckDirectory(id.Value, user, AccessType.Delete);
            // Documents directly in the directory are removed for good first, then each child
            // directory with all it holds; the directory itself stays.
            foreach (var document in _documentRepository.GetShort(id.Value))
            {
                DeleteDocumentFull(document);
            }

            foreach (var child in GetChildren(id.Value))
            {
                Remove(child);
            }
        }

        /// <summary>
        /// "name.ext", or the first free "name(1).ext", "name(2).ext" ... in the directory.
        /// </summary>
        public string GetCopyName(string fileName, long directoryId)
        {
            var name = fileName;
            // Only the last extension counts: for "archive.tar.gz", extension is ".gz" and stem
            // "archive.tar", so a clash gives "archive.tar(1).gz"; "notes" gives "notes(1)".
            var extension = Path.GetExtension(fileName);
            var stem = fileName.Substring(0, fileName.Length - extension.Length);
            // The original name is tested first, then "(1)", "(2)" and so on, up to suffix 199.
            for (var i = 1; i < 200 && _documentRepository.IsExistsInDirectory(directoryId, name); i++)
            {
                name = $"{stem}({i}){extension}";
            }

            return name;
        }

        /// <summary>
        /// Document ids of the list the user may use at the given level, in the list's order.
        /// </summary>
        public List<long> HasRightsToDocuments(User user, AccessType type, List<long> ids)
        {
            // A null user or an empty or null list yields an empty list, never null.
            if (user == null || !ids.FastAny())
            {
                return new List<long>(0);
            }

            var rights = _accessRightsService.GetRights(ids.Distinct().ToList(), user, EntityTypes.File);
            // Caches the directory check per DirectoryId, so documents sharing a directory cost
            // one directory lookup.
            var directories = new Dictionary<long, bool>();
            // A document passes by ownership, by its own right reaching the level, or by a right
            // on its directory; the last is stored in the cache as it is evaluated.
            var allowed = _documentRepository.GetShort(ids.Distinct().ToList()).Where(x => x.OwnerId == user.Id
                || (rights.TryGetValue(x.Id, out var right) && right.Type.HasRights(type))
                || (directories.TryGetValue(x.DirectoryId, out var has) ? has : directories[x.DirectoryId] = _directoryService.HasRightsToDirectory(x.DirectoryId, user, type)))
                .Select(x => x.Id).ToList();
            // Keeps the caller's order and duplicates and drops ids without a document; for ids
            // [5,3,5] with 3 and 5 allowed the result is [5,3,5], so callers can compare counts
            // with their input.
            return ids.Where(allowed.Contains).ToList();
        }

        public List<DocumentVersion> GetVersions(long id, User user)
        {
            CheckDocument(id, user, AccessType.Read);
            return _documentRepository.GetVersions(id);
        }

        public DocumentDataModel ChangeType(long id, DocumentType type, User user)
        {
            // CheckDocument throws NotFound or NotAllow before the type is written.
            CheckDocument(id, user, AccessType.Write);
            _documentRepository.ChangeType(id, type);
            return GetShort(id).Map();
        }

        /// <summary>
        /// Makes one of the document's versions its current one.
        /// </summary>
        public DocumentDataModel ChangeVersion(long id, long fileId, User user)
        {
            CheckDocument(id, user, AccessType.Write);
            // Only a file already listed among the document's versions can become current; any
            // other id is NotFound.
            if (_documentRepository.GetVersions(id).All(x => x.FileId != fileId))
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Version {fileId} not found in document {id}");
            }

            _documentRepository.ChangeVersion(fileId, id);
            return GetShort(id).Map();
        }

        public List<DocumentDirectoryDataModel> GetSubDirectory(DocumentDirectoryRequest request)
        {
            // A missing id is read as 0 and passed as is to the rights check and the child lookup.
            var id = request.Id ?? 0;
            CheckDirectory(id, request.User, AccessType.Read);
            return GetChildren(id).Select(x => x.Map(request.User)).ToList();
        }

        public DocumentDataModel RenameDocument(long id, string name, User user)
        {
            var document = CheckDocument(id, user, AccessType.Write);
            // Whitespace-only names are refused like empty ones.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Name can not be empty");
            }

            // Renaming to the current name is allowed; only another document of that name in the
            // directory is a conflict.
            if (name != document.Name && _documentRepository.IsExistsInDirectory(document.DirectoryId, name))
            {
                throw new ApiException(ApiStatusCode.Conflict, $"Document with name {name} already exists in directory {document.DirectoryId}");
            }

            document.Name = name;
            // The hash is reset on every rename and move in this class.
            document.Hash = null;
            _documentRepository.Save(new List<DocumentInfo> { document });
            return document.Map();
        }

        /// <summary>
        /// By ids (those the user may read when NeedCheckRights), else the documents of the
        /// directory (none without one); a processing action reads any directory.
        /// </summary>
        public List<DocumentDataModel> GetDocuments(DocumentRequest request)
        {
            List<DocumentInfo> documents;
            if (request.Ids.FastAny())
            {
                // For a signed-in user the repository returns only the listed documents that user
                // reads; without a user, all listed documents are returned.
                documents = request.User == null ? _documentRepository.GetShort(request.Ids) : _documentRepository.GetUserReads(request.User.Id, request.Ids);
                if (request.NeedCheckRights)
                {
                    // Filters again by the full rules of HasRightsToDocuments; with a null user
                    // that yields none, so everything is dropped.
                    var allowed = HasRightsToDocuments(request.User, AccessType.Read, request.Ids);
                    documents = documents.Where(x => allowed.Contains(x.Id)).ToList();
                }
            }
            else if (request.DirectoryId == null)
            {
                // Neither ids nor a directory returns an empty list rather than throwing.
                documents = new List<DocumentInfo>(0);
            }
            else
            {
                // Processing actions read without a check, so the user may be null for them.
                if (!request.IsProcessingAction)
                {
                    CheckDirectory(request.DirectoryId.Value, request.User, AccessType.Read);
                }

                documents = _documentRepository.Get(new GetDocument
                {
                    DirectoryId = request.DirectoryId,
                    Like = request.Like,
                    Offset = request.Offset,
                    Size = request.Size,
                    SortField = request.SortField,
                    SortOrder = request.SortOrder
                });
            }

            return documents.Select(x => x.Map()).ToList();
        }

        /// <summary>
        /// Documents the user may see whose name or description holds Like.
        /// </summary>
        public List<DocumentDataModel> SearchDocuments(DocumentRequest request)
        {
            // No rights check is made here; the user is handed to the repository query as its
            // filter.
            return _documentRepository.Get(new GetDocument
            {
                User = request.User,
                Like = request.Like,
                DirectoryId = request.DirectoryId,
                Offset = request.Offset,
                Size = request.Size
            }).Select(x => x.Map()).ToList();
        }

        /// <summary>
        /// The processing host moves them; returns the id of its task.
        /// </summary>
        public long MoveDirectory(List<long> ids, long toDirectoryId, User user, CopyRules rule)
        {
            // Append on the target and Delete plus non-root on every source (in GetDirectories)
            // are all checked before anything is queued.
            CheckDirectory(toDirectoryId, user, AccessType.Append);
            foreach (var directory in GetDirectories(ids, user))
            {
                // True when the target is the directory itself or lies anywhere below it, either
                // of which would put the directory inside itself.
                if (IsBelow(toDirectoryId, directory.Id))
                {
                    throw new ApiException(ApiStatusCode.BadRequest, $"Can not move directory {directory.Id} into itself");
                }
            }

            var task = NewTask(user, UserTaskType.MoveDirectory);
            _bus.Publish(new MoveDirectoryMessage { Items = ids, ToDirectoryId = toDirectoryId, Task = task, User = user, Rule = rule, Context = user?.ApiContext });
            return task.Id;
        }

        public bool CheckDirectoryConflict(List<long> ids, long toDirectoryId, User user)
        {
            // True when any of the directories has a name already used directly under the target.
            return _directoryRepository.Get(ids).Any(x => _directoryRepository.GetExists(toDirectoryId, x.Name, null) != null);
        }

        /// <summary>
        /// Moves the directories to their owners' trash, or removes those already in it; returns
        /// how many.
        /// </summary>
        public long DeleteDirectory(long[] directoryId, User user)
        {
            // GetDirectories throws before the loop on any root or refused directory, so either
            // all are handled or none.
            var directories = GetDirectories(directoryId.ToList(), user);
            foreach (var directory in directories)
            {
                var trash = GetTrash(directory.OwnerId, user);
                // ParentId is non-null here because GetDirectories refuses roots; a directory
                // whose parent is the trash or below it is removed for good, as is one whose owner
                // has no trash.
                if (trash == null || IsBelow(directory.ParentId.Value, trash.Id))
                {
                    Remove(directory);
                }
                else
                {
                    // SourceParentId remembers the origin so RestoreDirectory can put the
                    // directory back.
                    directory.SourceParentId = directory.ParentId;
                    // Two deleted directories of the same name both fit in the trash: the second
                    // gets a copy name.
                    directory.Name = _directoryRepository.GetCopyName(trash.Id, directory.Name);
                    _directoryService.ChangeParent(directory, trash.Id);
                }

                _actionService.LogUserActions(user.Id, UserActionType.DeleteDirectory, new DeleteDirectoryUserActionJson { Directory = directory, Context = user.ApiContext },
                    $"Удаление директории {directory.Id}", EntityTypes.Directory);
            }

            return directories.Count;
        }

        public bool DeleteDirectory(DocumentDirectory directory, User user, bool isFullDelete)
        {
            if (!isFullDelete)
            {
                return DeleteDirectory(new[] { directory.Id }, user) > 0;
            }

            // Full deletion checks only Delete on this directory, then removes it and everything
            // below.
            CheckDirectory(directory.Id, user, AccessType.Delete);
            Remove(directory);
            return true;
        }

        /// <summary>
        /// Puts the directories back where they were deleted from, or into toDirectoryId; a name
        /// taken there gets a copy name. Returns how many.
        /// </summary>
        public long RestoreDirectory(long[] ids, User user, long? toDirectoryId, CopyRules rules)
        {
            if (toDirectoryId != null)
            {
                CheckDirectory(toDirectoryId.Value, user, AccessType.Append);
            }

            var directories = GetDirectories(ids.ToList(), user);
            foreach (var directory in directories)
            {
                // An explicit target wins; otherwise the directory returns to where it was deleted
                // from.
                var target = toDirectoryId ?? directory.SourceParentId;
                // A target no longer found falls back to the user's documents root; without one
                // the restore throws NotFound and directories handled before it stay restored.
                if (target == null || !_directoryRepository.Get(new List<long> { target.Value }).Any())
                {
                    target = _directoryService.GetFolderByType(user, DirectoryType.MyDocuments)?.Id
                             ?? throw new ApiException(ApiStatusCode.NotFound, "Directory to restore to not found");
                }

                // Clearing SourceParentId marks the directory as no longer coming from the trash.
                directory.SourceParentId = null;
                // The copy name is checked against the target, so a restored directory never
                // replaces one of the same name.
                directory.Name = _directoryRepository.GetCopyName(target.Value, directory.Name);
                _directoryService.ChangeParent(directory, target.Value);
                _actionService.LogUserActions(user.Id, UserActionType.RestoreDirectory, new RestoreDirectoryUserActionJson { Directory = directory, Context = user.ApiContext },
                    $"Восстановление директории {directory.Id}", EntityTypes.Directory);
            }

            return directories.Count;
        }

        /// <summary>
        /// Moves the documents to their owners' trash; removes them when remove is set or when
        /// they are in the trash already.
        /// </summary>
        public bool DeleteDocument(long[] ids, User user, bool remove = false)
        {
            // Delete is required on every document before any is touched; ids with no document are
            // left out, not refused.
            foreach (var document in GetDocuments(ids, user, AccessType.Delete))
            {
                var trash = GetTrash(document.OwnerId, user);
                // A document already in the trash, or anywhere below it, is removed for good on a
                // second delete.
                if (remove || trash == null || IsBelow(document.DirectoryId, trash.Id))
                {
                    DeleteDocumentFull(document);
                }
                else
                {
                    // In the trash the document keeps its record and versions; only its directory
                    // and, on a clash, its name change.
                    MoveTo(document, trash.Id);
                }

                _actionService.LogUserActions(user.Id, UserActionType.DeleteDocument,
                    new DeleteDocumentUserActionJson { Id = document.Id, FileId = document.FileId, Name = document.Name, DirectoryId = document.DirectoryId, OwnerId = document.OwnerId, Context = user.ApiContext },
                    $"Удаление документа {document.Id}", EntityTypes.File);
            }

            return true;
        }

        public bool MoveDocument(long[] ids, User user, long? toDirectoryId)
        {
            if (toDirectoryId == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Directory to move to can not be empty");
            }

            // Append is needed on the target and Write on each document moved.
            CheckDirectory(toDirectoryId.Value, user, AccessType.Append);
            foreach (var document in GetDocuments(ids, user, AccessType.Write))
            {
                // Name and directory are taken before MoveTo changes them, so the log records both
                // the old and the new place.
                var name = document.Name;
                var from = document.DirectoryId;
                MoveTo(document, toDirectoryId.Value);
                _actionService.LogUserActions(user.Id, UserActionType.MoveDocument,
                    new MoveDocumentUserActionJson { Document = document, OriginDocumentName = name, OldDirectory = new DocumentDirectory { Id = from }, NewDirectory = new DocumentDirectory { Id = toDirectoryId.Value }, Context = user.ApiContext },
                    $"Перемещение документа {document.Id}", EntityTypes.File);
            }

            return true;
        }

        /// <summary>
        /// Puts the documents into toDirectoryId, or into the user's documents root.
        /// </summary>
        public bool RestoreDocument(long[] ids, User user, long? toDirectoryId)
        {
            if (toDirectoryId != null)
            {
                CheckDirectory(toDirectoryId.Value, user, AccessType.Append);
            }

            // Documents keep no record of where they were deleted from, so they go to the given
            // directory or else the user's documents root.
            var target = toDirectoryId ?? _directoryService.GetFolderByType(user, DirectoryType.MyDocuments)?.Id
                         ?? throw new ApiException(ApiStatusCode.NotFound, "Directory to restore to not found");
            foreach (var document in GetDocuments(ids, user, AccessType.Write))
            {
                MoveTo(document, target);
            }

            return true;
        }

        private void MoveTo(DocumentInfo document, long directoryId)
        {
            // The copy name is chosen before the directory changes, so moving a document into the
            // directory it is already in finds its own name taken and gives it a copy name.
            document.Name = GetCopyName(document.Name, directoryId);
            document.DirectoryId = directoryId;
            document.Hash = null;
            _documentRepository.Save(new List<DocumentInfo> { document });
        }

        /// <summary>
        /// Checks the rights as ShareEntity does, then queues the share for the processing host.
        /// </summary>
        public void ShareEntityQueue(ShareEntityRequest request)
        {
            // Run only for its checks: bad input or a missing Rule right throws here, before
            // anything is queued; the ids it returns are not used.
            GetSharedIds(request);
            // Both directory types go to the folder queue and all other types to the file queue.
            if (GetRightsType(request.EntityType) == EntityTypes.Directory)
            {
                _bus.Publish(new ShareFolderMessage { Request = request });
            }
            else
            {
                _bus.Publish(new ShareFileMessage { Request = request });
            }
        }

        /// <summary>
        /// Gives the users and roles the right on the documents or directories (and, when
        /// Recursive, on the directories below); the sharing user needs the Rule right on them.
        /// </summary>
        public void ShareEntity(ShareEntityRequest request)
        {
            var type = GetRightsType(request.EntityType);
            var ids = GetSharedIds(request);
            if (request.UserIds.FastAny())
            {
                // ids are distinct and, for Recursive directory shares, already include the
                // directories below.
                _accessRightsService.AddUsers(ids, request.UserIds, type, request.Type, request.User.Id);
            }

            if (request.RoleIds.FastAny())
            {
                // One role right per distinct role and id: 2 roles on 3 ids save 6 rows, each
                // recorded as given by the sharing user.
                _roleRightsRepository.Save(request.RoleIds.Distinct().SelectMany(role => ids.Select(id => new RoleAccessRight
                {
                    PrincipalId = role, EntityId = id, EntityType = (int)type, Type = request.Type, OwnerId = request.User.Id
                })).ToList());
            }

            if (type == EntityTypes.Directory)
            {
                // Directories receiving a right are flagged; UnShareEntity removes the flag once
                // no right is left.
                _directoryRepository.MarkAsHasHasRights(ids);
            }

            if (request.Notify)
            {
                // The notification names only the first requested entity, even when several are
                // shared.
                var name = type == EntityTypes.Directory ? _directoryRepository.Get(request.Ids).FirstOrDefault()?.Name : GetShort(request.Ids.First())?.Name;
                _bus.Publish(new ShareEntityMessage { Request = request, Name = name });
            }
        }

        /// <summary>
        /// Takes the right from the users and roles of the request.
        /// </summary>
        public void UnShareEntity(ShareEntityRequest request)
        {
            var type = GetRightsType(request.EntityType);
            var ids = GetSharedIds(request);
            // Rights are removed only for the listed users and roles; others keep theirs.
            foreach (var id in ids)
            {
                if (request.UserIds.FastAny())
                {
                    _userRightsRepository.Delete(type, id, request.UserIds);
                }

                if (request.RoleIds.FastAny())
                {
                    _roleRightsRepository.Delete(type, id, request.RoleIds);
                }
            }

            if (type == EntityTypes.Directory)
            {
                // The flag is removed only from directories with no user right and no role right
                // left at all.
                _directoryRepository.UnMarkAsHasHasRights(ids.Where(x => !_userRightsRepository.Get(type, x).Any() && !_roleRightsRepository.Get(type, x).Any()).ToList());
            }
        }

        private static EntityTypes GetRightsType(EntityTypes type)
        {
            // Directory-like types map to Directory; every other type, Document included, is
            // stored as File.
            return type == EntityTypes.Directory || type == EntityTypes.FolderTree_Document ? EntityTypes.Directory : EntityTypes.File;
        }

        /// <summary>
        /// The ids of the request, with the directories below them when Recursive; refused unless
        /// the user holds the Rule right on every one.
        /// </summary>
        private List<long> GetSharedIds(ShareEntityRequest request)
        {
            // An empty or null id list, or a missing user, is BadRequest.
            if (!request.Ids.FastAny() || request.User == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Ids and user can not be empty");
            }

            if (GetRightsType(request.EntityType) == EntityTypes.File)
            {
                // HasRightsToDocuments keeps duplicates and drops missing documents, so an unknown
                // id or a missing Rule right makes the counts differ and refuses the whole share.
                if (HasRightsToDocuments(request.User, AccessType.Rule, request.Ids).Count != request.Ids.Count)
                {
                    throw new ApiException(ApiStatusCode.NotAllow, $"User {request.User.Id} can not share documents {string.Join(",", request.Ids)}");
                }

                return request.Ids.Distinct().ToList();
            }

            // Each requested directory needs Rule; directories added below them by Recursive are
            // not checked separately.
            foreach (var id in request.Ids)
            {
                CheckDirectory(id, request.User, AccessType.Rule);
            }

            // Recursive adds every directory below the requested ones from the hierarchy
            // repository; duplicates are removed.
            return request.Recursive ? request.Ids.Concat(_hierarchyRepository.GetChildren(request.Ids)).Distinct().ToList() : request.Ids.Distinct().ToList();
        }

        /// <summary>
        /// What the user shared: the rights given on their documents, and their links.
        /// </summary>
        public AccessRightResponse GetShares(User user)
        {
            // Document rights are stored as File while links on them are stored as Document, hence
            // the two types.
            return GetShares(user, EntityTypes.File, EntityTypes.Document);
        }

        public AccessRightResponse GetDirectoryShares(User user)
        {
            return GetShares(user, EntityTypes.Directory, EntityTypes.Directory);
        }

        private AccessRightResponse GetShares(User user, EntityTypes type, EntityTypes linkType)
        {
            // Lists rights and links the user gave out, not those given to them.
            return new AccessRightResponse
            {
                OwnerId = user.Id,
                UserAccessRights = _userRightsRepository.GetByOwner(user.Id, type),
                RoleAccessRights = _roleRightsRepository.GetByOwner(user.Id, type),
                SharedLinks = _linkRepository.GetLinks(user.Id, linkType).Select(x => x.Map()).ToList()
            };
        }

        /// <summary>
        /// Saves the records of stored files into the directory and gives the request's users and
        /// roles its right on them.
        /// </summary>
        public List<DocumentInfo> Save(SaveDocumentInfoRequest request)
        {
            foreach (var document in request.Documents)
            {
                // A request directory moves every document there; without one each keeps its own
                // DirectoryId.
                document.DirectoryId = request.Directory?.Id ?? document.DirectoryId;
                // An owner already set on a document is kept.
                document.OwnerId = document.OwnerId ?? request.User?.Id;
            }

            _documentRepository.Save(request.Documents);
            foreach (var document in request.Documents)
            {
                // Needs the ids assigned by Save above; each file becomes a listed version of its
                // document.
                _documentRepository.LinkVersion(document.FileId, document.Id);
                Indexing(document);
            }

            if (request.UserIds.FastAny() || request.RoleIds.FastAny())
            {
                // Sharing needs request.User, since GetSharedIds refuses a null one, and gives the
                // documents the request's access type.
                ShareEntity(new ShareEntityRequest
                {
                    Ids = request.Documents.Select(x => x.Id).ToList(),
                    UserIds = request.UserIds,
                    RoleIds = request.RoleIds,
                    Type = request.AccessType,
                    EntityType = EntityTypes.Document,
                    User = request.User,
                    Notify = request.Notify
                });
            }

            return request.Documents;
        }

        /// <summary>
        /// Queues the action for the processing host, which mails the users and saves their tasks.
        /// </summary>
        public List<UserTask> SaveAction(DocumentServerActionRequest request)
        {
            // The user needs Read on the document; the request object itself is then published as
            // is.
            CheckDocument(request.DocumentId, request.User, AccessType.Read);
            _bus.Publish(request);
            // The tasks are created by the processing host, so nothing is returned here.
            return new List<UserTask>(0);
        }

        /// <summary>
        /// Removes everything in the deleted user's directories.
        /// </summary>
        public bool DeleteAllDirectories(User user, User deleteUser)
        {
            // The second argument is passed as false to the directory service; each root is
            // removed with everything below it, without any rights check here.
            foreach (var root in _directoryService.GetRootDirectories(deleteUser, false).Values)
            {
                Remove(root);
            }

            return true;
        }

        /// <summary>
        /// Removes the directory with all below it, their documents, rights and links for good.
        /// Roots made from a directory pattern stay, empty.
        /// </summary>
        private void Remove(DocumentDirectory directory)
        {
            // Depth first: children are removed before their parent, so every directory below is
            // handled before its own record goes.
            foreach (var child in GetChildren(directory.Id))
            {
                Remove(child);
            }

            foreach (var document in _documentRepository.GetShort(directory.Id))
            {
                DeleteDocumentFull(document);
            }

            // Rights and links on the directory go with it, so none point to a removed id.
            _accessRightsService.DeleteEntityAccessRights(EntityTypes.Directory, new[] { directory.Id });
            _linkRepository.DeleteLink(new[] { directory.Id }, EntityTypes.Directory);
            _hierarchyRepository.Remove(directory.Id);
            _directoryRepository.Delete(directory.Id, directory.OwnerId ?? 0);
        }

        /// <summary>
        /// Removes the document with every file it used and every right and link on it.
        /// </summary>
        private void DeleteDocumentFull(DocumentInfo document)
        {
            // Collects all version files plus the current, offline and preview files; missing ones
            // become 0 and are filtered out, and Distinct drops the current file appearing twice.
            var fileIds = _fileRepository.GetByDocument(document.Id).Select(x => x.Id)
                .Concat(new[] { document.FileId, document.OfflineFileId ?? 0, document.PreviewFileId ?? 0 })
                .Where(x => x > 0).Distinct().ToList();
            // The document record is deleted before its files.
            _documentRepository.Delete(document.Id);
            _fileService.Delete(fileIds, true);
            _accessRightsService.DeleteEntityAccessRights(EntityTypes.File, new[] { document.Id });
            _linkRepository.DeleteLink(new[] { document.Id }, EntityTypes.Document);
        }

        private List<DocumentDirectory> GetChildren(long id)
        {
            return _directoryRepository.Get(new GetDocumentDirectory { Ids = new[] { id }, OnlyChildren = true });
        }

        private DocumentDirectory GetTrash(long? ownerId, User user)
        {
            // For a directory or document owned by someone else, the trash looked up is that
            // owner's, in the acting user's customer.
            var owner = ownerId == null || ownerId == user.Id ? user : new User { Id = ownerId.Value, CustomerId = user.CustomerId };
            return _directoryService.GetFolderByType(owner, DirectoryType.GlobalTrash);
        }

        private bool IsBelow(long directoryId, long ancestorId)
        {
            // A directory counts as below itself, for example IsBelow(7, 7) is true.
            return directoryId == ancestorId || _hierarchyRepository.GetParents(directoryId).Contains(ancestorId);
        }

        private DocumentInfo GetShort(long id)
        {
            return _documentRepository.GetShort(new List<long> { id }).FirstOrDefault();
        }

        private void CheckDirectory(long id, User user, AccessType type)
        {
            if (!_directoryService.HasRightsToDirectory(id, user, type))
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"Please check your access rights for directory {id}");
            }
        }

        private DocumentInfo CheckDocument(long id, User user, AccessType type)
        {
            // A missing document is NotFound before any rights are considered.
            var document = GetShort(id) ?? throw new ApiException(ApiStatusCode.NotFound, $"Document not found {id}");
            // The single-id list keeps the full ownership, own-right and directory-right rules.
            if (!HasRightsToDocuments(user, type, new List<long> { id }).Any())
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"Please check your access rights for document {id}");
            }

            return document;
        }

        /// <summary>
        /// The documents of the ids, refused unless the user holds the right on every one.
        /// </summary>
        private List<DocumentInfo> GetDocuments(long[] ids, User user, AccessType type)
        {
            var documents = _documentRepository.GetShort(ids.ToList());
            // The count is compared with found documents, not with ids, so ids without a document
            // are left out rather than refused.
            if (HasRightsToDocuments(user, type, documents.Select(x => x.Id).ToList()).Count != documents.Count)
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"Please check your access rights for documents {string.Join(",", ids)}");
            }

            return documents;
        }

        /// <summary>
        /// The directories of the ids, refused for a root or without the Delete right.
        /// </summary>
        private List<DocumentDirectory> GetDirectories(List<long> ids, User user)
        {
            var directories = _directoryRepository.Get(ids);
            foreach (var directory in directories)
            {
                // Roots are refused first, then each remaining directory needs Delete; the first
                // failure stops the whole call.
                if (directory.ParentId == null)
                {
                    throw new ApiException(ApiStatusCode.NotAllow, $"Root directory {directory.Id} can not be moved or deleted");
                }

                CheckDirectory(directory.Id, user, AccessType.Delete);
            }

            return directories;
        }
    }
}
