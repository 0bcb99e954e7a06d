/*
 * Empties trash directories by deleting the child directories and documents of every root
 * directory of the configured type whose Timestamp is older than a set number of days. Roots are
 * handled in parallel, each in its own try block, so a failing root is logged and the other roots
 * go on. Every delete runs as the item's owner, looked up through the user service, and items with
 * no owner are left in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Server.Processing.Commands
{
    public sealed class DeleteGlobalTrashCommand: ICommand, IDisposable
    {
        private readonly ISettings _settings;
        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        private readonly IDirectoryService _directoryService;
        private readonly IDocumentService _documentService;
        private readonly IUserService _userService;
        private readonly int _days;
        private readonly ILogger _logger;
        private DirectoryType _directoryType = DirectoryType.GlobalTrash;

        public DeleteGlobalTrashCommand(ISettings settings, IDocumentDirectoryRepository documentDirectoryRepository, IDirectoryService directoryService, IDocumentService documentService, 
            IUserService userService, ILoggerFactory loggerFactory)
        {
            _settings = settings;
            _documentDirectoryRepository = documentDirectoryRepository;
            _directoryService = directoryService;
            _documentService = documentService;
            _userService = userService;
            // The age limit in days comes from the "days" setting, with 30 as default.
            _days = MessageHandlerSettingsHelper.GetAttIntValue(_settings, "days", 30);
            var directoryType = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "directoryType", null);
            if (!string.IsNullOrWhiteSpace(directoryType))
            {
                // This Enum.TryParse overload is case-sensitive. On failure it writes the enum's
                // default value into the field, so the field is set back to GlobalTrash. With no
                // setting at all, the field keeps its initializer.
                if (!Enum.TryParse(directoryType, out _directoryType))
                {
                    _directoryType = DirectoryType.GlobalTrash;
                }
            }

            _logger = loggerFactory.CreateLogger("DeleteGlobalTrashCommand");
        }
        public void Dispose()
        {
            
        }

        public void Execute()
        {
            var allRootTrashDirs = _documentDirectoryRepository.Get(_directoryType);
            
            // The body runs on several threads at once and only reads the shared fields. The
            // cutoff is recomputed from the current clock at each check.
            Parallel.ForEach(allRootTrashDirs, (rootDir) =>
            {
                try
                { 
                    foreach (var doc in _documentDirectoryRepository.Get(new GetDocumentDirectory()
                            {OnlyChildren = true, Ids = new[] {rootDir.Id}}))
                    {
                        // With _days = 30, an item stamped 31 days ago is older than UtcNow minus
                        // 30 days and is deleted, while one stamped 29 days ago stays.
                        if (doc.Timestamp < DateTime.UtcNow.AddDays(-_days))
                        {
                            if (doc.OwnerId.HasValue)
                            {
                                _logger.LogInformation($"Delete from global trash dir {doc.Id}");
                                // The first matching user, or null when none is returned, is
                                // passed as the acting user of the delete.
                                var user = _userService.GetByIds(new List<long> {doc.OwnerId.Value}, false).FirstOrDefault();
                                // Each expired directory is deleted with its own call.
                                _documentService.DeleteDirectory(new[] {doc.Id}, user  );
                            }
                        }
                    }

                    // Documents directly in the root are deleted once their Timestamp (refreshed
                    // when they are moved into it) is older than the same age. At most 100000 are
                    // taken per run.
                    var docs =
                        _documentService.GetDocuments(new DocumentRequest()
                        {
                            DirectoryId = rootDir.Id, Offset = 0, Size = 100000, IsProcessingAction = true
                        }).ToList();

                    // Documents are grouped by owner so that each delete call runs as that owner.
                    // Documents with no owner are kept.
                    foreach (var gr in docs.Where(x => x.OwnerId.HasValue && x.Timestamp < DateTime.UtcNow.AddDays(-_days)).GroupBy(x=>x.OwnerId.Value))
                    {
                        // One delete call per owner covers all of that owner's expired documents
                        // in this root.
                        var ids = gr.Select(x => x.Id).ToArray();
                        _logger.LogInformation("Delete from global trash docs " + string.Join(",", ids));
                        var user = _userService.GetByIds(new List<long> { gr.Key }, false).FirstOrDefault();
                        _documentService.DeleteDocument(ids, user, false);
                    }
                }
                catch (Exception e)
                {
                    // The error is logged for this root only; whatever this root had left is tried
                    // again on the next run.
                    _logger.LogError(e, e.Message);
                }
            });
        }
    }
}
