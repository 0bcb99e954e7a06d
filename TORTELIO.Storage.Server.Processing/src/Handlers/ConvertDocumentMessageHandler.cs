/*
 * Converts a stored document to another format through an external conversion service and stores
 * the result as a new file owned by the task's user. Handle wraps Process with task status
 * bookkeeping. Process issues a one-hour read link to the document and builds a ConvertFile
 * request that points the service at that link. It downloads the converted bytes over HTTP,
 * deletes the link, saves the bytes as a file and links that file to the task. For PDF output it
 * also records the file as the document's offline copy.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Contracts.Messages;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using System.IO;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using System.Linq;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;
using System;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    public sealed class ConvertDocumentMessageHandler : IMessageHandler<ConvertDocumentMessage>
    {
        readonly ISettings _settings;
        readonly IFileService _fileService;
        readonly IDocumentRepository _documentRepository;
        readonly ILinkItemRepository _linkItemRepository;
        readonly IDocumentService _documentService;
        readonly IMessageSettingsService _messageSettingsService;
        readonly ITaskRepository _taskRepository;
        readonly ILocalLogger _logger;

        /// <summary>
        /// Временная папка для конвертации
        /// </summary>
        readonly string _folder;
        readonly string _process;


        public ConvertDocumentMessageHandler(
            ISettings settings,
            IFileService fileService,
            IDocumentRepository documentRepository,
            ILinkItemRepository linkItemRepository,
            IDocumentService documentService,
            IMessageSettingsService messageSettingsService,
            ITaskRepository taskRepository,
            ILocalLogger logger
            )
        {
            _settings = settings;
            _fileService = fileService;
            _documentRepository = documentRepository;
            _linkItemRepository = linkItemRepository;
            _documentService = documentService;
            _messageSettingsService = messageSettingsService;
            _taskRepository = taskRepository;
            _logger = logger;
            // The temp directory name comes from the dir setting, defaulting to temp, and is
            // resolved under the application base directory.
            var tempName = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "dir", "temp");
            _process = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "process", "docbuilder.exe");
            _folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, tempName);

            // The folder is recreated each time a handler instance is constructed.
            DirectoryHelper.Recreate(_folder);
        }

        public void Handle(ConvertDocumentMessage message)
        {
            var task = message.Task;
            // Started is only set in memory here; Process saves the task as its first step, so the
            // repository sees Started before any work.
            task.Status = UserTaskStatus.Started;

            try {
                Process(message);

                task.Status = UserTaskStatus.Completed;
                _taskRepository.Save(task);
            } catch (Exception ex) {
                task.Status = UserTaskStatus.Error;
                _taskRepository.Save (task);
                _logger.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Конвертация файла в формат
        /// </summary>
        /// <param name="message">Задание на конвертацию</param>
        private void Process(ConvertDocumentMessage message)
        {
            _taskRepository.Save(message.Task);

            _logger.Info($"Start convert document:{message.DocumentId}");
            var rfile = _fileService.GetByDocumentId(message.DocumentId);
            // The document is looked up by id among the short records; its id, file id, name and
            // MIME type feed the link, the request and the stored file.
            var doc = _documentRepository.GetShort(new System.Collections.Generic.List<long> { message.DocumentId }).FirstOrDefault();

            //ссылка на скачивание для Document Editor
            var linkItem = new LinkItem {
                AccessType = Contracts.AccessType.Read,
                EntityId = doc.Id,
                EntityType = Contracts.EntityTypes.Document,
                LifeTime = LinkLifeTimeType.Temporary,
                UserId = message.Task.UserId,
                Version = doc.FileId,
                Uid = Guid.NewGuid().ToString(),
                ExpirationDate = DateTime.UtcNow.AddSeconds(60 * 60) // 1 hour
            };
            // The URL takes VersionUid from the object the repository returns, not from the
            // LinkItem built above.
            var linkItemSaved = _linkItemRepository.Save(linkItem);

            //ссылка на файл из настроек
            var url = $"{_messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.ApiUrlDefault)}/api/v1/Link?uid={linkItemSaved.VersionUid}";
            // Both the source and target types are passed without a leading dot: if the MIME type
            // maps to .docx and the message type is .pdf, FileType is docx and OutputType is pdf.
            // Key is a new GUID for each conversion.
            var convertFile = new ConvertFile {
                Async = false,
                FileType = FileMimeType.GetExtensionSafe(doc.MimeType).Trim('.'),
                Key = Guid.NewGuid().ToString(),
                OutputType = message.Type.Trim('.'),
                Title = doc.Name,
                Url = url
            };

            var docMimeType = doc.MimeType;
            var docExtension = message.Type;
            // Image targets are stored as a zip archive: for a document named Report and type png,
            // the file becomes Report.zip with application/zip. Every other type keeps the
            // document's own MIME type and uses the message type as the extension, so pdf gives
            // Report.pdf.
            switch (message.Type) {
                case "jpeg":
                case "jpg":
                    docMimeType = "application/zip";
                    docExtension = "zip";
                    break;
                case "png":
                    docMimeType = "application/zip";
                    docExtension = "zip";
                    break;
            }
            // The document service turns the request into the full conversion URI that is fetched
            // below.
            var convertUri = _documentService.GetConvertedUri(convertFile);
            byte[] response = null;

            var handler = new System.Net.Http.HttpClientHandler() {
                SslProtocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12,
                ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual
            };

            using (var client = new System.Net.Http.HttpClient(handler)) {
                // The call blocks synchronously on the conversion service. Only a successful
                // result becomes the bytes of the stored file.
                var httpResponse = client.GetAsync(convertUri).Result;
                response = httpResponse.IsSuccessStatusCode ? httpResponse.Content.ReadAsByteArrayAsync().Result : null;
            }
            try {
                // The temporary link is deleted as soon as the download has finished and before
                // the result is examined, so it is removed whether or not the conversion
                // succeeded.
                _linkItemRepository.Delete(linkItemSaved.Id);
                if (response != null) {
                    _logger.Info($"converted document:{message.DocumentId}");
                    using (var stream = new MemoryStream(response)) {
                        var fileEntity = new FileEntity {
                            AccessModifier = (int)FileAccessModifier.OnlyForMe,
                            Name = doc.Name + "." + docExtension,
                            MimeType = docMimeType,
                            Description = $"Converted from {doc.Name}",
                            Size = stream.Length,
                            OwnerId = message.Task.UserId
                        };
                        // The stored file is private to the task's user, and TaskLinked ties the
                        // new file id to the task and that user.
                        var saved = _fileService.Save(fileEntity, stream);
                        _taskRepository.AddLink(new TaskLinked {
                            FileId = saved.Id,
                            TaskId = message.Task.Id,
                            UserId = message.Task.UserId
                        });
                        // Only PDF output is written back to the document as its OfflineFileId;
                        // other formats stay as task results only.
                        if (message.Type == "pdf") {
                            doc.OfflineFileId = saved.Id;
                            _documentRepository.Save(new System.Collections.Generic.List<DocumentInfo> { doc });
                        }
                    }
                    return;
                }
                // A null response, which comes from a non-success status, ends here; the catch
                // below logs and rethrows it, and Handle logs it again and marks the task Error.
                throw new InvalidDataException($"Doc or stream no found:{doc?.Id}, {message.DocumentId}, fileId:{rfile?.ExternalId}, folderId:{rfile?.ExternalFolderId}");
            }
            catch (Exception e) {
                _logger.Error(e.Message, e);
                throw;
            }
        }
    }
}
