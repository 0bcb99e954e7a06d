/*
 * Contract for saving ExportedDocument rows and reading or deleting them by source id.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Files
{
    public interface IExportedDirectoryRepository
    {
        void Save(List<ExportedDocument> items);

        ExportedDocument GetByFromId(long id);

        void DeleteByFrom(long id);
    }
}
