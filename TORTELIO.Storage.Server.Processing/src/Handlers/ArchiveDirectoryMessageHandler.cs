/*
 * Builds a zip of a document directory tree for a user task and stores it as a private file linked
 * to that task. Handle marks the task in progress and checks read rights on any requested
 * documents. Process then walks the directory and its children recursively, recreating folders
 * under a per-run working folder and copying documents into them in parallel. ZipDir packs that
 * folder into a sibling .zip, saves it and links it to the task. The task ends as Success or
 * Failed, and the finally block removes the working files either way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    public sealed class ArchiveDirectoryMessageHandler : IMessageHandler<ArchiveDirectoryMessage>
    {
        private readonly ISettings _settings;
        private readonly IFileService _fileService;
        private readonly IDocumentRepository _documentRepository;
        private readonly IDirectoryService _directoryService;
        private readonly IDocumentService _documentService;
        private readonly ITaskRepository _taskRepository;
        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        private readonly ILocalLogger _logger;
        /// <summary>
        /// Shared parent of every run's working folder: the app's base directory plus a folder name
        /// from settings, passed to DirectoryHelper.Recreate at each construction.
        /// </summary>
        private readonly string _folder;
        /// <summary>
        /// One lock per handler instance, so name-clash checks are serialized across all parallel
        /// copies this handler makes, whichever folder they target.
        /// </summary>
        private readonly object _copyNameLock = new object();

        public ArchiveDirectoryMessageHandler(ISettings settings,IFileService fileService, IDocumentRepository documentRepository
            , IDirectoryService directoryService, IDocumentService documentService, ITaskRepository taskRepository, IDocumentDirectoryRepository documentDirectoryRepository, ILocalLogger logger)
        {
            _settings = settings;
            _fileService = fileService;
            _documentRepository = documentRepository;
            _directoryService = directoryService;
            _documentService = documentService;
            _taskRepository = taskRepository;
            _documentDirectoryRepository = documentDirectoryRepository;
            _logger = logger;
            var folderName =
                _settings.GetAttStrValue("dir", "temp");
            _folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folderName);
            DirectoryHelper.Recreate(_folder);
        }

        public void Handle(ArchiveDirectoryMessage message)
        {
            var messageTask = message.Task;
            // The in-progress status is saved before any work starts; each exit from the try block
            // below saves a final status again.
            messageTask.Status = UserTaskStatus.InProgress;
            _taskRepository.Save(messageTask); 
            // Only the requested directory itself is fetched here; its subdirectories are found
            // later inside Process.
            var directories = _documentDirectoryRepository.Get(new List<long> { message.DirectoryId });
            // A fresh GUID per run keeps concurrent runs from sharing a working folder or zip path
            // inside _folder.
            var uid = Guid.NewGuid().ToString();
            var zipDirPath = Path.Combine(_folder, uid);
            try
            {
                // When specific documents are requested and the rights check returns none of them,
                // the task fails without building anything; if at least one is readable, the run
                // goes on.
                if (message.DocumentIds.FastAny() && !_documentService.HasRightsToDocuments(message.User, AccessType.Read, message.DocumentIds).FastAny())
                {
                    _logger?.Error($"User {message.User.Id} does not have access rights to documents {string.Join(",", message.DocumentIds)}");
                    messageTask.Status = UserTaskStatus.Failed;
                    _taskRepository.Save(messageTask); 
                    return;
                }
                Directory.CreateDirectory(zipDirPath);
                var returnNames = new List<string> { "r7disk" };
                foreach (var directory in directories)
                {
                    Process(directory, message.User,zipDirPath,message.DocumentIds);
                    returnNames.Add(directory.Name);
                }

                // For a directory named Reports the name becomes
                // r7disk_Reports_yyyy-MM-ddTHH:mm:ss.zip, the "s" format giving the sortable
                // pattern; the raw directory name is used here, unlike folder names inside the
                // archive, which pass through ReplaceInvalidChars.
                returnNames.Add($"{DateTime.UtcNow:s}");
                var returnName = string.Join("_", returnNames) + ".zip";
                ZipDir(message, zipDirPath,uid,messageTask,returnName);
                messageTask.Status = UserTaskStatus.Success;
                _taskRepository.Save(messageTask); 
                _logger.Info($"End Archive directory {message.DirectoryId} to {message.Task.Id}");
            }
            catch (Exception e)
            {
                _logger?.Error(e.Message,e);
                messageTask.Status = UserTaskStatus.Failed;
                _taskRepository.Save(messageTask); 
                // The failed status is saved before rethrowing, so the task record shows the
                // failure while the exception still reaches the caller.
                throw;
            }
            finally
            {
                // The working folder and the "<uid>.zip" file next to it are removed here.
                if (Directory.Exists(zipDirPath))
                {
                    Directory.Delete(zipDirPath, true);
                }
                if (File.Exists(zipDirPath + ".zip"))
                {
                    File.Delete(zipDirPath + ".zip");
                }
            }
           
        }

        private void ZipDir(ArchiveDirectoryMessage message, string rootPath,string uid,UserTask messageTask,string fileName)
        {
            // The zip is written next to the working folder, not inside it, so CreateFromDirectory
            // never packs its own output; Handle's finally block deletes it by the same path.
            var zipDirPath = rootPath + ".zip";
            _logger.Info("Start zip directory " + rootPath + " to " + zipDirPath);
            // With this overload the folder's contents become the zip's root entries, so the
            // archive starts at the top directory's folder rather than at the GUID-named folder.
            ZipFile.CreateFromDirectory(rootPath,zipDirPath);
            using (var fileStream = new FileStream(zipDirPath,FileMode.Open))
            {
                var zipFile = new FileEntity
                {
                    AccessModifier = AccessModifier.Private,
                    MimeType = "application/zip",
                    Name = fileName,
                    Size = fileStream.Length,
                    OwnerId = message.User.Id
                };
                var result = _fileService.Save(zipFile, fileStream);
                // The link uses the id returned by Save, so the file has to be saved before the
                // link is added.
                _taskRepository.AddLink(new TaskLinked{FileId = result.Id,TaskId = messageTask.Id,UserId = messageTask.UserId});
            }
        }

        public string ReplaceInvalidChars(string filename)
        {
            // Each invalid file-name character becomes one underscore: "a/b" gives "a_b" and
            // "a//b" gives "a__b"; which characters are invalid depends on the platform.
            return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
        }
        /// <summary>
        /// Создать папку и скопировать документы
        /// </summary>
        /// <returns>Есть ли файлы в папке</returns>
        private bool Process(DocumentDirectory directory,User user ,string rootPath,List<long> documentIds)
        {
            bool foundFile = false;
            _logger.Info($"Start archive directory:{directory.Id} to:{rootPath};docs count:{documentIds?.Count ?? 0}");
            try
            {
                // Without read rights on the directory, nothing is created for it or its children
                // and false is returned.
                if (_directoryService.HasRightsToDirectory(directory.Id,user,AccessType.Read))
                {
                    _logger.Info($"Hash HasRightsToDirectory archive directory:{directory.Id} to:{rootPath}");
                    var documentInfos = _documentRepository.GetShort(directory.Id);
                    if (documentIds.FastAny())
                    {
                        switch (directory.Type)
                        {
                            // For Project and Contragent directories the requested ids are
                            // narrowed to those the user may read, and the documents are loaded by
                            // id alone, whatever directory holds them; the narrowed list is also
                            // what the children receive.
                            case DirectoryType.Project:
                            case DirectoryType.Contragent:
                            {
                                documentIds = _documentService.HasRightsToDocuments(user, AccessType.Read, documentIds);
                                documentInfos = _documentRepository.GetShort(documentIds);
                                break;
                            }

                            // For other directory types the requested documents are loaded and
                            // only those lying in this directory are kept.
                            default:
                                documentInfos = _documentRepository.GetShort(documentIds);
                                documentInfos = documentInfos.Where(x => x.DirectoryId == directory.Id).ToList();
                                break;
                        }
                    }
                    var current = Path.Combine(rootPath,ReplaceInvalidChars(directory.Name));

                    // Each child is handled by a recursive Process call with this directory's
                    // folder as its root.
                    var children = _documentDirectoryRepository.Get(new GetDocumentDirectory
                    {
                        Ids = new []{directory.Id},
                        OnlyChildren = true
                    });

                    if (!Directory.Exists(current))
                    {
                        Directory.CreateDirectory(current);
                    }
                    _logger.Info($"Found documents {documentInfos.Count} for archive directory:{directory.Id} to:{rootPath}");

                    // Children are processed one after another before this directory's documents
                    // are copied; a child that ends with no files removes its own folder.
                    if (children.FastAny() || documentInfos.FastAny())
                    {
                        foreach (var childrenDirectory in children)
                        {
                            if (Process(childrenDirectory, user, current, documentIds))
                            {
                                foundFile = true;
                            }
                        }

                        Parallel.ForEach(documentInfos, documentInfo =>
                        {

                            // With a documentIds list, documents outside it are skipped; with
                            // null, every loaded document is copied.
                            if (documentIds != null && !documentIds.Contains(documentInfo.Id))
                            {
                                return;
                            }
                            _logger.Info($"Start copy document:{documentInfo.Id}");
                            var fileInfo = _fileService.Get(documentInfo);
                            if (fileInfo != null)
                            {
                                foundFile = true;
                                var fileName = ReplaceInvalidChars(documentInfo.Name);
                                var fileResultName = Path.Combine(current, fileName);
                                var counter = 0;
                                // Name clashes get a "Copy-N-" prefix that counts from 0. The
                                // check and the CreateNew run under one lock across parallel copies.
                                FileStream fileStream;
                                lock (_copyNameLock)
                                {
                                    // Example: if report.pdf already exists, Copy-0-report.pdf is
                                    // tried, then Copy-1-report.pdf, and so on until a free name
                                    // turns up.
                                    while (File.Exists(fileResultName))
                                    {
                                        fileResultName = Path.Combine(current, $"Copy-{counter}-{fileName}");
                                        counter++;
                                    }

                                    // CreateNew inside the lock reserves the name on disk before
                                    // the lock is released, so no other copy can pick the same
                                    // free name; the slower data copy runs outside the lock.
                                    fileStream = new FileStream(fileResultName, FileMode.CreateNew);
                                }

                                using (fileStream)
                                {
                                    // A file with a null stream still leaves an empty file under
                                    // the chosen name and counts as found.
                                    if (fileInfo.Stream != null)
                                    {
                                        fileInfo.Stream.CopyTo(fileStream);
                                        fileStream.Flush(true);
                                    }
                                    fileStream.Close();
                                }
                                _logger.Info($"End copy document:{documentInfo.Id}");
                                return;
                            }
                            _logger.Info($"Document not found:{documentInfo.Id}");
                        });
                    }
                    // A folder that received no file, directly or through a child, is removed so
                    // the archive holds no empty branches.
                    if (!foundFile)
                    {
                        if (Directory.Exists(current))
                        {
                            Directory.Delete(current);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The directory id is logged at each level the exception passes through, then it
                // is rethrown to Handle, which marks the task failed.
                _logger?.Error($"Can not archive directory {directory.Id}");
                throw;
            }

            return foundFile;
        }
    }
}
