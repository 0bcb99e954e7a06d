/*
 * Repairs directories that the repository reports as duplicates. The duplicates are grouped by
 * parent and by name with " Old" removed. In each group one member is picked as the destination
 * and another as the source. If the two names differ only by a trailing " Old", the source's
 * subdirectories are moved or copied into the destination. Otherwise the source's documents are
 * copied into the destination and the source is renamed with an " Old" suffix. All reads and
 * writes go through the repositories and services passed to the constructor, and nothing is kept
 * between messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Server.Processing.Handlers.ImportUsers
{
    public sealed class FixExportFromCsMessageHandler : IMessageHandler<FixExportFromCsMessage>
    {
        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        private readonly IUserService _userService;
        private readonly IDirectoryService _directoryService;
        private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;
        private readonly IDocumentService _documentService;
        private readonly ILogger _logger;
        public FixExportFromCsMessageHandler(
            IDocumentDirectoryRepository documentDirectoryRepository,
            IUserService userService, IDirectoryService directoryService,
            IDirectoryHierarchyRepository directoryHierarchyRepository,
            ILoggerFactory loggerFactory, IDocumentService documentService)
        {
            _documentDirectoryRepository = documentDirectoryRepository;
            _userService = userService;
            _directoryService = directoryService;
            _directoryHierarchyRepository = directoryHierarchyRepository;
            _documentService = documentService;
            _logger = loggerFactory.CreateLogger<FixExportFromCsMessageHandler>();
        }

        public void Handle(FixExportFromCsMessage message)
        {
            var doubles = _documentDirectoryRepository.GetDoubles();

            var sources = _documentDirectoryRepository.Get(doubles);

            // Replace removes " Old" anywhere in the name, so "Docs" and "Docs Old" under parent 5
            // both get the key "5_Docs" and land in one group.
            var groupedSources = sources.GroupBy(x => $"{x.ParentId}_{x.Name.Replace(" Old", "")}");

            // Every directory returned here must have an OwnerId, because reading Value on a null
            // OwnerId throws InvalidOperationException.
            var users = sources.Select(x => x.OwnerId.Value).Distinct().ToList();
            var userDict = _userService.GetByIds(users, false).ToDictionary(x => x.Id);

            foreach (var group in groupedSources)
            {

                var first = group.FirstOrDefault();
                // Groups whose first member has no parent are skipped, and so are groups whose
                // parent can no longer be loaded.
                if (first?.ParentId == null)
                    continue;
                var parent = _documentDirectoryRepository.Get(new List<long> { first.ParentId.Value })
                    .FirstOrDefault();
                if (parent == null)
                    continue;
                // The destination must belong to the parent's owner and must not be named " Old".
                // A member whose Hash has no "-" is preferred, and any such member is accepted
                // otherwise.
                var dest = group.FirstOrDefault(x => x.OwnerId == parent.OwnerId && !x.Hash.Contains("-") && !x.Name.Contains(" Old"));
                if (dest == null)
                    dest = group.FirstOrDefault(x => x.OwnerId == parent.OwnerId && !x.Name.Contains(" Old"));

                // The source should be another owner's " Old" copy. If there is none, any member
                // other than the destination is used, so a group of one never gets a source.
                var source = group.FirstOrDefault(x => x.OwnerId != parent.OwnerId && x.Name.Contains(" Old"));
                if (source == null && dest != null)
                {
                    source = group.FirstOrDefault(x => x.Id != dest.Id);
                }

                if ((dest != null) && (source != null))
                {
                    // Example: with dest "Docs" and source "Docs Old", the subdirectories are
                    // merged. With source "Docs" (any other name) the documents are copied
                    // instead.
                    if (dest.Name + " Old" == source.Name)
                    {
                        var filter = new GetDocumentDirectory
                        {
                            OnlyChildren = true,
                            Ids = new[] { source.Id }
                        };
                        var subDirs = _documentDirectoryRepository.Get(filter);
                        foreach (var item in subDirs)
                        {
                            // If the destination already holds a child with this name, the child
                            // is copied rather than moved, which leaves both directories in place,
                            // and a warning is logged.
                            if (_documentDirectoryRepository.GetExists(dest.Id, item.Name, null) != null)
                            {
                                _directoryService.CopyDirWithoutCheckRights(new List<long> { item.Id }, dest.Id, dest.OwnerId.Value);
                                _logger.LogWarning($"Fix export Already exists in directory dest:{dest.Id};source:{source.Id};Name {item.Name}");
                            }
                            else
                            {
                                if (item.ParentId != dest.ParentId)
                                {
                                    // After the move, every directory the hierarchy lists for the
                                    // moved item takes the destination's owner and author, and
                                    // they are saved in one batch.
                                    _directoryService.ChangeParent(item, dest.Id);
                                    var childrens = _directoryHierarchyRepository.GetChildren(item.Id);
                                    var childDirs = _documentDirectoryRepository.Get(childrens);
                                    foreach (var res in childDirs)
                                    {
                                        res.OwnerId = dest.OwnerId;
                                        res.AuthorId = dest.AuthorId;
                                    }

                                    SaveDir(childDirs);
                                }
                            }
                        }
                    }
                    else
                    {
                        _logger.LogWarning($"Copy documents from {dest.Id} to {source.Id}");
                        _documentService.CopyDocuments(source, dest.Id, CopyRules.UseOriginal);

                        // When DeleteSourceFolder is set and the source has an owner, the rename
                        // below is skipped.
                        if (message.DeleteSourceFolder && source.OwnerId.HasValue)
                        {
                            _ = userDict[source.OwnerId.Value];
                            continue;
                        }

                        // The Hash is cleared along with the rename, and both changes are saved.
                        source.Name = source.Name + " Old";
                        source.Hash = string.Empty;
                        var items = new List<DocumentDirectory> { source };
                        SaveDir(items);
                        _logger.LogWarning($"Renamed folder {source.Id} {source.Name}");
                    }

                }
            }
        }

        /// <summary>
        /// Passes the batch to the repository's Save and returns what it returns.
        /// </summary>
        private List<DocumentDirectory> SaveDir(List<DocumentDirectory> documentDirectories)
        {
            return _documentDirectoryRepository.Save(documentDirectories);
        }
    }
}
