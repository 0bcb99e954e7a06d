/*
 * Declares the operations on stored files. A file's record or content can be read by request, by
 * document or by id; content is saved together with its record, and several files can be deleted
 * at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Files
{
    /// <summary>
    /// Stored files: their records and their content.
    /// </summary>
    public interface IFileService
    {
        FileDataModel GetFileInfo(FileRequest request);

        FileResult Get(FileRequest request);

        FileResult Get(DocumentInfo document);

        /// <summary>
        /// Returns the content stream paired with its stored record.
        /// </summary>
        Tuple<Stream, FileEntity> Get(long id);

        FileResult GetByDocumentId(long documentId);

        FileEntity Save(FileEntity file, Stream stream);

        void Delete(List<long> ids, bool force = false);
    }
}
