/*
 * Contract for stored files: paged reads and counts through ListOptions, saving, updating, moving
 * to a directory, owner changes, deletion and lookup by document.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Dal.Files
{
    public interface IFileRepository
    {
        void UpdateOwners(List<long> ids, long userId);

        List<FileEntity> Get(ListOptions options);

        long Count(ListOptions options);

        List<FileEntity> Save(List<FileEntity> items);

        void UpdateDirectory(long id, long directoryId);

        void Update(FileEntity item);

        FileEntity Get(long id);

        /// <summary>
        /// The session context is optional. The method returns a bool.
        /// </summary>
        bool Delete(long fileId, ISessionContext sessionContext = null);

        IEnumerable<FileEntity> GetByDocument(long documentId);
    }
}
