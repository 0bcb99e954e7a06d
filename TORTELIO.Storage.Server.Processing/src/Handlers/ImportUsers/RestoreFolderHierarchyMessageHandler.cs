/*
 * Restores the directory tree under every root directory. Handle fetches all roots and runs
 * RecursiveRestore on each one in parallel, logging before and after. Each run gets its own list
 * of ids, seeded with its root, so no mutable list is shared between threads.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Bralanor.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Server.Processing.Handlers.ImportUsers
{
   public sealed class RestoreFolderHierarchyMessage
   {
      public bool DeleteSourceFolder { get; set; }
   }

   public sealed class RestoreFolderHierarchyMessageHandler : IMessageHandler<RestoreFolderHierarchyMessage>
   {
      private readonly IDocumentDirectoryRepository _documentDirectoryRepository;

      private readonly IUserService _userService;

      private readonly IDirectoryService _directoryService;

      private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;

      private readonly IDocumentService _documentService;

      private readonly ILogger _logger;

      public RestoreFolderHierarchyMessageHandler (IDocumentDirectoryRepository documentDirectoryRepository,
                                                   IUserService userService,
                                                   IDirectoryService directoryService,
                                                   IDirectoryHierarchyRepository directoryHierarchyRepository,
                                                   ILoggerFactory loggerFactory,
                                                   IDocumentService documentService)
      {
         _documentDirectoryRepository = documentDirectoryRepository;
         _userService = userService;
         _directoryService = directoryService;
         _directoryHierarchyRepository = directoryHierarchyRepository;
         _documentService = documentService;
         _logger = loggerFactory.CreateLogger<RestoreFolderHierarchyMessageHandler> ();
      }

      public void Handle (RestoreFolderHierarchyMessage message)
      {
         _logger.LogInformation ("Start restore");

         // Parallel.ForEach blocks until every root is done, so "End restore" is logged only after
         // all roots finish. Exceptions from any iteration are collected and rethrown from Handle
         // as an AggregateException, and the end message is then not logged. RecursiveRestore runs
         // concurrently for different roots.
         Parallel.ForEach (_documentDirectoryRepository.GetAllRoots (), (root) =>
         {
            // A new list is created in each iteration so that the parallel calls do not write to a
            // shared collection.
            var s = new List<long> ();
            s.Add (root.Id);
            _directoryService.RecursiveRestore (root, s);
         });

         _logger.LogInformation ("End restore");
      }
   }
}
