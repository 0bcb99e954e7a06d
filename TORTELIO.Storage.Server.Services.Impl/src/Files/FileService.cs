using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.FileStorages;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Mappings;

namespace TORTELIO.Storage.Server.Services.Impl.Files
{
    /// <summary>
    /// File records in the Files table and their content in the folder store, keyed by the
    /// directory the file was saved in (0 for a file outside any directory) and the file id.
    /// </summary>
    public sealed class FileService : IFileService
    {
        private readonly IFileRepository _fileRepository;
        private readonly IDocumentRepository _documentRepository;
        private readonly IPersistFolderStorageService _storage;

        public FileService(IFileRepository fileRepository, IDocumentRepository documentRepository, IPersistFolderStorageService storage)
        {
            _fileRepository = fileRepository;
            _documentRepository = documentRepository;
            _storage = storage;
        }

        /// <summary>
        /// Null when the file is missing or, with CheckAccessRights, when the user may not read it:
        /// public files are open to all, files for registered users to any user, others to their
        /// owner and to the owners of the documents that hold them as a version.
        /// </summary>
        public FileDataModel GetFileInfo(FileRequest request)
        {
            var file = _fileRepository.Get(request.Id);
            if (file == null || (request.CheckAccessRights && !CanRead(file, request)))
            {
                return null;
            }

            return file.Map();
        }

        private bool CanRead(FileEntity file, FileRequest request)
        {
            var modifier = (FileAccessModifier)file.AccessModifier;
            if (modifier == FileAccessModifier.Public || (modifier == FileAccessModifier.ForRegistered && request.User != null))
            {
                return true;
            }

            if (request.User == null)
            {
                return false;
            }

            if (file.OwnerId == request.User.Id)
            {
                return true;
            }

            var documentIds = _documentRepository.GetVersionsByFileIds(new List<long> { file.Id });
            return _documentRepository.GetShort(documentIds).Any(x => x.OwnerId == request.User.Id);
        }

        public FileResult Get(FileRequest request)
        {
            var file = _fileRepository.Get(request.Id);
            if (file == null || (request.CheckAccessRights && !CanRead(file, request)))
            {
                return null;
            }

            var directoryId = file.DirectoryId ?? 0;
            return new FileResult
            {
                File = file.Map(),
                Stream = _storage.GetStream(directoryId, file.Id),
                ExternalId = file.ExternalId,
                ExternalFolderId = _storage.GetId(directoryId)
            };
        }

        public FileResult Get(DocumentInfo document)
        {
            return Get(new FileRequest { Id = document.FileId });
        }

        public Tuple<Stream, FileEntity> Get(long id)
        {
            var file = _fileRepository.Get(id);
            if (file == null)
            {
                return null;
            }

            return Tuple.Create(_storage.GetStream(file.DirectoryId ?? 0, file.Id), file);
        }

        public FileResult GetByDocumentId(long documentId)
        {
            var document = _documentRepository.GetShort(new List<long> { documentId }).FirstOrDefault();
            return document == null ? null : Get(document);
        }

        /// <summary>
        /// A file with an id keeps it and gets the new content; the size is the stream's when it
        /// can tell it.
        /// </summary>
        public FileEntity Save(FileEntity file, Stream stream)
        {
            if (stream.CanSeek)
            {
                stream.Position = 0;
                file.Size = stream.Length;
            }

            _fileRepository.Save(new List<FileEntity> { file });
            file.ExternalId = _storage.Save(file.DirectoryId ?? 0, file.Id, stream);
            _fileRepository.Update(file);
            return file;
        }

        /// <summary>
        /// A file that a document still holds as a version is kept unless force is set.
        /// </summary>
        public void Delete(List<long> ids, bool force = false)
        {
            foreach (var file in ids.Select(_fileRepository.Get).Where(x => x != null))
            {
                if (!force && _documentRepository.GetVersionsByFileIds(new List<long> { file.Id }).Any())
                {
                    continue;
                }

                _storage.Delete(file.DirectoryId ?? 0, file.Id);
                _fileRepository.Delete(file.Id);
            }
        }
    }
}
