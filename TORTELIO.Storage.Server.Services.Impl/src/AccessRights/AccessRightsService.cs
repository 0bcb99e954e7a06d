/*
 * Resolves and edits per-entity access rights that are granted either to roles or directly to
 * users, reading and writing through three repositories injected once in the constructor. Read
 * paths gather role rows and user rows separately and either return them side by side or merge
 * them into one right per entity, where the higher AccessType wins. Write paths build
 * RoleAccessRight or UserAccessRight rows and hand them to the matching repository's Save or
 * Delete. Grant methods sync an entity's rows to a given principal list: they insert missing
 * principals, retype existing rows, and delete principals that are not in the list.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Entities;
using User = TORTELIO.Storage.Server.Contracts.Models.User;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Contracts;
using System.Collections;
using TORTELIO.Storage.Server.Contracts.Helpers;
namespace TORTELIO.Storage.Server.Services.Impl.AccessRights
{
    public sealed class AccessRightsService : IAccessRightsService
    {
        /// <summary>
        /// The user-rights and role-rights repositories hold the grant rows, and the role
        /// repository maps users to roles; every method reads or writes only through these.
        /// </summary>
        private readonly IUserAccessRightsRepository _userAccessRightsRepository;
        private readonly IRoleRepository _roleRepository;
        private readonly IRoleAccessRightsRepository _roleAccessRightsRepository;

        public AccessRightsService(
            IUserAccessRightsRepository userAccessRightsRepository,
            IRoleRepository roleRepository,
            IRoleAccessRightsRepository roleAccessRightsRepository
        )
        {
            _userAccessRightsRepository = userAccessRightsRepository;
            _roleRepository = roleRepository;
            _roleAccessRightsRepository = roleAccessRightsRepository;
        }

        /// <summary>
        /// Role rights are looked up only when the user object already carries roles, and
        /// RoleAccessRights stays at its default otherwise; user rights are always queried for the
        /// single user id.
        /// </summary>
        public AccessRightResponse GetRights(User user, EntityTypes types)
        {
            var rights = new AccessRightResponse();
            if (user.Roles?.Count > 0)
            {
                rights.RoleAccessRights = _roleAccessRightsRepository.GetByRole(user.Roles.Select(x => x.Id).ToList(), types);

            }
            rights.UserAccessRights = _userAccessRightsRepository.GetByUser(new List<long> { user.Id }, types);
            return rights;
        }


        /// <summary>
        /// Roles are not read from the User objects here but fetched per CustomerId group, so users
        /// of two customers cause two role queries; the role ids are then de-duplicated before one
        /// rights query, and user rights are fetched for all given users at once.
        /// </summary>
        public AccessRightResponse GetRights(List<User> users, EntityTypes types)
        {
            var rights = new AccessRightResponse();
            var customerGroup = users.GroupBy(x => x.CustomerId).ToList();
            var roleIds = new List<long>();
            foreach (var group in customerGroup)
            {
                var roles = _roleRepository.GetByUserIds(group.Select(x => x.Id).ToList(), group.Key);
                if (roles?.Count > 0)
                {
                    // Role ids of every customer group are collected and queried together.
                    roleIds.AddRange(roles.Select(x => x.Id));
                }
            }
            if (roleIds.Count > 0)
                rights.RoleAccessRights = _roleAccessRightsRepository.GetByRole(roleIds.Distinct().ToList(), types);
            rights.UserAccessRights = _userAccessRightsRepository.GetByUser(users.Select(x => x.Id).ToList(), types);
            return rights;
        }

        /// <summary>
        /// Passes default(AccessType) as the minimum and loadAll true, so rows of any type at or
        /// above the enum's default are kept, and user rights are read for every id, not only those
        /// without a role right.
        /// </summary>
        public Dictionary<long, AccessRight> GetRights(List<long> ids, User user, EntityTypes types)
        {
            return GetAccessRights(ids, user, types, default(AccessType), true);
        }

        /// <summary>
        /// Returns every matching row unmerged, role rows first and then user rows, so one
        /// principal or entity can appear more than once.
        /// </summary>
        public List<AccessRight> GetRights(long entityId, EntityTypes types)
        {
            var rights = new List<AccessRight>();
            var roleAccessRights = _roleAccessRightsRepository.Get(types, entityId);
            var userAccessRights = _userAccessRightsRepository.Get(types, entityId);
            foreach (var accessRight in roleAccessRights)
            {
                rights.Add(Map(accessRight));
            }
            foreach (var accessRight in userAccessRights)
            {
                rights.Add(Map(accessRight));
            }

            return rights;
        }

        public AccessRightResponse GetShared(User user, EntityTypes types)
        {
            var response = new AccessRightResponse();
            // The role lookup is keyed on the owner id, not the roles, so it runs for every user.
            response.RoleAccessRights =
                _roleAccessRightsRepository.GetByOwner(user.Id, types);
            response.UserAccessRights =
                _userAccessRightsRepository.GetByOwner(user.Id, types);
            return response;
        }

        /// <summary>
        /// Uses loadAll false, so user rights are only queried for ids that got no role right of at
        /// least the requested type.
        /// </summary>
        public Dictionary<long, AccessRight> GetRights(List<long> ids, User user, EntityTypes types, AccessType type)
        {
            return GetAccessRights(ids, user, types, type);
        }

        /// <summary>
        /// Builds one AccessRight per entity id from role rows first, then user rows, always
        /// keeping the row with the higher Type and skipping rows below the type argument. Example
        /// with ids [1,2]: if a role row gives entity 1 type value 2 and a user row gives it value
        /// 3, then with loadAll false only entity 2 is sent to the user query and entity 1 keeps
        /// value 2; with loadAll true both ids are queried and entity 1 becomes value 3 with Kind
        /// User. An empty id list or a null user yields an empty dictionary.
        /// </summary>
        private Dictionary<long, AccessRight> GetAccessRights(List<long> ids, User user, EntityTypes types,
            AccessType type, bool loadAll = false)
        {
            var rights = new Dictionary<long, AccessRight>(ids.Count);
            if (!ids.FastAny() || user == null)
                return rights;
            if (user.Roles?.Count > 0)
            {
                var roles = user.Roles.Select(x => x.Id).ToArray();
                var roleAccessRights = _roleAccessRightsRepository.Get(roles, types, ids);

                foreach (var roleAccessRight in roleAccessRights)
                {
                    // Rows below the requested type are dropped before merging, so they can never
                    // raise or fill an entry.
                    if (roleAccessRight.Type < type) continue;
                    if (rights.ContainsKey(roleAccessRight.EntityId))
                    {
                        if (rights[roleAccessRight.EntityId].Type < roleAccessRight.Type)
                        {
                            rights[roleAccessRight.EntityId] = Map(roleAccessRight);
                        }
                    }
                    else
                    {
                        rights.Add(roleAccessRight.EntityId, Map(roleAccessRight));
                    }
                }
            }
            // Entity ids already resolved by a role right are removed; when none were resolved,
            // the original list is used as is.
            var lefts = rights.Keys.FastAny() ? ids.Except(rights.Keys.Select(x => x)).ToList() : ids;
            // The non-short-circuit | still evaluates both sides of the bool test; the block runs
            // when some ids are left or when loadAll forces a full user lookup.
            if (lefts.Count > 0 | loadAll)
            {
                if (loadAll)
                    lefts = ids;
                var userAccessRights = _userAccessRightsRepository.Get(user.Id, types, lefts);
                foreach (var userAccessRight in userAccessRights)
                {
                    // The same keep-the-higher-Type merge as for roles, so a user row only
                    // replaces a role row when its Type is strictly greater.
                    if (userAccessRight.Type < type) continue;
                    if (rights.ContainsKey(userAccessRight.EntityId))
                    {
                        if (rights[userAccessRight.EntityId].Type < userAccessRight.Type)
                        {
                            rights[userAccessRight.EntityId] = Map(userAccessRight);
                        }
                    }
                    else
                    {
                        rights.Add(userAccessRight.EntityId, Map(userAccessRight));
                    }
                }
            }
            return rights;
        }



        /// <summary>
        /// Id holds the entity id and PrincipalId the role id; HasAccess is always true, so callers
        /// cannot tell a denied right from a missing one except by the absence of the key.
        /// </summary>
        private static AccessRight Map(RoleAccessRight accessRight)
        {
            return new AccessRight
            {
                Id = accessRight.EntityId,
                EntityType = (EntityTypes)accessRight.EntityType,
                Type = accessRight.Type,
                HasAccess = true,
                Kind = AccessRightKind.Role,
                PrincipalId = accessRight.PrincipalId
            };
        }

        private static AccessRight Map(UserAccessRight accessRight)
        {
            return new AccessRight
            {
                Id = accessRight.EntityId,
                EntityType = (EntityTypes)accessRight.EntityType,
                Type = accessRight.Type,
                HasAccess = true,
                Kind = AccessRightKind.User,
                PrincipalId = accessRight.PrincipalId
            };
        }

        /// <summary>
        /// Returns false for a null user; otherwise the entity must appear in the filtered lookup
        /// and its Type must also pass the HasRights extension check against the requested type.
        /// </summary>
        public bool HasRights(long id, User user, EntityTypes types, AccessType type)
        {
            if (user == null) return false;
            var rights = GetRights(new List<long>() { id }, user, types, type);

            if (rights.ContainsKey(id))
            {
                var right = rights[id];
                if (right.HasAccess && right.Type.HasRights(type))
                {
                    return true;
                };
            }
            return false;
        }

        /// <summary>
        /// Walks the input ids rather than the dictionary, so the result keeps the caller's order
        /// and repeats an id that was passed twice; a null user gives an empty list.
        /// </summary>
        public List<long> HasRights(List<long> ids, User user, EntityTypes types, AccessType type)
        {
            var rights = GetRights(ids, user, types, type);

            var result = new List<long>(ids.Count);
            foreach (var id in ids)
            {
                if (rights.ContainsKey(id))
                {
                    var right = rights[id];
                    if (right.HasAccess && right.Type.HasRights(type))
                    {
                        result.Add(id);
                    };
                }
            }

            return result;
        }

        public List<long> GetUserWhoHasAccessRights(List<long> entityIds, EntityTypes types)
        {

            return _userAccessRightsRepository.GetUserWhoHasAccessRights(types, entityIds);
        }


        /// <summary>
        /// Maps each entity id to the user ids that can reach it: direct user principals first,
        /// then the users of every role holding a right on that entity, merged without duplicates.
        /// </summary>
        public Dictionary<long, List<long>> GetUsersAccessRights(List<long> entityIds, EntityTypes types)
        {
            var roleGroup = _roleAccessRightsRepository.Get(types, entityIds)
                .GroupBy(x => x.EntityId).ToList();
            var userGroup = _userAccessRightsRepository.Get(types, entityIds).GroupBy(x => x.EntityId).ToList();
            var result = new Dictionary<long, List<long>>(userGroup.Count);
            foreach (var ug in userGroup)
            {
                result[ug.Key] = ug.Select(x => x.PrincipalId).Distinct().ToList();
            }

            foreach (var rg in roleGroup)
            {
                // The group key here is the entity id of the role rows, which is why it can be
                // matched against the user-based entries in result.
                var roleId = rg.Key;
                var roles = rg.Select(x => x.PrincipalId).ToList();
                var users = _roleRepository.GetUserIds(roles);
                if (result.ContainsKey(roleId))
                {
                    var temp = result[roleId];
                    temp.AddRange(users);
                    result[roleId] = temp.Distinct().ToList();
                }
                else
                {
                    // When no direct user rights exist for this entity, the list returned by
                    // GetUserIds is stored as is, without a Distinct pass.
                    result[roleId] = users;
                }
            }
            return result;
        }

        /// <summary>
        /// Saves the cross product of distinct role ids and entity ids in one call; for example 2
        /// roles and 3 entities give 6 rows. Entity ids are not de-duplicated, and nothing is
        /// checked against existing rows.
        /// </summary>
        public void AddRoles(List<long> ids, List<long> roleIds, EntityTypes entityType, AccessType accessType, long? ownerId = null)
        {
            var accessRights = new List<RoleAccessRight>();
            foreach (var roleId in roleIds.Distinct())
            {
                foreach (var entityId in ids)
                {
                    accessRights.Add(new RoleAccessRight
                    {
                        PrincipalId = roleId,
                        Type = accessType,
                        EntityId = entityId,
                        EntityType = (int)entityType,
                        OwnerId = ownerId
                    });
                }
            }

            _roleAccessRightsRepository.Save(accessRights);
        }

        /// <summary>
        /// Same cross product as AddRoles but for user principals, with duplicate user ids removed
        /// and entity ids kept as given.
        /// </summary>
        public void AddUsers(List<long> ids, List<long> userIds, EntityTypes entityType, AccessType accessType, long? ownerId = null)
        {
            var accessRights = new List<UserAccessRight>();
            foreach (var userId in userIds.Distinct())
            {
                foreach (var entityId in ids)
                {
                    accessRights.Add(new UserAccessRight
                    {
                        PrincipalId = userId,
                        Type = accessType,
                        EntityId = entityId,
                        EntityType = (int)entityType,
                        OwnerId = ownerId
                    });
                }
            }

            _userAccessRightsRepository.Save(accessRights);
        }



        /// <summary>
        /// Makes the entity's role rights match roleIds exactly at accessType. Roles without a row
        /// get a new row with no OwnerId, every existing row whose Type differs is retyped, both
        /// sets are saved together, and then rows for roles missing from roleIds are deleted. For
        /// example, with existing rows for roles {1,2}, a call with [2,3] inserts 3, retypes 2 if
        /// needed, and deletes 1.
        /// </summary>
        public void GrantRoleAccessToEntity(IEnumerable<long> roleIds, EntityTypes entityType, long entityId, AccessType accessType)
        {
            var ids = roleIds.ToList();
            var drop = _roleAccessRightsRepository.Get(entityType, entityId).ToList();
            var removed = new List<RoleAccessRight>();
            foreach (var roleId in ids)
            {
                if (!drop.Any(right => right.PrincipalId == roleId))
                {
                    removed.Add(new RoleAccessRight
                    {
                        EntityId = entityId,
                        EntityType = (int)entityType,
                        PrincipalId = roleId,
                        Type = accessType
                    });
                }
            }
            // This retypes every existing row, including those about to be deleted by the cleanup
            // below.
            var changed = drop.Where(right => right.Type != accessType).ToList();
            foreach (var right in changed)
                right.Type = accessType;
            removed.AddRange(changed);
            // New and changed rows are saved once, before the cleanup.
            if (removed.FastAny())
                _roleAccessRightsRepository.Save(removed);
            var toCleanup = drop.Where(right => !ids.Contains(right.PrincipalId)).Select(right => right.PrincipalId).ToList();
            if (toCleanup.FastAny())
            {
                _roleAccessRightsRepository
                    .Delete(entityType, entityId, toCleanup);
            }
        }

        /// <summary>
        /// Deletes only the listed roles' rows for this entity, with no check that they exist.
        /// </summary>
        public void RevokeRoleAccessToEntity(IEnumerable<long> roleIds, EntityTypes entityType, long entityId)
        {
            _roleAccessRightsRepository.Delete(entityType, entityId, roleIds);
        }

        /// <summary>
        /// Mirrors GrantRoleAccessToEntity for user principals, except that new rows record the
        /// acting user's Id as OwnerId, so user must not be null when at least one row is inserted.
        /// </summary>
        public void GrantUserAccessToEntity(IEnumerable<long> userIds, EntityTypes entityType,
            long entityId, AccessType accessType, User user)
        {
            var ids = userIds.ToList();
            var drop = _userAccessRightsRepository.Get(entityType, entityId).ToList();
            var removed = new List<UserAccessRight>();
            foreach (var id in ids)
            {
                if (!drop.Any(right => right.PrincipalId == id))
                {
                    removed.Add(new UserAccessRight
                    {
                        EntityId = entityId,
                        EntityType = (int)entityType,
                        PrincipalId = id,
                        Type = accessType,
                        OwnerId = user.Id
                    });
                }
            }
            var changed = drop.Where(right => right.Type != accessType).ToList();
            foreach (var right in changed)
                right.Type = accessType;
            removed.AddRange(changed);
            if (removed.FastAny())
                _userAccessRightsRepository.Save(removed);
            var toCleanup = drop.Where(right => !ids.Contains(right.PrincipalId)).Select(right => right.PrincipalId).ToList();
            // Principals that were not in userIds lose their rows for this entity after the save.
            if (toCleanup.FastAny())
                _userAccessRightsRepository.Delete(entityType, entityId, toCleanup);
        }

        public void RevokeUserAccessToEntity(IEnumerable<long> userIds, EntityTypes entityType, long entityId)
        {
            _userAccessRightsRepository.Delete(entityType, entityId, userIds);
        }

        /// <summary>
        /// Return list users with access to entity
        /// </summary>
        public List<long> UsersWithAccessToEntity(long id, EntityTypes entityType)
        {
            // Delegates to the user repository only, so users who reach the entity only through a
            // role are not part of this list.
            return _userAccessRightsRepository.UsersByEntity(entityType, id);
        }

        public List<long> RolesWithAccessToEntity(long id, EntityTypes entityType)
        {
            return _roleAccessRightsRepository.RolesByEntity(id, entityType);
        }

        /// <summary>
        /// Removes role rights first, then user rights, for all given entities of the type; it
        /// always returns true and does not report how many rows were deleted.
        /// </summary>
        public bool DeleteEntityAccessRights(EntityTypes entityType, IEnumerable<long> entityIds)
        {
            var ids = entityIds.ToList();
            _roleAccessRightsRepository.Delete(entityType, ids);
            _userAccessRightsRepository.Delete(entityType, ids);
            return true;
        }
    }
}
