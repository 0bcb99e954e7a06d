/*
 * Handles one avatar-persist message by loading the uploaded file from file storage and passing it
 * to the avatar upload service. When the message carries a user task, the task's status is saved
 * as running first, then as completed at 100 percent, or as errored if anything throws. A file
 * that storage cannot find ends the handling quietly after a log entry. Exceptions are logged and
 * rethrown once the task has been marked.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.FileStorages;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    public sealed class PersistAvatarImageMessageHandler : IMessageHandler<PersistAvatarImageMessage>
    {
        private readonly IAvatarUploadService _avatarUploadService;
        private readonly ITaskRepository _taskRepository;
        private readonly IPersistFileStorageService _persistFileStorageService;
        private readonly ILogger _logger;
        
        /// <param name="avatarUploadService">Avatar upload service.</param>
        public PersistAvatarImageMessageHandler(
            IAvatarUploadService avatarUploadService, 
            ITaskRepository taskRepository,
            IPersistFileStorageService persistFileStorageService,
            ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<PersistAvatarImageMessageHandler>();
            _avatarUploadService = avatarUploadService;
            _taskRepository = taskRepository;
            _persistFileStorageService = persistFileStorageService;
        }

        /// <summary>
        /// The running status is saved before any storage access, so a caller polling the task sees
        /// progress even if opening the stream takes time or fails.
        /// </summary>
        public void Handle (PersistAvatarImageMessage message)
        {
            var task = message.UserTask;
            try {
                if (task != null) {
                    // set is running
                    task.Status = UserTaskStatus.IsRunning;
                    _taskRepository.Save (task);
                }

                _logger.LogWarning ($"Start FileStorageId:{message.FileStorageId};Entities:{message.Entities?.Count}" +
                    $";{message.ContentLength};{_persistFileStorageService.GetType().Name}");
                
                // The using block disposes the stream as soon as UploadAvatar returns, so the
                // upload has to finish reading it within that call.
                using (var stream = _persistFileStorageService.GetStream (message.FileStorageId, null)) {

                    // A missing file returns without an exception, so the catch block is skipped
                    // and the task's status is not changed again.
                    if (stream == null) {
                        _logger.LogWarning ($"File not found FileStorageId:{message.FileStorageId};Entities:{message.Entities?.Count}" +
                            $";{message.ContentLength}");
                        return;
                    }

                    _logger.LogWarning ($"Stream found {stream.Position}->{stream.Length} FileStorageId:{message.FileStorageId};" +
                        $"Entities:{message.Entities?.Count};{message.ContentLength}");
                    // A null MimeType in the message is sent to the upload as image/jpeg. Any
                    // other value, including an empty string, is passed on unchanged.
                    _avatarUploadService.UploadAvatar (new AvatarUpdateData {
                        OriginalFileStorageId = message.FileStorageId,
                        Entities = message.Entities,
                        FileName = message.FileName,
                        MimeType = message.MimeType ?? "image/jpeg",
                        FileStream = stream,
                        ContentLength = message.ContentLength,
                    });
                } 

                // This point is reached only after the upload call returns without throwing,
                // because a missing stream already returned above.
                if (task != null)
                {
                    task.Percent = 100;
                    task.Status = UserTaskStatus.IsCompleted;
                    _taskRepository.Save(task);
                }
            } catch (System.Exception ex)
            {
                // The Error status is saved before rethrowing, so the task record reflects the
                // failure whatever the message pipeline then does with the exception.
                if (task != null)
                {
                    task.Status = UserTaskStatus.Error;
                    _taskRepository.Save(task);
                }
                _logger.LogError(ex, ex.Message);
                throw;
            }
        }
    }
}
