/*
 * Bundles one user's export data with their folders, files, a file path and a folder lookup keyed
 * by long id; customerId is a public field that starts at 1 unless the caller changes it.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.ExportUsers
{
    public sealed class CsExportUserRequest
    {
        public UserExportData User { get; set; }

        public List<FolderExportData> Folders { get; set; }

        public List<FileExportData> Files { get; set; }

        public string FilePath { get; set; }

        public bool OnlyFiles { get; set; }

        public Dictionary<long, FolderExportData> FolderDictionary { get; set; }

        public int customerId = 1;
    }
}
