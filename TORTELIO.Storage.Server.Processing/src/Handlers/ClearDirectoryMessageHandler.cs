/*
 * Clears a list of directories for a user as a tracked background task, saving the task's status
 * and progress before, during and after the work. On any failure the task is saved with Error
 * status and the exception is rethrown.
 */
using System;
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Services.Impl.Documents;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    public sealed class ClearDirectoryMessageHandler : IMessageHandler<ClearDirectoryMessage>
    {
        readonly ITaskRepository _taskRepository;
        readonly IDocumentService _documentService;
        readonly ILocalLogger _localLogger;

        public ClearDirectoryMessageHandler(ITaskRepository taskRepository, 
            IDocumentService documentService,
            ILocalLogger localLogger)
        {
            _taskRepository = taskRepository;
            _documentService = documentService;
            _localLogger = localLogger;
        }

        public void Handle(ClearDirectoryMessage message)
        {
            UserTask task = message.Task;
            task.Status = UserTaskStatus.Started;
            try
            {
                _localLogger.Info($"Clear started {task.Id}, Length:{message.DirectoryIds.Length}");
                _taskRepository.Save(task);

                for (var i = 0; i < message.DirectoryIds.Length; i++)
                {
                    var dirId = message.DirectoryIds[i];
                    _documentService.ClearDirectory(dirId, message.User);
                    // Progress is computed from the index before the finished directory is
                    // counted: with four ids it reads 0, 25, 50 and 75, and only the line after
                    // the loop sets 100.
                    task.Percent = i * 100d / message.DirectoryIds.Length;
                    _taskRepository.Save(task);
                }

                // An empty id list skips the loop, and the task goes straight to 100 and
                // Completed.
                task.Percent = 100;
                task.Status = UserTaskStatus.Completed;
                _taskRepository.Save(task);
            }
            catch (Exception)
            {
                task.Status = UserTaskStatus.Error;
                _taskRepository.Save(task);
                throw;
            }
        }
    }
}
