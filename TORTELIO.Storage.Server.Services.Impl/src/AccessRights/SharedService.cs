/*
 * Routes each rights question on an entity to the service that holds its rights. GetRightsType
 * first folds Document and DocumentVersion into File, and FolderTree_Document into Directory. File
 * then goes to the document service, Directory to the directory service and repository, and any
 * other type to IAccessRightsService and the role repository. Reading rights needs no check, while
 * UnShare and Delete first pass CheckRule, which demands the Rule right. Both removals end with
 * UnMark.
 */
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Mappings;

namespace TORTELIO.Storage.Server.Services.Impl.AccessRights
{
    /// <summary>
    /// Rights of users and roles on any entity. Documents (File or Document) and directories follow
    /// the rules of the document services, with their owners; other entities hold only the rights
    /// given on them. Changing an entity's rights needs the Rule right on it.
    /// </summary>
    public sealed class SharedService : ISharedService
    {
        private readonly IDocumentService _documentService;
        private readonly IDirectoryService _directoryService;
        private readonly IAccessRightsService _accessRightsService;
        private readonly IUserAccessRightsRepository _userRightsRepository;
        private readonly IRoleAccessRightsRepository _roleRightsRepository;
        private readonly IDocumentDirectoryRepository _directoryRepository;
        private readonly ILinkItemRepository _linkRepository;

        public SharedService(IDocumentService documentService,
            IDirectoryService directoryService,
            IAccessRightsService accessRightsService,
            IUserAccessRightsRepository userRightsRepository,
            IRoleAccessRightsRepository roleRightsRepository,
            IDocumentDirectoryRepository directoryRepository,
            ILinkItemRepository linkRepository)
        {
            _documentService = documentService;
            _directoryService = directoryService;
            _accessRightsService = accessRightsService;
            _userRightsRepository = userRightsRepository;
            _roleRightsRepository = roleRightsRepository;
            _directoryRepository = directoryRepository;
            _linkRepository = linkRepository;
        }

        /// <summary>
        /// Every type except the three listed maps to itself. Example: DocumentVersion gives File,
        /// so a version is judged by the document rules.
        /// </summary>
        private static EntityTypes GetRightsType(EntityTypes type)
        {
            switch (type)
            {
                case EntityTypes.Document:
                case EntityTypes.DocumentVersion:
                    return EntityTypes.File;
                case EntityTypes.FolderTree_Document:
                    return EntityTypes.Directory;
                default:
                    return type;
            }
        }

        /// <summary>
        /// ShortLinkService calls this without an access type, so it passes None.
        /// </summary>
        public bool HasRights(EntityTypes entityType, long entityId, User user, AccessType accessType = AccessType.None)
        {
            switch (GetRightsType(entityType))
            {
                case EntityTypes.File:
                    // Passes a one-id list; any element in the answer counts as a yes.
                    return _documentService.HasRightsToDocuments(user, accessType, new List<long> { entityId }).Any();
                case EntityTypes.Directory:
                    return _directoryService.HasRightsToDirectory(entityId, user, accessType);
                default:
                    // Passes the caller's entityType, which here equals the mapped one, since only
                    // types sent to File or Directory are changed by GetRightsType.
                    return _accessRightsService.HasRights(entityId, user, entityType, accessType);
            }
        }

        /// <summary>
        /// The users' and roles' rights on the entity, its owner and its links.
        /// </summary>
        public AccessRightResponse CheckAccessRightResponse(EntityTypes entityType, long entityId, User user)
        {
            // Owner and rights are read under the mapped type. Links are looked up with Document
            // whenever that type is File, so Document, DocumentVersion and File requests all query
            // links as Document.
            var type = GetRightsType(entityType);
            return new AccessRightResponse
            {
                OwnerId = GetOwnerId(type, entityId),
                UserAccessRights = _userRightsRepository.Get(type, entityId).ToList(),
                RoleAccessRights = _roleRightsRepository.Get(type, entityId).ToList(),
                SharedLinks = _linkRepository.GetLinks(new List<long> { entityId }, type == EntityTypes.File ? EntityTypes.Document : type, null, null)
                    .Select(x => x.Map()).ToList()
            };
        }

