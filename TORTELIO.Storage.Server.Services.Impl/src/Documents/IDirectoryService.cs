/*
 * Declares the directory operations that other services call through this contract. It covers
 * reading a directory, a user's root folders and trees, listing a directory's documents, checking
 * access, and changing, copying, archiving, moving and restoring directories. Access can be
 * checked in two ways: by a user's own rights on a directory id, or by the rights a LinkItem
 * grants. LinkService uses the first when a link is made without a context link and the second
 * when one is given.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Documents
{
    /// <summary>
    /// Directories of the document storage: trees, rights, copies, moves and restores.
    /// </summary>
    public interface IDirectoryService
    {
        DocumentDirectoryDataModel GetDirectory(long id);

        DocumentDirectoryDataModel GetDirectory(DirectoryType type, User user);

        DocumentDirectory GetFolderByType(User user, DirectoryType type);

        Dictionary<DirectoryType, DocumentDirectory> GetRootDirectories(User user, bool useCache);

        List<DocumentDirectoryDataModel> GetDirectoryTree(DocumentDirectoryRequest request);

        List<DocumentDirectoryDataModel> GetDirectoryTreeByName(DocumentDirectoryRequest request);

        List<DocumentDirectoryDataModel> SearchDirectory(DocumentDirectoryRequest request);

        List<DocumentDirectoryDetailsDataModel> GetDirectoryDetails(GetDocument request);

        PagingResult<DocumentDataModel> GetDocuments(DocumentDirectoryRequest request);

        /// <summary>
        /// Checks the user's own rights on the directory id. LinkService.HasRights calls it when no
        /// context link is present.
        /// </summary>
        bool HasRightsToDirectory(long id, User user, AccessType type);

        /// <summary>
        /// Checks the access a link grants on the directory, with no user involved. LinkService
        /// calls it for links made from within another link.
        /// </summary>
        bool HasRightToDirectory(LinkItem link, long directoryId, AccessType type);

        DocumentDirectory AddDirectory(DocumentDirectoryDto directory);

        DocumentDirectory UpdateDirectory(DocumentDirectoryDto directory);

        DocumentDirectory RenameDirectory(long id, string name, User user);

        void MarkDirectoryAsRead(long id, User user, DateTime date);

        void CopyPattern(User user);

        /// <summary>
        /// Returns a long and takes a User and a CopyRules value. The variant below takes only an
        /// owner id and returns nothing.
        /// </summary>
        long CopyDirectory(List<long> ids, long toDirectoryId, User user, CopyRules rule);

        void CopyDirWithoutCheckRights(List<long> ids, long toDirectoryId, long ownerId);

        long ArchiveDirectory(long id, User user, List<long> documentIds);

        void ChangeParent(DocumentDirectory directory, long toDirectoryId);

        void AddHierarchy(long? parentId, long id);

        void RecursiveRestore(DocumentDirectory directory, List<long> path);

        /// <summary>
        /// Takes a source user and a target user, plus a new name and a target directory, and
        /// reports the outcome as a bool.
        /// </summary>
        bool MoveDirectoryToOwner(long id, User user, string name, long toDirectoryId, User toUser);
    }
}
