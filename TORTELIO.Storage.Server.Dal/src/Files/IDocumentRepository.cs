/*
 * Contract for documents in directories: saving, reading full or short views, per-user read state,
 * versions linked to files, counts per GetDocument request, name checks, deletion and owner
 * changes.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Dal.Files
{
    public interface IDocumentRepository
    {
        List<DocumentInfo> Save(List<DocumentInfo> items);

        DocumentInfo GetUserReads(long userId, long id);

        List<DocumentInfo> GetUserReads(long userId, IEnumerable<long> ids);

        List<DocumentInfo> Get(GetDocument request);

        List<DocumentInfo> GetShort(List<long> ids);

        List<DocumentInfo> GetShort(long directoryId);

        /// <summary>
        /// Looks up short document views by a list of hashes within one directory.
        /// </summary>
        List<DocumentInfo> GetShort(List<string> hash, long directoryId);

        void ChangeType(long id, DocumentType type);

        List<long> GetVersionsByFileIds(List<long>fileIds);

        List<DocumentVersion> GetVersions(long docId);

        /// <summary>
        /// LinkVersion and ChangeVersion both pair a file id with a document id.
        /// </summary>
        void LinkVersion(long fileId, long docId);

        void ChangeVersion(long fileId, long docId);

        List<Counters> GetCountGroup(GetDocument request);

        long Count(GetDocument request);

        bool IsExistsInDirectory(long directoryId, string fileName);

        /// <summary>
        /// Returns a nullable id for a file name within a directory.
        /// </summary>
        long? GetIdByName(long directoryId, string fileName);

        bool Delete(long id);

        void ChangeOwner(List<long> ids, long ownerId);

        /// <summary>
        /// Both counts take a customer, a start date and an optional end date.
        /// </summary>
        int GetDocumentsCount(int customerId, DateTime from, DateTime? to);

        int GetFilesCount(int customerId, DateTime from, DateTime? to);
    }
}
