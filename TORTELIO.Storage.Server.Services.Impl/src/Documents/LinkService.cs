/*
 * Creates, resolves and describes share links. A uid is first looked up as given; if that fails, a
 * trailing "_number" is split off as a version. Expired links are treated as absent. CreateLink
 * checks rights through the document or directory service, fixes the owner, hashes any password,
 * saves the link and logs the action. GetMapLink then builds the public and internal URLs,
 * including an encrypted access token that GetEncryptAccessInfo can later decode. GetEditResponse
 * fills in whatever a GetPayloadRequest is missing, has the JWT manager sign it, and returns the
 * editor configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Impl.Mappings;
using TORTELIO.Storage.Server.Services.Impl.UserActions;
using TORTELIO.Storage.Server.Services.UserActions;
using LinkItem = TORTELIO.Storage.Server.Contracts.Entities.LinkItem;
using LinkLifeTimeType = TORTELIO.Storage.Server.Contracts.Entities.LinkLifeTimeType;
using StringHelper = TORTELIO.Storage.Server.Common.StringHelper;

namespace TORTELIO.Storage.Server.Services.Impl.Documents
{
    /// <summary>
    /// Links to documents, directories and other entities. A link gives its access to whoever
    /// holds its uid ("uid_version" names one version of a document) until it expires; its
    /// password is kept as a SHA-1 hash. Only a user who holds the access on a document or
    /// directory, or a link to it, may make a link to it.
    /// </summary>
    public sealed class LinkService : ILinkService
    {
        private readonly ILinkItemRepository _linkRepository;
        private readonly IDocumentService _documentService;
        private readonly IDirectoryService _directoryService;
        private readonly IDocumentDirectoryRepository _directoryRepository;
        private readonly IUserRepository _userRepository;
        private readonly IJwtManager _jwtManager;
        private readonly ICsCryptoStorageService _cryptoStorageService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IUserActionService _actionService;

        public LinkService(ILinkItemRepository linkRepository,
            IDocumentService documentService,
            IDirectoryService directoryService,
            IDocumentDirectoryRepository directoryRepository,
            IUserRepository userRepository,
            IJwtManager jwtManager,
            ICsCryptoStorageService cryptoStorageService,
            IMessageSettingsService messageSettingsService,
            IUserActionService actionService)
        {
            _linkRepository = linkRepository;
            _documentService = documentService;
            _directoryService = directoryService;
            _directoryRepository = directoryRepository;
            _userRepository = userRepository;
            _jwtManager = jwtManager;
            _cryptoStorageService = cryptoStorageService;
            _messageSettingsService = messageSettingsService;
            _actionService = actionService;
        }

        /// <summary>
        /// Null for an unknown or expired uid.
        /// </summary>
        public LinkItem GetLink(string uid, AccessType? accessType = null)
        {
            if (string.IsNullOrEmpty(uid))
            {
                return null;
            }

            // The exact uid is tried first, so a stored uid that itself contains an underscore is
            // found before any version split is attempted.
            var link = _linkRepository.GetLink(uid, accessType);
            var split = uid.LastIndexOf('_');
            // Example: for "abc_3", split is 3 and "3" parses, so "abc" is looked up and its
            // Version is set to 3. A uid that starts with "_" (split 0) or has a non-numeric
            // suffix gets no retry.
            if (link == null && split > 0 && long.TryParse(uid.Substring(split + 1), out var version))
            {
                link = _linkRepository.GetLink(uid.Substring(0, split), accessType);
                if (link != null)
                {
                    link.Version = version;
                }
            }

            // IsExpired returns true for a null link, so Map is never called on null and an
            // unknown uid yields null.
            return IsExpired(link) ? null : link.Map();
        }

        /// <summary>
        /// An expiry date, or a lifetime counted from the link's creation, that has passed.
        /// </summary>
        private static bool IsExpired(Dal.Files.LinkItem link)
        {
            if (link == null)
            {
                return true;
            }

            // Both the expiry date and the lifetime are compared against UTC now.
            var now = DateTime.UtcNow;
            // An explicit expiry date applies whatever the lifetime is, and it is checked first.
            if (link.ExpirationDate != null && link.ExpirationDate < now)
            {
                return true;
            }

            switch (link.LifeTime)
            {
                case Dal.Files.LinkLifeTimeType.FiveMinutes:
                    // Example: a FiveMinutes link created at 10:00 is still valid at 10:05 and
                    // expired just after.
                    return link.Timestamp.AddMinutes(5) < now;
                case Dal.Files.LinkLifeTimeType.OneHour:
                    return link.Timestamp.AddHours(1) < now;
                case Dal.Files.LinkLifeTimeType.Day:
                    return link.Timestamp.AddDays(1) < now;
                case Dal.Files.LinkLifeTimeType.Week:
                    return link.Timestamp.AddDays(7) < now;
                case Dal.Files.LinkLifeTimeType.Month:
                    // AddMonths clamps to the month's end, so a link created on 31 January expires
                    // after the last day of February.
                    return link.Timestamp.AddMonths(1) < now;
                case Dal.Files.LinkLifeTimeType.Year:
                    return link.Timestamp.AddYears(1) < now;
                default:
                    // Internal and any other lifetime never expire by age; only ExpirationDate can
                    // end them.
                    return false;
            }
        }

        public void Delete(string uid, User user)
        {
            // Reads the repository directly rather than through the public GetLink. As a result,
            // an expired link can still be deleted by its owner, and a "uid_version" form is not
            // resolved here.
            var link = GetOwnLink(_linkRepository.GetLink(uid), user);
            _linkRepository.DeleteLink(link.Uid, user);
        }

        /// <summary>
        /// One of the user's own links.
        /// </summary>
        public LinkItem GetLink(long id, User user)
        {
            return GetOwnLink(_linkRepository.GetLink(id), user).Map();
        }

        /// <summary>
        /// Throws NotFound for a missing link and NotAllow when the link belongs to someone else. A
        /// null user always counts as someone else.
        /// </summary>
        private static Dal.Files.LinkItem GetOwnLink(Dal.Files.LinkItem link, User user)
        {
            if (link == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Link not found");
            }

            if (user == null || link.UserId != user.Id)
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"Link {link.Id} belongs to another user");
            }

            return link;
        }

        /// <summary>
        /// With checkRights, an internal link opens only for a user who holds its access on the
        /// entity.
        /// </summary>
        public LinkItem GetLink(string uid, User user, bool checkRights = true)
        {
            // Uses the version-aware lookup that also hides expired links, so an expired uid
            // returns null here without any rights check.
            var link = GetLink(uid);
            // Only Internal links are checked, against the user's own rights (no context link).
            // Other lifetimes open for any holder of the uid.
            if (link != null && checkRights && link.LifeTime == LinkLifeTimeType.Internal && !HasRights(link, user, null))
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"Access denied to internal link {uid}");
            }

            return link;
        }

        /// <summary>
        /// The addresses of the link: Url for people, InternalUrl (with the encrypted access) for
        /// the document server; UserId is the encrypted access for an anonymous holder.
        /// </summary>
        public LinkDataModel GetMapLink(LinkItem result)
        {
            // For a versioned link the URLs carry VersionUid, so they open that version rather
            // than the latest.
            var uid = result.Version > 0 ? result.VersionUid : result.Uid;
            // The token packs access type, owner id, link id and the current Unix time. It is
            // built anew on every call, so two calls for the same link give different tokens.
            var secure = _cryptoStorageService.Encrypt(JsonConvert.SerializeObject(new EncryptAccessInfo
            {
                AccessType = result.AccessType,
                UserId = result.UserId,
                LinkId = result.Id,
                Date = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            }));
            var url = $"{_messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault)}/api/v1/Link?uid={uid}";
            // Url and Link carry the same value.
            return new LinkDataModel
            {
                Uid = result.Uid,
                Version = result.Version,
                Url = url,
                Link = url,
                InternalUrl = $"{_messageSettingsService.GetDefault(MessageKeys.ApiUrlInternal, MessageKeys.ApiUrlInternalDefault)}/api/v1/Link?uid={uid}&secure={Uri.EscapeDataString(secure)}",
                DocServerUrl = _messageSettingsService.GetDefault(MessageKeys.DocumentServerUrl, MessageKeys.DocumentServerUrlDefault),
                UserId = result.IsAnonymous ? secure : result.UserId.ToString(),
                TempUid = result.IsAnonymous ? secure : null,
                ExpirationDate = result.ExpirationDate,
                HasPassword = !string.IsNullOrEmpty(result.Password)
            };
        }

        /// <summary>
        /// Saves the link for the user (or for the holder of contextLink) and returns its
        /// addresses; the same settings on the same entity give back the link made before.
        /// </summary>
        public LinkDataModel CreateLink(LinkItem link, User user, LinkItem contextLink = null)
        {
            // Rights are checked before anything is changed or saved, so a refused request leaves
            // the link untouched.
            if (!HasRights(link, user, contextLink))
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"Can not make a link to {link.EntityType} {link.EntityId}");
            }

            // The owner is taken in order: the user if present, else the context link's owner,
            // else the UserId already on the link.
            link.UserId = user?.Id ?? contextLink?.UserId ?? link.UserId;
            if (!string.IsNullOrEmpty(link.Password))
            {
                // The caller's object is changed in place, so after this call its Password holds
                // the SHA-1 hash, not the plain text.
                link.Password = StringHelper.GetSha1Hash(link.Password);
            }

            // The saved Id and Uid are copied back so the caller's link identifies the stored
            // record.
            var saved = _linkRepository.Save(link.Map()).Map();
            link.Id = saved.Id;
            link.Uid = saved.Uid;
            // The version is put back on the saved link so that GetMapLink builds the version uid
            // for versioned requests.
            saved.Version = link.Version;
            var dataModel = GetMapLink(saved);
            // The action is logged under the resolved owner, with the link, the context link, the
            // built addresses and the user's API context.
            _actionService.LogUserActions(link.UserId, UserActionType.AddLink,
                new AddLinkUserActionJson { Link = saved, ContextLink = contextLink, LinkDataModel = dataModel, Context = user?.ApiContext },
                $"Создана ссылка на {link.EntityType} {link.EntityId}", link.EntityType);
            return dataModel;
        }

        /// <summary>
        /// For a document or directory, the link's access held by the user or given by
        /// contextLink; any other entity needs a user or a context link.
        /// </summary>
        private bool HasRights(LinkItem link, User user, LinkItem contextLink)
        {
            // Document types load the document first and throw NotFound if it is missing, before
            // any rights are looked at.
            switch (link.EntityType)
            {
                case EntityTypes.Document:
                case EntityTypes.DocumentVersion:
                case EntityTypes.OfflineDocument:
                    var document = _documentService.GetDocuments(new List<long> { link.EntityId }).FirstOrDefault()
                                   ?? throw new ApiException(ApiStatusCode.NotFound, $"Document not found {link.EntityId}");
                    // A context link grants rights on its own. Otherwise the user is allowed when
                    // the rights query returns the document.
                    return contextLink != null
                        ? _documentService.HasRightDocument(contextLink, document, link.AccessType)
                        : _documentService.HasRightsToDocuments(user, link.AccessType, new List<long> { document.Id }).Any();
                // FolderTree_Document is treated as a directory, and EntityId is used as the
                // directory id.
                case EntityTypes.Directory:
                case EntityTypes.FolderTree_Document:
                    return contextLink != null
                        ? _directoryService.HasRightToDirectory(contextLink, link.EntityId, link.AccessType)
                        : _directoryService.HasRightsToDirectory(link.EntityId, user, link.AccessType);
                default:
                    // Other entity types have no per-entity check; any user or context link is
                    // enough.
                    return user != null || contextLink != null;
            }
        }

        /// <summary>
        /// The access of an anonymous editor of the document server, from its encrypted user id;
        /// null when it is not one.
        /// </summary>
        public EncryptAccessInfo GetEncryptAccessInfo(string userId)
        {
            // Any failure, such as a value that is not a token, a bad decrypt or bad JSON, returns
            // null instead of throwing.
            try
            {
                return JsonConvert.DeserializeObject<EncryptAccessInfo>(_cryptoStorageService.Decrypt(userId));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The signed document editor configuration for the link's document.
        /// </summary>
        public EditDocumentResponse GetEditResponse(GetPayloadRequest request)
        {
            // request.Link must be set, since its EntityId, fields and Version are used below.
            var link = request.Link;
            // The document comes from request.Document, else by request.Id, else by the link's
            // entity id. NotFound is thrown if none exists.
            var document = request.Document ?? _documentService.GetDocuments(new List<long> { request.Id ?? link.EntityId }).FirstOrDefault()
                           ?? throw new ApiException(ApiStatusCode.NotFound, $"Document not found {request.Id ?? link.EntityId}");
            // The request is filled in place and only where values are missing, so callers can
            // pass preloaded data. GetPayload then reads this same request.
            request.Document = document;
            request.Directory ??= _directoryRepository.Get(new List<long> { document.DirectoryId }).FirstOrDefault();
            request.Owner ??= document.OwnerId == null ? null : _userRepository.Get(document.OwnerId.Value);
            // The link's version is set to the document's current file before GetMapLink, so the
            // addresses and VersionUid point at that file. A preset DataModel is not rebuilt.
            link.Version = document.FileId;
            request.DataModel ??= GetMapLink(link);
            // Item1 is used as the JWT and Item2 as the raw payload.
            var payload = _jwtManager.GetPayload(request);
            var user = request.User;
            return new EditDocumentResponse
            {
                Document = document,
                Info = request.DataModel,
                Link = new LinkEditDocumentInfo
                {
                    Uid = link.VersionUid,
                    Jwt = payload.Item1,
                    Payload = payload.Item2,
                    LifeTime = link.LifeTime,
                    EntityType = link.EntityType,
                    AccessType = link.AccessType
                },
                Entity = new LinkEditEntityInfo
                {
                    Id = document.Id,
                    Name = document.Name,
                    DirectoryId = document.DirectoryId,
                    OwnerId = document.OwnerId,
                    FileId = document.FileId,
                    Type = document.Type,
                    Size = document.Size,
                    MimeType = document.MimeType
                },
                User = user == null ? null : new UserEditDocumentInfo
                {
                    Id = user.Id,
                    Name = user.Name,
                    FirstName = user.Contact?.FirstName,
                    MiddleName = user.Contact?.MiddleName,
                    Surname = user.Contact?.Surname
                }
            };
        }
    }
}
