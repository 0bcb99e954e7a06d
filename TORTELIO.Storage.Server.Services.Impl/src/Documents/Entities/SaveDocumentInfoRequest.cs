/*
 * Carries a batch of document infos to save into a directory. It also holds user and role ids, an
 * access type and modifier, the acting user, and flags to skip conversion and to notify.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Documents.Entities
{
    public sealed class SaveDocumentInfoRequest
    {
        public List<DocumentInfo> Documents { get; set; }
        public List<long> UserIds { get; set; }
        public List<long> RoleIds { get; set; }
        public AccessType AccessType { get; set; }
        public FileAccessModifier AccessModifier { get; set; }
        public DocumentDirectoryDataModel Directory { get; set; }
        public User User { get; set; }
        public bool IsSkipConvert { get; set; }
        public bool Notify { get; set; }
    }
}
