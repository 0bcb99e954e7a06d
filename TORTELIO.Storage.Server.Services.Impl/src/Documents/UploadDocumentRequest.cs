/*
 * Groups the inputs of a document upload into one mutable object with no logic of its own. It
 * holds the file, user, device, target directory, an optional document id, user and role ids, link
 * access, copy rules and a result list.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Documents
{
    public sealed class UploadDocumentRequest
    {
        public FileResult File { get; set; }

        public User User { get; set; }

        public Device Device { get; set; }

        /// <summary>
        /// Defaults to 0 when not set.
        /// </summary>
        public long DirectoryId { get; set; }

        /// <summary>
        /// This is a public field rather than a property, like RoleIds and Rules, and it stays null
        /// until assigned.
        /// </summary>
        public long[] UserIds;

        public long[] RoleIds;

        /// <summary>
        /// Null means no document id was given.
        /// </summary>
        public long? DocumentId { get; set; }

        public List<DocumentDataModel> Result { get; set; }

        public LinkItem AccessByLink { get; set; }

        public bool SkipSaveAction { get; set; }

        public CopyRules Rules;
    }
}
