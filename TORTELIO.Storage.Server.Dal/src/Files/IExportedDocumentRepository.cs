/*
 * Contract for export mappings. Save takes a string source user id, a target id and a tenant.
 * Other members read mapped users or remove mappings by source id.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Files
{
    public interface IExportedDocumentRepository
    {
        void Save(string fromUserId, long toId, int tenant);

        void Save(List<ExportedDocument> items);

        ExportedDocument GetByFromId(long id);

        List<ExportedUser> GetUsers(List<long> userIds);

        ExportedUser GetSingleUsers(int customerId);

        void DeleteByFromId(long id);
    }
}
