/*
 * Completes the deletion of a user after the directory-transfer stage. Handle loads the requesting
 * and deleted users and queues one DeleteUserEmailMessage for each mailbox of the deleted user. It
 * then deletes all directories through the document service, deletes the user record, marks the
 * in-memory user UnRegistered and sends it to the export service. The task ends as Completed at
 * 100 percent, or as Error if directory deletion reports failure or any step throws.
 */
using System;
using System.Collections.Generic;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.ExportUsers;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Messages;

namespace TORTELIO.Storage.Server.Processing.Handlers.DeleteUser
{
    public class DeleteUserMessageHandler : IMessageHandler<DeleteUserMessage>
    {
        private readonly IDocumentService _documentService;
        private readonly ITaskRepository _taskRepository;
        private readonly IUserRepository _userRepository;
        private readonly IUserEmailRepository _userEmailRepository;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly ILogger _logger;
        private readonly IExportUserOtherSystemService _exportUserOtherSystemService;

        public DeleteUserMessageHandler(IDocumentService documentService, 
            ITaskRepository taskRepository, 
            IUserRepository userRepository,
            IUserEmailRepository userEmailRepository,
            ISingleRmqBus singleRmqBus,
            ILoggerFactory loggerFactory, 
            IExportUserOtherSystemService exportUserOtherSystemService)
        {
            _documentService = documentService;
            _taskRepository = taskRepository;
            _userRepository = userRepository;
            _userEmailRepository = userEmailRepository;
            _singleRmqBus = singleRmqBus;
            _logger = loggerFactory.CreateLogger<DeleteUserMessageHandler>();
            _exportUserOtherSystemService = exportUserOtherSystemService;
        }

        public void Handle(DeleteUserMessage message)
        {
            try
            {
                var user = _userRepository.Get(message.UserId);
                var deleteUser = _userRepository.Get(message.DeleteUserId);
                var userEmails = _userEmailRepository.GetByUserId(message.DeleteUserId);

                // The mailbox deletions are published before directory deletion, so they stay
                // queued even if DeleteAllDirectories fails and the task ends in Error.
                foreach (var userEmail in userEmails)
                {
                    _singleRmqBus.Publish(new DeleteUserEmailMessage { Id = userEmail.Id, User = deleteUser });
                }

                if (!_documentService.DeleteAllDirectories(user, deleteUser))
                {
                    _logger.LogError($"Delete user {message.DeleteUserId} error");
                    TaskError(message.Task);
                    return;
                }
                // The status is changed after the repository delete, on the object loaded earlier,
                // so the export receives that object with UnRegistered status and does not re-read
                // it.
                _userRepository.Delete(message.DeleteUserId);
                deleteUser.Status = Contracts.Models.UserStatus.UnRegistered;

                _exportUserOtherSystemService.SendUsers(new List<User>(){deleteUser});

                // Raises the task from the 50 percent set by the previous stage to 100.
                message.Task.Status = UserTaskStatus.Completed;
                message.Task.Percent = 100;
                _taskRepository.Save(message.Task);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Delete user {message.DeleteUserId} error, {e.Message}");
                TaskError(message.Task);
            }
        }

        /// <summary>
        /// Saves the task with Error status and leaves its percent as it was.
        /// </summary>
        private void TaskError(UserTask task)
        {
            task.Status = UserTaskStatus.Error;
            _taskRepository.Save(task);
        }
    }
}
