/*
 * Moves the directories named in a move message under a target directory and records the outcome
 * on the message's user task. Handle marks the task in process and lets Process walk the selected
 * directories. It then saves the task as Completed at 100 percent, or as Fail before rethrowing.
 * For each directory, Process checks whether one of the same name already exists in the target and
 * then skips it, renames and moves it, or merges it into the existing one, as the copy rule says.
 * The merge is done by CopyDirectory, which recreates subdirectories depth-first and copies each
 * directory's documents after its children.
 */
using System;
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Settings;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl.Documents;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    public sealed class MoveDirectoryMessageHandler : IMessageHandler<MoveDirectoryMessage>
    {
        private readonly ISettings _settings;
        private readonly IFileService _fileService;
        private readonly IDocumentRepository _documentRepository;
        private readonly IDirectoryService _directoryService;
        private readonly IDocumentService _documentService;
        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        private readonly ISingleRmqBus _bus;
        private readonly ITaskRepository _taskRepository;
        private readonly ILocalLogger _logger;

        public MoveDirectoryMessageHandler(ISettings settings, IFileService fileService,
            IDocumentRepository documentRepository,
            IDirectoryService directoryService,
            IDocumentService documentService,
            IDocumentDirectoryRepository documentDirectoryRepository,
            ISingleRmqBus bus,
            ITaskRepository taskRepository,
            ILocalLogger logger)
        {
            _settings = settings;
            _fileService = fileService;
            _documentRepository = documentRepository;
            _directoryService = directoryService;
            _documentService = documentService;
            _documentDirectoryRepository = documentDirectoryRepository;
            _bus = bus;
            _taskRepository = taskRepository;
            _logger = logger;
        }

        /// <summary>
        /// Any exception from Process leaves the task saved as Fail and is rethrown, so the caller
        /// still sees the failure.
        /// </summary>
        public void Handle(MoveDirectoryMessage message)
        {
            var task = message.Task;
            task.Status = UserTaskStatus.InProcess;
            try
            {
                _logger.Info($"Start move taskId: {message.Task.Id}; ToDirectoryId:{message.ToDirectoryId}");
                Process(message);

                task.Status = UserTaskStatus.Completed;
                task.Percent = 100;
                _taskRepository.Save(task);

                _logger.Info($"End move TaskId:{message.Task.Id}; ToDirectoryId:{message.ToDirectoryId}");
            }
            catch (Exception exception)
            {
                task.Status = UserTaskStatus.Fail;
                _taskRepository.Save(task);
                Console.WriteLine(exception);
                throw;
            }
        }

        private void Process(MoveDirectoryMessage message)
        {
            // Saving here stores the InProcess status set by Handle before any directory is
            // changed.
            _taskRepository.Save(message.Task);
            // Directories are loaded by the ids in Items and handled in the order the repository
            // returns them.
            var dirs = _documentDirectoryRepository.Get(message.Items);
            _logger.Info(
                $"Move found dirs {string.Join(",", dirs.Select(x => x.Id))}; toDirId: {message.ToDirectoryId}");
            for (var index = 0; index < dirs.Count; index++)
            {
                var directory = dirs[index];
                // The target directory itself is skipped; directories after it in the list are
                // still moved.
                if (directory.Id == message.ToDirectoryId)
                {
                    continue;
                }

                // The moved directory is given the requesting user as owner before any rule is
                // applied.
                directory.OwnerId = message.User.Id;
                // Looks for a directory with the same name directly in the target; a non-null
                // result is that existing directory and makes the rule below apply.
                var isExists = _documentDirectoryRepository.GetExists(message.ToDirectoryId,
                    directory.Name, null);
                _logger.Info(
                    $"Start move {directory.Id} ToDirectoryId:{message.ToDirectoryId}; {message.Rule}; Name:{directory.Name} ;isExists:{isExists != null}");
                if (isExists != null)
                {
                    switch (message.Rule)
                    {
                        case CopyRules.DoNothing:
                            // continue here moves on to the next directory, so no End move line is
                            // logged for this one.
                            continue;

                        case CopyRules.Overwrite: //рекурсивно перебираем все файлы.
                            {
                                _logger.Info($"Move Overwrite {directory.Id}");
                                // Overwrite merges: the source's contents are copied into the
                                // existing same-name directory, with the target id as the
                                // recursion guard, and only then is the source deleted.
                                CopyDirectory(directory, isExists.Id, null, message.Rule, message.ToDirectoryId);
                                _documentService.DeleteDirectory(directory, message.User, true);
                                break;
                            }
                        case CopyRules.Copy:
                            {
                                _logger.Info($"Move Copy {directory.Id}");
                                // Copy keeps both: the moved directory takes a new name from
                                // GetCopyName for the target and is then reparented.
                                directory.Name = _documentDirectoryRepository.GetCopyName(message.ToDirectoryId,
                                    directory.Name); // რენეიმი თუ იგივეა
                                _directoryService.ChangeParent(directory, message.ToDirectoryId);
                                break;
                            }
                    }
                }
                else
                {
                    _directoryService.ChangeParent(directory, message.ToDirectoryId);
                }

                _logger.Info($"End move {directory.Id}");
            }
        }

        /// <summary>
        /// Each level loads only direct children, gets or creates a matching directory under
        /// toDirectoryId through GetOrAdd with the same rule, recurses into it, and copies
        /// fromDirectory's own documents last; rootDirId is passed down unchanged.
        /// </summary>
        private void CopyDirectory(DocumentDirectory fromDirectory, long toDirectoryId,
            UserTask? task,
            CopyRules rule, long rootDirId)
        {
            //Надо сделать проверку. что папки не одинаковые иначе получится бесконечный цикл
            if (fromDirectory.Id == rootDirId)
            {
                return;
            }

            var documentDirectories = _documentDirectoryRepository.Get(new GetDocumentDirectory
            {
                OnlyChildren = true,
                Ids = new[] {fromDirectory.Id}
            });

            for (var index = 0; index < documentDirectories.Count; index++)
            {
                var directory = documentDirectories[index];
                // A child that is the destination itself is skipped, so a directory is not copied
                // into its own copy.
                if (directory.Id == toDirectoryId)
                {
                    continue;
                }

                var nextDir = _documentService.GetOrAdd(toDirectoryId, directory, rule);
                _logger?.Warn($"Move dir From {fromDirectory?.Id} to:{toDirectoryId}");
                // When GetOrAdd returns null for a child, that child and its whole subtree are
                // left out.
                if (nextDir == null)
                {
                    _logger?.Warn($"Skip {fromDirectory?.Id} to:{toDirectoryId}");
                    continue;
                }

                //рекурсивно вызываем этот же метод для дочерних папок
                CopyDirectory(directory, nextDir.Id, null, rule, rootDirId);

                // Progress is saved only when a task is given; recursive calls pass null. Example:
                // with 4 children, finishing index 1 stores 100 × 1 / 4 = 25 percent.
                if (task != null)
                {
                    task.Percent = 100d * index /
                                   documentDirectories.Count; //удобно использовать для отображения состояния!
                    _taskRepository.Save(task);
                }
            }

            // Documents are copied after all subdirectories, with the same rule.
            _documentService.CopyDocuments(fromDirectory, toDirectoryId, rule);
        }
    }
}
