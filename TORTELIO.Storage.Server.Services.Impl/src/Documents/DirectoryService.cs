/*
 * Reads, creates, changes, copies and moves document directories, and decides who may see them.
 * GetPath climbs parent links from a directory to its root. A user has a right when he owns any
 * directory on that path or holds rights on any of them, and a link grants access when its entity
 * is on the path. The hierarchy repository keeps each directory's ancestor list, which
 * AddHierarchy and RecursiveRestore update after a create or a move. Each user's owned roots are
 * cached under a per-user key and dropped when patterns are copied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Impl.Mappings;
using LinkItem = TORTELIO.Storage.Server.Contracts.Entities.LinkItem;
using UserTaskType = TORTELIO.Storage.Server.Contracts.Chat.Repositories.UserTaskType;

namespace TORTELIO.Storage.Server.Services.Impl.Documents
{
    /// <summary>
    /// Directories of the document storage. A user's roots are copied from the directory patterns;
    /// rights given on a directory hold for everything below it, and the owner of a directory may
    /// do anything below it.
    /// </summary>
    public sealed class DirectoryService : IDirectoryService
    {
        private readonly IDocumentDirectoryRepository _directoryRepository;
        private readonly IDirectoryHierarchyRepository _hierarchyRepository;
        private readonly IDocumentRepository _documentRepository;
        private readonly IAccessRightsService _accessRightsService;
        private readonly ISingleRmqBus _bus;
        private readonly ITaskRepository _taskRepository;
        /// <summary>
        /// Caches each user's owned directories under the key "roots_" plus the user id.
        /// GetRootDirectories and CopyPattern must use the same key.
        /// </summary>
        private readonly ICache<string, List<DocumentDirectory>> _rootsCache;
        /// <summary>
        /// Lazy, so the document service is resolved only on first use, for sharing, GetOrAdd and
        /// copying documents.
        /// </summary>
        private readonly Lazy<IDocumentService> _documentService;

        public DirectoryService(IDocumentDirectoryRepository directoryRepository,
            IDirectoryHierarchyRepository hierarchyRepository,
            IDocumentRepository documentRepository,
            IAccessRightsService accessRightsService,
            ISingleRmqBus bus,
            ITaskRepository taskRepository,
            ICache<string, List<DocumentDirectory>> rootsCache,
            Lazy<IDocumentService> documentService)
        {
            _directoryRepository = directoryRepository;
            _hierarchyRepository = hierarchyRepository;
            _documentRepository = documentRepository;
            _accessRightsService = accessRightsService;
            _bus = bus;
            _taskRepository = taskRepository;
            _rootsCache = rootsCache;
            _documentService = documentService;
        }

        public DocumentDirectoryDataModel GetDirectory(long id)
        {
            // No user is passed to the mapping here.
            return Get(id)?.Map(null);
        }

        public DocumentDirectoryDataModel GetDirectory(DirectoryType type, User user)
        {
            return GetFolderByType(user, type)?.Map(user);
        }

        public DocumentDirectory GetFolderByType(User user, DirectoryType type)
        {
            // Reads through the cache. A type the user has no root for gives null.
            return GetRootDirectories(user, true).TryGetValue(type, out var directory) ? directory : null;
        }

        /// <summary>
        /// The roots the user owns, one per type (the oldest when a type repeats).
        /// </summary>
        public Dictionary<DirectoryType, DocumentDirectory> GetRootDirectories(User user, bool useCache)
        {
            var key = $"roots_{user.Id}";
            // The repository is queried when the cache is bypassed, misses, or holds null. The
            // fresh list is stored even when useCache is false, which refreshes the entry for
            // later cached reads.
            if (!useCache || !_rootsCache.TryGetValue(key, out var roots) || roots == null)
            {
                roots = _directoryRepository.Get(new GetDocumentDirectory { User = user })
                    .Where(x => x.OwnerId == user.Id).OrderBy(x => x.Id).ToList();
                _rootsCache.SetValue(key, roots, 600);
            }

            return roots.GroupBy(x => x.Type).ToDictionary(x => x.Key, x => x.First());
        }

        /// <summary>
        /// Without an id, the user's roots; with one, that directory with its sub-directories (all
        /// levels when Recursive) and its documents, paged and sorted as asked. The shared root
        /// holds what others shared with the user.
        /// </summary>
        public List<DocumentDirectoryDataModel> GetDirectoryTree(DocumentDirectoryRequest request)
        {
            var user = request.User;
            if (request.Id == null && request.AccessByLink != null)
            {
                // A link without an explicit id opens the linked entity's id.
                request.Id = request.AccessByLink.EntityId;
            }

            if (request.Id == null)
            {
                if (user == null)
                {
                    throw new ApiException(ApiStatusCode.NotAllow, "You does not have access right to Directory");
                }

                // The root listing bypasses the cache, so it always reflects the repository.
                return GetRootDirectories(user, false).Values.Select(x => x.Map(user)).ToList();
            }

            var id = request.Id.Value;
            var directory = Get(id);
            if (directory == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Directory not found {id}");
            }

            var allowed = request.AccessByLink != null
                ? HasRightToDirectory(request.AccessByLink, id, AccessType.Read)
                : user == null || HasRightsToDirectory(id, user, AccessType.Read);
            if (!allowed)
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"You does not have access right to Directory {id}");
            }

            var model = directory.Map(user);
            // The parent is attached as a chain, with each ancestor linked to its own parent up to
            // the root.
            model.Parent = GetParent(directory.ParentId);
            if (directory.Type == DirectoryType.SharedRoot && user != null)
            {
                // Keeps the directories shared with the user but owned by others. Only those whose
                // parent is not itself in that set are shown as top children: shared 10 and 11
                // (parent 10) gives just 10.
                var shared = _directoryRepository.Get(_directoryRepository.GetSharedToMe(user)).Where(x => x.OwnerId != user.Id).ToList();
                model.Children = shared.Where(x => shared.All(y => y.Id != x.ParentId)).Select(x => x.Map(user)).ToList();
                model.Documents = _documentRepository.Get(new GetDocument { User = user, DirectoryType = DirectoryType.Shared })
                    .Select(x => x.Map()).ToList();
                return new List<DocumentDirectoryDataModel> { model };
            }

            // Children are ordered by Order, then Name. Documents use the request's filters,
            // paging and sort.
            model.Children = GetChildren(id, user, request.Recursive);
            model.Documents = _documentRepository.Get(GetDocumentsRequest(request, id)).Select(x => x.Map()).ToList();
            return new List<DocumentDirectoryDataModel> { model };
        }

        private List<DocumentDirectoryDataModel> GetChildren(long id, User user, bool recursive)
        {
            var children = _directoryRepository.Get(new GetDocumentDirectory { Ids = new[] { id }, OnlyChildren = true })
                .OrderBy(x => x.Order).ThenBy(x => x.Name).Select(x => x.Map(user)).ToList();
            if (recursive)
            {
                foreach (var child in children)
                {
                    // Each directory costs one repository query, and the recursion stops at a
                    // level with no children.
                    child.Children = GetChildren(child.Id, user, true);
                }
            }

            return children;
        }

        private static GetDocument GetDocumentsRequest(DocumentDirectoryRequest request, long id)
        {
            return new GetDocument
            {
                DirectoryId = id,
                Like = request.Like,
                MimeType = request.MimeType,
                Extension = request.Extension,
                Offset = request.Offset,
                Size = request.Size,
                SortField = request.SortField,
                SortOrder = request.SortOrder
            };
        }

        /// <summary>
        /// The directory at RequestedPath (root name first), or an empty list.
        /// </summary>
        public List<DocumentDirectoryDataModel> GetDirectoryTreeByName(DocumentDirectoryRequest request)
        {
            var path = request.RequestedPath ?? new List<string>();
            if (path.Count == 0)
            {
                return GetDirectoryTree(request);
            }

            // The first name is compared exactly against the user's own roots, read without the
            // cache. Each later name is compared against the direct children of the directory
            // found so far.
            var directory = GetRootDirectories(request.User, false).Values.FirstOrDefault(x => x.Name == path[0]);
            foreach (var name in path.Skip(1))
            {
                if (directory == null)
                {
                    // A missing directory in the middle of the path ends the walk and yields an
                    // empty result.
                    break;
                }

                directory = _directoryRepository.Get(new GetDocumentDirectory { Ids = new[] { directory.Id }, OnlyChildren = true })
                    .FirstOrDefault(x => x.Name == name);
            }

            if (directory == null)
            {
                return new List<DocumentDirectoryDataModel>();
            }

            request.Id = directory.Id;
            // Like is cleared so the found directory's documents are not filtered by name.
            request.Like = null;
            return GetDirectoryTree(request);
        }

        /// <summary>
        /// Directories the user may see whose name holds Like; with an id, only those below it.
        /// </summary>
        public List<DocumentDirectoryDataModel> SearchDirectory(DocumentDirectoryRequest request)
        {
            var found = _directoryRepository.Search(new GetDocumentDirectory { Like = request.Like, User = request.User, Type = request.Type });
            if (request.Id != null)
            {
                var below = _hierarchyRepository.GetChildren(request.Id.Value);
                // Keeps only the results inside the subtree below the given id, as recorded in the
                // hierarchy repository.
                found = found.Where(x => below.Contains(x.Id)).ToList();
            }

            // Defaults are offset 0 and 100 items, applied after the subtree filter.
            return found.Skip(request.Offset ?? 0).Take(request.Size ?? 100).Select(x => x.Map(request.User)).ToList();
        }

        public List<DocumentDirectoryDetailsDataModel> GetDirectoryDetails(GetDocument request)
        {
            // Counters for all requested ids are fetched in one call. An id without a counter
            // reports zeros.
            var counters = _documentRepository.GetCountGroup(new GetDocument { DirectoryIds = request.DirectoryIds, OwnerId = request.User?.Id });
            // Ids the user cannot read are dropped without an error, and a null user drops them
            // all.
            return (request.DirectoryIds ?? new long[0]).Where(x => HasRightsToDirectory(x, request.User, AccessType.Read)).Select(id =>
            {
                var counter = counters.FirstOrDefault(x => x.Id == id);
                // MaxDocumentDate is the date of the first document the repository returns on a
                // one-item page.
                var last = _documentRepository.Get(new GetDocument { DirectoryId = id, Size = 1 }).FirstOrDefault();
                return new DocumentDirectoryDetailsDataModel
                {
                    Id = id,
                    DocumentCount = (int)(counter?.TotalCount ?? 0),
                    NewDocumentCount = (int)(counter?.UnreadCount ?? 0),
                    MaxDocumentDate = last?.Date
                };
            }).ToList();
        }

        public PagingResult<DocumentDataModel> GetDocuments(DocumentDirectoryRequest request)
        {
            // A missing id becomes 0 and is checked for rights like any other id.
            var id = request.Id ?? 0;
            if (!(request.AccessByLink != null ? HasRightToDirectory(request.AccessByLink, id, AccessType.Read) : HasRightsToDirectory(id, request.User, AccessType.Read)))
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"You does not have access right to Directory {id}");
            }

            var query = GetDocumentsRequest(request, id);
            return new PagingResult<DocumentDataModel>
            {
                Items = _documentRepository.Get(query).Select(x => x.Map()).ToList(),
                Offset = request.Offset,
                TotalCount = _documentRepository.Count(new GetDocument { DirectoryId = id, Like = request.Like })
            };
        }

        public bool HasRightsToDirectory(long id, User user, AccessType type)
        {
            if (user == null)
            {
                return false;
            }

            var path = GetPath(id);
            // Owning any directory on the path grants every access type. Otherwise, a right on any
            // directory of the path counts, which is how rights on a parent reach everything below
            // it.
            if (path.Any(x => x.OwnerId == user.Id))
            {
                return true;
            }

            // An empty path, from an unknown id, gives false without asking for rights.
            return path.FastAny() && _accessRightsService.GetRights(path.Select(x => x.Id).ToList(), user, EntityTypes.Directory)
                .Values.Any(x => x.Type.HasRights(type));
        }

        /// <summary>
        /// A link to a directory opens it and everything below it, up to the link's access.
        /// </summary>
        public bool HasRightToDirectory(LinkItem link, long directoryId, AccessType type)
        {
            // A null link, a link whose access type lacks the asked right, or a link to any entity
            // type other than these two grants nothing.
            if (link == null || !link.AccessType.HasRights(type)
                || (link.EntityType != EntityTypes.Directory && link.EntityType != EntityTypes.FolderTree_Document))
            {
                return false;
            }

            return GetPath(directoryId).Any(x => x.Id == link.EntityId);
        }

        public DocumentDirectory AddDirectory(DocumentDirectoryDto directory)
        {
            // Names must be unique among siblings. A clash throws Conflict before anything is
            // stored.
            if (_directoryRepository.GetExists(directory.ParentId, directory.Name, null) != null)
            {
                throw new ApiException(ApiStatusCode.Conflict, $"Directory {directory.Name} already exists in {directory.ParentId}");
            }

            var item = new DocumentDirectory
            {
                Name = directory.Name,
                Description = directory.Description,
                Color = directory.Color,
                IconId = directory.IconId,
                Order = directory.Order,
                ParentId = directory.ParentId,
                PatternId = directory.PatternId,
                Type = directory.Type,
                CustomerId = directory.CustomerId,
                OwnerId = directory.OwnerId,
                AuthorId = directory.AuthorId ?? directory.OwnerId,
                SendNotification = directory.SendNotification
            };
            // The hierarchy and the rights below both use item.Id after Save.
            _directoryRepository.Save(new List<DocumentDirectory> { item });
            AddHierarchy(item.ParentId, item.Id);
            // The users and roles get Read, shared on the owner's behalf. With neither users nor
            // roles nothing is shared.
            GiveRights(item.Id, directory.UserIds, directory.RoleIds, directory.OwnerId);
            return item;
        }

        public DocumentDirectory UpdateDirectory(DocumentDirectoryDto directory)
        {
            var item = Get(directory.Id);
            if (item == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Directory not found {directory.Id}");
            }

            // The name is checked only when it changes, so keeping the same name is not refused.
            if (item.Name != directory.Name)
            {
                CheckName(item, directory.Name);
            }

            item.Name = directory.Name;
            item.Description = directory.Description;
            item.IconId = directory.IconId;
            item.Color = directory.Color;
            item.Order = directory.Order;
            item.AuthorId = directory.AuthorId;
            item.SendNotification = directory.SendNotification;
            // Parent, owner, type, pattern and customer are left as they were.
            _directoryRepository.Update(new List<DocumentDirectory> { item });
            // A directory without an owner shares on behalf of user id 0.
            GiveRights(item.Id, directory.UserIds, directory.RoleIds, item.OwnerId ?? 0);
            return item;
        }

        public DocumentDirectory RenameDirectory(long id, string name, User user)
        {
            var item = Get(id);
            if (item == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Directory not found {id}");
            }

            // A root, which has no parent, can never be renamed. Any other directory needs the
            // Edit right.
            if (item.ParentId == null || !HasRightsToDirectory(id, user, AccessType.Edit))
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"Can not rename directory {id}");
            }

            CheckName(item, name);
            item.Name = name;
            _directoryRepository.Update(new List<DocumentDirectory> { item });
            return item;
        }

        /// <summary>
        /// A new name is refused when a sibling has it; the name hash is made again from it.
        /// </summary>
        private void CheckName(DocumentDirectory item, string name)
        {
            if (_directoryRepository.GetExists(item.ParentId, name, null) != null)
            {
                throw new ApiException(ApiStatusCode.Conflict, $"Directory {name} already exists in {item.ParentId}");
            }

            item.Hash = null;
        }

        private void GiveRights(long id, List<long> userIds, List<long> roleIds, long ownerId)
        {
            if (!userIds.FastAny() && !roleIds.FastAny())
            {
                return;
            }

            _documentService.Value.ShareEntity(new ShareEntityRequest
            {
                Ids = new List<long> { id },
                UserIds = userIds,
                RoleIds = roleIds,
                Type = AccessType.Read,
                EntityType = EntityTypes.Directory,
                User = new User { Id = ownerId }
            });
        }

        public void MarkDirectoryAsRead(long id, User user, DateTime date)
        {
            _directoryRepository.MarkAsRead(id, user, date);
        }

        /// <summary>
        /// Gives the user the roots of the directory patterns that the user does not have yet.
        /// </summary>
        public void CopyPattern(User user)
        {
            _directoryRepository.Copy(user.Id, user.CustomerId);
            _rootsCache.Delete($"roots_{user.Id}");
        }

        /// <summary>
        /// Copies the directories with their contents into the target; returns the last copy's id.
        /// </summary>
        public long CopyDirectory(List<long> ids, long toDirectoryId, User user, CopyRules rule)
        {
            if (!HasRightsToDirectory(toDirectoryId, user, AccessType.Append))
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"Access deny to directory {toDirectoryId}");
            }

            var targetPath = GetPath(toDirectoryId).Select(x => x.Id).ToList();
            long result = 0;
            // The checks run per directory, so directories earlier in the list are already copied
            // when a later one throws.
            foreach (var directory in _directoryRepository.Get(ids))
            {
                // The target's path includes the target itself and its ancestors. Copying a
                // directory into any of them would put the copy inside the source being walked, so
                // it is refused.
                if (targetPath.Contains(directory.Id))
                {
                    throw new ApiException(ApiStatusCode.BadRequest, $"Can not copy directory {directory.Id} into itself");
                }

                if (!HasRightsToDirectory(directory.Id, user, AccessType.Read))
                {
                    throw new ApiException(ApiStatusCode.NotAllow, $"Access deny to directory {directory.Id}");
                }

                // A null copy keeps the previous id, so the result is the last directory actually
                // copied, or 0 if none was.
                result = Copy(directory, toDirectoryId, rule, user.Id)?.Id ?? result;
            }

            return result;
        }

        public void CopyDirWithoutCheckRights(List<long> ids, long toDirectoryId, long ownerId)
        {
            foreach (var directory in _directoryRepository.Get(ids))
            {
                Copy(directory, toDirectoryId, CopyRules.Copy, ownerId);
            }
        }

        private DocumentDirectory Copy(DocumentDirectory directory, long toDirectoryId, CopyRules rule, long ownerId)
        {
            var source = directory.Clone();
            // The clone, not the source, is given the new owner.
            source.OwnerId = ownerId;
            // GetOrAdd applies the rule to create or reuse a directory in the target. Null ends
            // the copying of this branch.
            var copy = _documentService.Value.GetOrAdd(toDirectoryId, source, rule);
            if (copy == null)
            {
                return null;
            }

            // Depth first: each child is copied into the copy just made, and the documents come
            // after the sub-directories.
            foreach (var child in _directoryRepository.Get(new GetDocumentDirectory { Ids = new[] { directory.Id }, OnlyChildren = true }))
            {
                Copy(child, copy.Id, rule, ownerId);
            }

            _documentService.Value.CopyDocuments(directory, copy.Id, rule);
            return copy;
        }

        /// <summary>
        /// The zip is made by the processing host; returns the id of its task.
        /// </summary>
        public long ArchiveDirectory(long id, User user, List<long> documentIds)
        {
            if (!HasRightsToDirectory(id, user, AccessType.Read))
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"Access deny to directory {id}");
            }

            // The task is saved before publishing, so the message carries it and the returned id
            // can be used to follow the work.
            var task = NewTask(user, UserTaskType.ArchiveDirectory);
            _bus.Publish(new ArchiveDirectoryMessage { DirectoryId = id, DocumentIds = documentIds, Task = task, User = user });
            return task.Id;
        }

        private UserTask NewTask(User user, UserTaskType type)
        {
            return _taskRepository.Save(new UserTask { Type = type, Status = UserTaskStatus.Start, UserId = user.Id, OwnerId = user.Id });
        }

        public void ChangeParent(DocumentDirectory directory, long toDirectoryId)
        {
            directory.ParentId = toDirectoryId;
            directory.Hash = null;
            _directoryRepository.Save(new List<DocumentDirectory> { directory });
            // The moved directory's ancestor list is rebuilt from the new parent, and then every
            // descendant's list is rebuilt from that one.
            AddHierarchy(toDirectoryId, directory.Id);
            RecursiveRestore(directory, _hierarchyRepository.GetParents(directory.Id));
        }

        /// <summary>
        /// Records the directory below the parent and the parent's own parents.
        /// </summary>
        public void AddHierarchy(long? parentId, long id)
        {
            var parents = new List<long>();
            if (parentId != null)
            {
                parents.AddRange(_hierarchyRepository.GetParents(parentId.Value));
                parents.Add(parentId.Value);
            }

            // Example: with parentId 2 whose parents are [1], the directory is recorded with [1,
            // 2]. A root gets an empty list.
            _hierarchyRepository.Add(id, parents.Distinct().ToList());
        }

        /// <summary>
        /// Records again the parents of every directory below this one: the given path and the
        /// directories between.
        /// </summary>
        public void RecursiveRestore(DocumentDirectory directory, List<long> path)
        {
            // Example: after 5 moves under 2 and gets parents [1, 2], its child 6 gets [1, 2, 5]
            // and its grandchild 7 gets [1, 2, 5, 6].
            var parents = path.Concat(new[] { directory.Id }).Distinct().ToList();
            foreach (var child in _directoryRepository.Get(new GetDocumentDirectory { Ids = new[] { directory.Id }, OnlyChildren = true }))
            {
                _hierarchyRepository.Add(child.Id, parents);
                RecursiveRestore(child, parents);
            }
        }

        /// <summary>
        /// Puts the directory under toDirectoryId with the given name and hands it, with all below
        /// it, to toUser.
        /// </summary>
        public bool MoveDirectoryToOwner(long id, User user, string name, long toDirectoryId, User toUser)
        {
            var directory = Get(id);
            if (directory == null || Get(toDirectoryId) == null)
            {
                return false;
            }

            // The name stored in the target comes from GetCopyName for that directory.
            directory.Name = _directoryRepository.GetCopyName(toDirectoryId, name);
            directory.Hash = null;
            directory.ParentId = toDirectoryId;
            // The moved directory becomes a Common directory, no longer tied to a pattern, in the
            // new owner's customer.
            directory.PatternId = null;
            directory.Type = DirectoryType.Common;
            directory.OwnerId = toUser.Id;
            directory.CustomerId = toUser.CustomerId;
            _directoryRepository.ChangeOwner(directory);

            var ids = GetDescendants(id);
            // Descendants change owner in bulk, with null passed as the last argument.
            _directoryRepository.ChangeOwner(ids, toUser.Id, null);
            ids.Add(id);
            // The id list now includes the moved directory. A page size of int.MaxValue makes
            // every document in these directories change owner.
            _documentRepository.ChangeOwner(_documentRepository.Get(new GetDocument { DirectoryIds = ids.ToArray(), Size = int.MaxValue }).Select(x => x.Id).ToList(), toUser.Id);
            return true;
        }

        private List<long> GetDescendants(long id)
        {
            var result = new List<long>();
            var level = new List<long> { id };
            while (level.Count > 0)
            {
                // Walks breadth first, one query per level. Except drops ids already collected, so
                // a loop in the parent links cannot repeat forever.
                level = _directoryRepository.Get(new GetDocumentDirectory { Ids = level.ToArray(), OnlyChildren = true }).Select(x => x.Id).Except(result).ToList();
                result.AddRange(level);
            }

            return result;
        }

        private DocumentDirectory Get(long id)
        {
            return _directoryRepository.Get(new List<long> { id }).FirstOrDefault();
        }

        /// <summary>
        /// The directory and its parents up to the root, nearest first.
        /// </summary>
        private List<DirectoryShortParent> GetPath(long id)
        {
            var path = new List<DirectoryShortParent>();
            long? next = id;
            // The check against ids already on the path stops the walk if parent links ever form a
            // cycle.
            while (next != null && path.All(x => x.Id != next))
            {
                var item = _directoryRepository.GetParents(new List<long> { next.Value }).FirstOrDefault();
                // An unknown id ends the path there, and an unknown starting id gives an empty
                // list.
                if (item == null)
                {
                    break;
                }

                path.Add(item);
                next = item.ParentId;
            }

            return path;
        }

        private DirectoryShortParent GetParent(long? parentId)
        {
            var path = parentId == null ? new List<DirectoryShortParent>() : GetPath(parentId.Value);
            for (var i = 0; i < path.Count - 1; i++)
            {
                // Links each ancestor to the next one, so the first element carries the whole
                // chain up to the root.
                path[i].Parent = path[i + 1];
            }

            return path.FirstOrDefault();
        }
    }
}
