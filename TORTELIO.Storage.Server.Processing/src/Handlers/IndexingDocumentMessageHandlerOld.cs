/*
 * Indexes a stored document's text by running an external converter process on a local copy of the
 * file. Each request loads the short document record and checks its size and an in-memory cache
 * keyed by document and file id. It then copies the file stream into a working folder, writes a
 * conversion script beside it, runs the configured executable on that script and polls for the
 * text output. The text has its whitespace collapsed and goes to the search service, and the cache
 * entry then blocks repeats for its lifetime. The working folder is recreated when the handler is
 * built, and each request's script and input copy are removed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Impl.Contacts;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    /// <summary>
    /// Variant that converts files with a local converter process writing plain text to a temporary
    /// folder, instead of the conversion service.
    /// </summary>
    public sealed class IndexingDocumentMessageHandlerOld : IMessageHandler<IndexingDocumentMessage>
    {
        private readonly ISettings _settings;
        private readonly IFileService _fileService;
        private readonly IDocumentRepository _documentRepository;
        private readonly ILocalLogger _localLogger;
        private readonly ISearchDocumentService _documentService;
        private readonly ILocalLogger _logger;
        /// <summary>
        /// Absolute working folder that holds the input copies, the generated scripts and the
        /// converter's text outputs.
        /// </summary>
        private readonly string _folder;
        /// <summary>
        /// Executable started once per conversion, with the script path as its only argument.
        /// </summary>
        private readonly string _process;
        /// <summary>
        /// Entries are keyed "documentId;fileId". A key that is present makes a request return
        /// before any file is read.
        /// </summary>
        private readonly ICache<string, string> _cache;

        public IndexingDocumentMessageHandlerOld(
            ISettings settings,
            IFileService fileService,
            IDocumentRepository documentRepository,
            ILocalLogger localLogger,
            ISearchDocumentService documentService,
            ILocalLogger logger)
        {
            _settings = settings;
            _fileService = fileService;
            _documentRepository = documentRepository;
            _localLogger = localLogger;
            _documentService = documentService;
            _logger = logger;

            // The "dir" setting defaults to "temp" and is resolved under the application's base
            // directory.
            var folder = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "dir", "temp");
            _process = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "process", "docbuilder.exe");
            _folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
            // Recreates the working folder on construction, so files left there from a previous
            // run are discarded.
            DirectoryHelper.Recreate(_folder);

            _cache = new Cache<string, string>(60 * 60);
        }

        /// <summary>
        /// Process already logs failures through _logger, so an exception is logged a second time
        /// here before it is rethrown to the message bus.
        /// </summary>
        public void Handle(IndexingDocumentMessage message)
        {
            try
            {
                Process(message);
            }
            catch (Exception e)
            {
                _localLogger.Error(e.Message, e);
                throw;
            }
        }

        private void Process(IndexingDocumentMessage message)
        {
            // Sizes from 3 bytes up to this bound, inclusive, are processed. Anything outside that
            // range returns without indexing and without a cache entry.
            const int maxIndexFileSize = 104857600;
            _logger.Info($"Start indexing processing:{message.DocumentId}");
            // Each request gets its own script file name, so concurrent requests do not overwrite
            // each other's script.
            var bilderFileName =  Path.Combine(_folder, $"{Guid.NewGuid()}.docbuilder");
            // Stays empty unless an indexable file was copied. The finally block deletes it only
            // when the script exists, which happens only after this has been set.
            var fileName = string.Empty;
            // get document entity
            try
            {
                
                var document = _documentRepository.GetShort(new List<long> {message.DocumentId})
                    .FirstOrDefault();
                if (document == null || document.Size < 3 || document.Size > maxIndexFileSize)
                {
                    _localLogger.Info("Size to low or doc not found");
                    return;
                }
                
                // Requests that stop at the size check never reach this key, so they are
                // re-evaluated every time.
                var cacheKey = $"{document.Id};{document.FileId}";
                if (_cache.IsExists(cacheKey))
                {
                    _localLogger.Info($"File already indexed {document.FileId};{document.Name}");
                    return;
                }

                var file = _fileService.GetByDocumentId(message.DocumentId);
               
                
                using (file?.Stream)
                if (file?.Stream != null)
                {
                    // The extension comes from the stored file's MIME type, not from the document
                    // name.
                    var extension = file.File.MimeType.GetExtension();
                    if (!string.IsNullOrEmpty(extension))
                    {
                        if (CanIndexing(extension))
                        {
                            // A fresh GUID name keeps the copy that each request hands to the
                            // converter separate from the others.
                            fileName = Path.Combine(_folder, $"{Guid.NewGuid()}{extension}");

                            if (System.IO.File.Exists(fileName))
                            {
                                System.IO.File.Delete(fileName);
                            }
                            using (file?.Stream)
                            {
                                // Append on a fresh, uniquely named file behaves as create; the
                                // old file is deleted just above in case the name exists.
                                using (var stream = new FileStream(fileName, FileMode.Append))
                                {
                                    file?.Stream.CopyTo(stream);
                                    stream.Position = 0;
                                    stream.Flush(true);
                                    stream.Close();
                                }

                                // The output name is the input path plus the tick count plus
                                // ".txt", e.g. "...\abc.docx_638000000000000000.txt".
                                var stringBuilder = new StringBuilder(256);
                                // The tick suffix keeps the output name distinct from the input
                                // copy.
                                var outputFileName = $"{fileName}_{DateTime.UtcNow.Ticks}.txt";
                                // The script tells the converter to open the copy, save it as txt
                                // to outputFileName and close it.
                                stringBuilder.AppendLine("builder.OpenFile(\""+ fileName + "\", \"\");");
                                stringBuilder.AppendLine("builder.SaveFile(\"txt\", \"" + outputFileName + "\");");
                                stringBuilder.AppendLine("builder.CloseFile();");
                                // The script is written in UTF-8 so that non-ASCII paths inside it
                                // keep their characters.
                                System.IO.File.WriteAllText(bilderFileName, stringBuilder.ToString(), Encoding.UTF8);
                                // The script path is passed as the only argument, and the
                                // executable name is taken exactly as configured.
                                var procInfo = new ProcessStartInfo
                                {
                                    
                                    CreateNoWindow = false,
                                    UseShellExecute = false,
                                    FileName = _process,
                                    WindowStyle = ProcessWindowStyle.Hidden,
                                    Arguments = bilderFileName
                                };
                                _logger.Info($"Try convert file {document.Name};{document.Id};{stringBuilder};{document.FileId}");
                                // Disposing the process object releases its handle but does not
                                // stop the process.
                                using (var p = System.Diagnostics.Process.Start(procInfo))
                                {
                                    // Waits at most 300000 ms, five minutes; the process is not
                                    // killed if it is still running.
                                    p.WaitForExit(300000);
                                }

                                // In the worst case the wait lasts about 300 seconds for the
                                // process plus 10 seconds of polling.
                                var cnt = 0;
                                // Then polls up to 10 more times at 1 second intervals for the
                                // output file.
                                while (!System.IO.File.Exists(outputFileName)
                                    && cnt < 10)
                                {
                                    Thread.Sleep(1000);
                                    cnt++;
                                }
                                _logger.Info($"Try indexing file {document.Name};{document.Id}");
                                // When no output appears, nothing is indexed and the request still
                                // ends normally with a cache entry.
                                if (System.IO.File.Exists(outputFileName))
                                {
                                    // The text is read with the default encoding detection of
                                    // ReadAllText, which honours a byte order mark if one is
                                    // present.
                                    var text = System.IO.File.ReadAllText(outputFileName);
                                    text = Regex.Replace(text, @"\s+", " ");
                                    _logger.Info(document.Name + " indexing text " + ConstsRepositories.GetSubstring(text, 60));
                                    _documentService.Indexing(document, text);
                                    
                                    // The output file is deleted only after a successful Indexing
                                    // call.
                                    System.IO.File.Delete(outputFileName);
                                }
                            }
                        }

                        // Written even when the extension was not indexable or no output appeared,
                        // so such files are not retried within the hour.
                        _cache[cacheKey] = cacheKey;
                        _logger.Info($"End indexing file {document.Name};{document.Id}");
                    }
                    else
                        _logger.Info("Wrong file format");
                }
            }
            catch (Exception e)
            {
                // The error is logged here with the document id, then rethrown so that Handle and
                // the bus also see it.
                _logger.Error($"Error indexing:{message.DocumentId};{e.Message}", e);
                throw;
            }
            finally
            {
                // The copied input is deleted only when the script file exists, which is only
                // after the script was written.
                if (System.IO.File.Exists(bilderFileName))
                {
                    // The script and the input copy are deleted together, so an input copy whose
                    // script was never written is left in the folder until the next recreation.
                    System.IO.File.Delete(bilderFileName);
                    System.IO.File.Delete(fileName);
                }
              
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the extension with its leading dot. Spreadsheets and
        /// decks are included because this handler has no separate reader for them.
        /// </summary>
        private static bool CanIndexing(string extension)
        {
            var result = false;
            switch (extension)
            {
                case ".txt":
                case ".doc":
                case ".docx":
                case ".rtf":
                case ".odt":
                case ".csv":
                case ".xlsx":
                case ".xls":
                case ".ods":
                case ".pptx":
                case ".ppt":
                case ".odp":
                    result = true;
                    break;
            }

            return result;
        }
    }
}
