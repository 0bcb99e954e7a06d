/*
 * Handles the first stage of deleting a user: it optionally hands the user's MyDocuments tree to
 * another user, then marks the task half done and forwards the message for deletion. With no
 * transfer user it forwards straight away. Otherwise it loads the transfer, deleted and requesting
 * users, moves the deleted user's MyDocuments root toward the transfer user's root through the
 * directory service, records a hierarchy link and restores the moved tree recursively. A refused
 * move, a missing user or any exception marks the task as Error and stops the chain, so
 * DeleteUserMessage is published only on the forwarding paths.
 */
using System;
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Messages;

namespace TORTELIO.Storage.Server.Processing.Handlers.DeleteUser
{
    public class DeleteMoveDirectoryMessageHandler : IMessageHandler<DeleteMoveDirectoryMessage>
    {
        private readonly IBusManager _bus;
        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;
        private readonly IUserRepository _userRepository;
        private readonly IDocumentService _documentService;
        private readonly ITaskRepository _taskRepository;
        private readonly IDocumentRepository _documentRepository;
        private readonly IDirectoryService _directoryService;
        private readonly ILogger _logger;

        public DeleteMoveDirectoryMessageHandler(ISingleRmqBus bus,
            IDocumentDirectoryRepository documentDirectoryRepository,
            IUserRepository userRepository,
            IDocumentService documentService,
            ITaskRepository taskRepository,
            ILoggerFactory loggerFactory,
            IDocumentRepository documentRepository,
            IDirectoryHierarchyRepository directoryHierarchyRepository,
            IDirectoryService directoryService)
        {
            _bus = bus;
            _documentDirectoryRepository = documentDirectoryRepository;
            _userRepository = userRepository;
            _documentService = documentService;
            _taskRepository = taskRepository;
            _documentRepository = documentRepository;
            _logger = loggerFactory.CreateLogger<DeleteMoveDirectoryMessageHandler>();
            _directoryHierarchyRepository = directoryHierarchyRepository;
            _directoryService = directoryService;
        }

        public void Handle(DeleteMoveDirectoryMessage message)
        {
            try
            {
                // GetValueOrDefault makes the log show 0 when no transfer user is set.
                _logger.LogInformation($"Start delete user {message.DeleteUserId} with transfer to {message.TransferUserId.GetValueOrDefault()}");

                if (message.TransferUserId == null)
                {
                    SendToDelete(message);
                    return;
                }

                _logger.LogInformation($"Try to move {message.DeleteUserId} with transfer to {message.TransferUserId.GetValueOrDefault()}");
                // The cast is guarded by the null check above. adminUser, loaded from
                // message.UserId, is passed to MoveDirectoryToOwner along with the transfer user.
                var toUser = _userRepository.Get((long)message.TransferUserId);
                var deleteUser = _userRepository.Get(message.DeleteUserId);
                var adminUser = _userRepository.Get(message.UserId);
                // A missing user throws here, and the catch below turns that into an Error task,
                // so nothing is forwarded for deletion.
                if (toUser == null)
                {
                    throw new Exception($"Not found user {message.TransferUserId}");
                }
                if (deleteUser == null)
                {
                    throw new Exception($"Not found user {message.DeleteUserId}");
                }
                if(adminUser == null)
                {
                    throw new Exception($"Not found user {message.UserId}");
                }
                var deleteMyDoc = _documentDirectoryRepository.Get(new GetDocumentDirectory() { Type = DirectoryType.MyDocuments, User = deleteUser }).FirstOrDefault(x => x.Type == DirectoryType.MyDocuments);
                // First() throws if the transfer user has no MyDocuments root, unlike
                // FirstOrDefault for the deleted user; the catch turns that into a task error.
                var saveMyDoc = _documentDirectoryRepository.Get(new GetDocumentDirectory() { Type = DirectoryType.MyDocuments, User = toUser }).First(x => x.Type == DirectoryType.MyDocuments);
                _logger.LogInformation($"Found my doc {deleteMyDoc?.Id}; to: {saveMyDoc?.Id}");
                // A deleted user with no MyDocuments root has nothing to move, so deletion
                // proceeds.
                if (deleteMyDoc != null)
                {
                    // A false result logs, marks the task Error and returns before any hierarchy
                    // change or deletion, so the deleted user stays in place.
                    if (!_directoryService.MoveDirectoryToOwner(deleteMyDoc.Id, adminUser, deleteUser.Contact.GetShortName(), saveMyDoc.Id, toUser))
                    {
                        _logger.LogError($"Can't transfer directory {deleteMyDoc.Id} to user {toUser.Id}");
                        ErrorTask(message.Task);
                        return;
                    }

                    // The hierarchy link and the recursive restore run only after a successful
                    // move, and both are keyed to the transfer user's MyDocuments id.
                    _directoryService.AddHierarchy(saveMyDoc?.Id, deleteMyDoc.Id);

                    _directoryService.RecursiveRestore(deleteMyDoc, new System.Collections.Generic.List<long>() { saveMyDoc.Id });
                }

                SendToDelete(message);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Transfer delete user {message.DeleteUserId} files error, {e.Message}");
                ErrorTask(message.Task);
            }
        }

        /// <summary>
        /// Saves the task with Error status. Every caller stops after this, so no DeleteUserMessage
        /// follows.
        /// </summary>
        private void ErrorTask(UserTask task)
        {
            task.Status = UserTaskStatus.Error;
            _taskRepository.Save(task);
        }

        /// <summary>
        /// Sets the task to 50 percent, which DeleteUserMessageHandler later raises to 100 on
        /// completion. It then publishes the same message as a DeleteUserMessage for that handler.
        /// </summary>
        private void SendToDelete(DeleteMoveDirectoryMessage message)
        {
            message.Task.Percent = 50;
            _taskRepository.Save(message.Task);
            _bus.Publish<DeleteUserMessage>(message);
        }
    }
}
