/*
 * Contract for document directories: saving, updating, deleting and reading them by id, customer,
 * type, name or GetDocumentDirectory request, plus searching. It also tracks sharing to and by a
 * user, rights flags, read marks and ownership changes.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Dal.Files
{
    public interface IDocumentDirectoryRepository
    {
        List<DirectoryShortParent> GetParents(List<long> ids);

        List<DocumentDirectory> Save(List<DocumentDirectory> items);

        List<DocumentDirectory> Update(List<DocumentDirectory> items);

        void ChangeCustomer(int customerId, long userId);

        List<DocumentDirectory> GetAllRoots();

        List<DocumentDirectory> GetPatterns();

        /// <summary>
        /// GetSharedToMe and GetSharedByMe both take a full User and return only directory ids.
        /// </summary>
        List<long> GetSharedToMe(User user);

        void UpdateShare(List<long> ids, bool hasShare);

        List<long> GetDoubles();

        /// <summary>
        /// Takes a parent id and a name and returns a string name.
        /// </summary>
        string GetCopyName(long parentId, string name);

        List<long> GetSharedByMe(User user);

        List<DocumentDirectory> Get(GetDocumentDirectory request);

        List<DocumentDirectory> GetByCustomerId(int customerId);

        List<DocumentDirectory> Get(DirectoryType directoryType);

        List<DocumentDirectory> Get(List<long> ids);

        bool IsExists(long parentId, string name);

        /// <summary>
        /// parentId and ownerId are nullable, so the lookup works with or without a parent or an
        /// owner.
        /// </summary>
        DocumentDirectory GetExists(long? parentId, string name, long? ownerId);

        void Copy(long ownerId, int customerId);

        void Delete(long id, long ownerId);

        List<DocumentDirectory> Search(GetDocumentDirectory request);

        void MarkAsRead(long id, User user, DateTime readDate);

        /// <summary>
        /// Takes the same id list as UnMarkAsHasHasRights, which is its counterpart.
        /// </summary>
        void MarkAsHasHasRights(List<long> ids);

        void UnMarkAsHasHasRights(List<long> ids);

        /// <summary>
        /// parentId is optional. The other overload takes a whole DocumentDirectory.
        /// </summary>
        void ChangeOwner(List<long> ids, long ownerId, long? parentId);

        List<DocumentDirectory> Get(string name, long userId);

        void ChangeOwner(DocumentDirectory directory);
    }
}