        /// <summary>
        /// Only documents and directories yield an owner; other types, or an id that is not found,
        /// give null.
        /// </summary>
        private long? GetOwnerId(EntityTypes type, long entityId)
        {
            switch (type)
            {
                case EntityTypes.File:
                    return _documentService.GetDocuments(new List<long> { entityId }).FirstOrDefault()?.OwnerId;
                case EntityTypes.Directory:
                    return _directoryRepository.Get(new List<long> { entityId }).FirstOrDefault()?.OwnerId;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The highest right the user holds, Owner for the owner, None without one.
        /// </summary>
        public AccessType GetAccess(EntityTypes entityType, long entityId, User user)
        {
            // The File branch passes the unmapped entityType, so the document service still sees
            // Document, DocumentVersion or File as given; a null answer becomes None.
            switch (GetRightsType(entityType))
            {
                case EntityTypes.File:
                    return _documentService.GetMaxRightsDocuments(user, entityId, entityType) ?? AccessType.None;
                case EntityTypes.Directory:
                    // Levels run from highest to lowest, so the first one the directory service
                    // grants is the highest held; Rule is not among them. Example: a user with
                    // Write only fails Full and Delete, then passes Write, and gets Write after
                    // three calls.
                    var levels = new[] { AccessType.Full, AccessType.Delete, AccessType.Write, AccessType.Review, AccessType.Comment, AccessType.Read };
                    // Casting to a nullable lets FirstOrDefault yield null when nothing is
                    // granted, so ?? supplies None. Where runs lazily and stops at the first
                    // match.
                    return levels.Where(x => _directoryService.HasRightsToDirectory(entityId, user, x)).Select(x => (AccessType?)x).FirstOrDefault() ?? AccessType.None;
                default:
                    // An id absent from the returned dictionary means no right.
                    return _accessRightsService.GetRights(new List<long> { entityId }, user, entityType).TryGetValue(entityId, out var right) ? right.Type : AccessType.None;
            }
        }

        /// <summary>
        /// Documents and directories are shared wholly by the document service. Other types get
        /// user rights through AddUsers and role rights saved here, each with the requesting user's
        /// id as OwnerId.
        /// </summary>
        public void ShareEntity(ShareEntityRequest request, ApiContext context)
        {
            var type = GetRightsType(request.EntityType);
            if (type == EntityTypes.File || type == EntityTypes.Directory)
            {
                _documentService.ShareEntity(request);
                return;
            }

            // User and role grants are independent, so a request may carry users, roles, or both.
            if (request.UserIds.FastAny())
            {
                _accessRightsService.AddUsers(request.Ids, request.UserIds, request.EntityType, request.Type, request.User?.Id);
            }

            if (request.RoleIds.FastAny())
            {
                // Builds one RoleAccessRight per distinct role and entity id: two roles over three
                // ids give six rows. Roles are de-duplicated, ids are not.
                _roleRightsRepository.Save(request.RoleIds.Distinct().SelectMany(role => request.Ids.Select(id => new RoleAccessRight
                {
                    PrincipalId = role, EntityId = id, EntityType = (int)request.EntityType, Type = request.Type, OwnerId = request.User?.Id
                })).ToList());
            }
        }

        /// <summary>
        /// Takes every right on the entity away and drops its links.
        /// </summary>
        public void UnShare(User user, EntityTypes entityType, long entityId)
        {
            // CheckRule throws before anything is removed and returns the mapped type used for
            // every removal.
            var type = CheckRule(user, entityType, entityId);
            _accessRightsService.DeleteEntityAccessRights(type, new[] { entityId });
            // Links are dropped under Document when the mapped type is File, matching how
            // CheckAccessRightResponse reads them.
            _linkRepository.DeleteLink(new[] { entityId }, type == EntityTypes.File ? EntityTypes.Document : type);
            // Runs last, after the rights are deleted, so it sees whether any user or role right
            // is left.
            UnMark(type, entityId);
        }

        /// <summary>
        /// With both userId and roleId null, nothing is removed, but UnMark still runs.
        /// </summary>
        public void Delete(User user, EntityTypes entityType, long entityId, long? userId, long? roleId)
        {
            var type = CheckRule(user, entityType, entityId);
            if (userId != null)
            {
                _userRightsRepository.Delete(type, entityId, new[] { userId.Value });
            }

            if (roleId != null)
            {
                _roleRightsRepository.Delete(type, entityId, new[] { roleId.Value });
            }

            UnMark(type, entityId);
        }

        /// <summary>
        /// Throws ApiException NotAllow unless HasRights, with its per-type routing, grants Rule.
        /// </summary>
        private EntityTypes CheckRule(User user, EntityTypes entityType, long entityId)
        {
            if (!HasRights(entityType, entityId, user, AccessType.Rule))
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"Can not change the rights on {entityType} {entityId}");
            }

            return GetRightsType(entityType);
        }

        /// <summary>
        /// Only directories are touched. Both repositories are read again, and UnMarkAsHasHasRights
        /// runs only when neither holds a row for the directory.
        /// </summary>
        private void UnMark(EntityTypes type, long entityId)
        {
            if (type == EntityTypes.Directory && !_userRightsRepository.Get(type, entityId).Any() && !_roleRightsRepository.Get(type, entityId).Any())
            {
                _directoryRepository.UnMarkAsHasHasRights(new List<long> { entityId });
            }
        }
    }
}
