/*
 * Indexes a stored document's text for search when an indexing message arrives. Handle wraps
 * Process, which loads the document's short record, rejects out-of-range sizes and recently
 * indexed document/file pairs, opens the file stream, and picks a path from the extension derived
 * from the file's MIME type. Spreadsheets and presentations are read in place with the Open XML
 * SDK and their text is indexed. Other whitelisted formats are fetched by a conversion service
 * through a temporary read link, and the returned text is whitespace-collapsed before indexing.
 * The in-memory cache lives as long as this handler instance and is shared by every message it
 * handles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Settings;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Impl.Contacts;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    public sealed class IndexingDocumentMessageHandler : IMessageHandler<IndexingDocumentMessage>
    {
        private readonly ISettings _settings;
        private readonly IFileService _fileService;
        private readonly IDocumentRepository _documentRepository;
        private readonly ILinkItemRepository _linkItemRepository;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IDocumentService _documentService;
        private readonly ILocalLogger _localLogger;
        private readonly ISearchDocumentService _documentSearchService;
        /// <summary>
        /// Both loggers are injected separately: _localLogger takes the outer error and the
        /// early-exit notes, while _logger takes progress and the inner error log.
        /// </summary>
        private readonly ILocalLogger _logger;
        /// <summary>
        /// Written only at the end of the default extension branch in Process, so spreadsheet and
        /// presentation paths never mark their key and are re-read on every message.
        /// </summary>
        private readonly ICache<string, string> _cache;

        public IndexingDocumentMessageHandler(
            ISettings settings,
            IFileService fileService,
            IDocumentRepository documentRepository,
            ILinkItemRepository linkItemRepository,
            IMessageSettingsService messageSettingsService,
            IDocumentService documentService,
            ILocalLogger localLogger,
            ISearchDocumentService documentSearchService,
            ILocalLogger logger)
        {
            _settings = settings;
            _fileService = fileService;
            _documentRepository = documentRepository;
            _linkItemRepository = linkItemRepository;
            _messageSettingsService = messageSettingsService;
            _documentService = documentService;
            _localLogger = localLogger;
            _documentSearchService = documentSearchService;
            _logger = logger;
            // Cache lifetime is 60 * 60 = 3600, keyed by document and file id, so a repeat request for
            // the same document file version within that window is skipped.
            _cache = new Cache<string, string>(60 * 60);
        }

        /// <summary>
        /// Because Process already logs and rethrows, a failure is logged twice, once per logger,
        /// before it propagates to the message dispatcher.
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
            // Sizes must fall within 3..104857600 inclusive; for example a Size of 2 or 104857601
            // ends processing with only an info log.
            const int maxIndexFileSize = 104857600;
            _logger.Info($"Start indexing processing:{message.DocumentId}");
            // get document entity
            try
            {
                // Only the first match is used; an unknown id yields null and takes the early
                // return below.
                var document = _documentRepository.GetShort(new List<long> {message.DocumentId})
                                  .FirstOrDefault();
                if (document == null || document.Size < 3 || document.Size > maxIndexFileSize)
                {
                    _localLogger.Info("Size to low or doc not found");
                    return;
                }

                // The key combines the document id and the file id, so each document sharing one
                // stored file is indexed on its own within the cache window.
                var cacheKey = $"{document.Id};{document.FileId}";
                if (_cache.IsExists(cacheKey))
                {
                    _localLogger.Info($"File already indexed {document.FileId};{document.Name}");
                    return;
                }

                // When no file or no stream comes back, the outer if is skipped, so nothing is
                // logged, indexed or cached.
                var file = _fileService.GetByDocumentId(message.DocumentId);
                using (file?.Stream)
                if (file?.Stream != null)
                {
                    // An empty extension falls to the else below and logs "Wrong file format"
                    // without caching the key.
                    var extension = file.File.MimeType.GetExtension();
                    if (!string.IsNullOrEmpty(extension))
                        switch (extension)
                        {
                            // Returning here skips the cache write and the end log of the default
                            // branch.
                            case ".xls":
                            case ".xlsx":
                                IndexingXls(file, document);
                                return;
                            case ".ppt":
                            case ".pptx":
                                IndexingPpt(file, document);
                                return;
                            default:
                                // Extensions outside the whitelist skip link creation and
                                // conversion, yet still reach the cache write below, so they are
                                // not retried within the cache window.
                                if (CanIndexing(extension))
                                {
                                    // create link      
                                    var link = _linkItemRepository.Save(new Dal.Files.LinkItem
                                    {
                                        AccessType = AccessType.Read,
                                        EntityId = document.Id,
                                        EntityType = EntityTypes.Document,
                                        LifeTime = Dal.Files.LinkLifeTimeType.Temporary,
                                        UserId = message.UserId,
                                        Version = document.FileId,
                                        Uid = Guid.NewGuid().ToString(),
                                        ExpirationDate = DateTime.UtcNow.AddMinutes(10) // 10 - время жизни ссылки на файл
                                    });
                                    // The converter receives a URL made of the site URL setting
                                    // (or its default), the Link API path and the new link's
                                    // VersionUid.
                                    var doc = _messageSettingsService.GetDefault(MessageKeys.SiteUrl,
                                                                  MessageKeys.ApiUrlDefault) +
                                              "/api/v1/Link?uid="
                                              + link.VersionUid;
                                    // FileType is the document's extension without its dot, e.g.
                                    // ".docx" becomes "docx"; a new Key is generated on every call
                                    // and the result is requested as plain text.
                                    var convertFile = new ConvertFile
                                    {
                                        Async = false,
                                        FileType = document.MimeType.GetExtensionSafe().Trim('.'),
                                        Key = Guid.NewGuid().ToString(),
                                        OutputType = "txt",
                                        Title = document.Name,
                                        Url = doc
                                    };

                                    // The converter reads the file through the link, not from
                                    // this stream.
                                    using (file?.Stream)
                                    {
                                        // GetConvertedUri returns the address from which the
                                        // converted text is downloaded below.
                                        var uri = _documentService.GetConvertedUri(convertFile);
                                        _logger.Info($"Try convert file {document.Name};{document.Id};{document.FileId};aoi:{doc};convertedUrl:{uri}");
                                        byte[] txtFile = null;
                                        // The handler limits TLS to versions 1.0 through 1.2 and
                                        // sends no client certificate unless one is added
                                        // manually.
                                        var clientHandler = new HttpClientHandler()
                                        {
                                            SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12,
                                            ClientCertificateOptions = ClientCertificateOption.Manual
                                        };

                                        using (var client = new HttpClient(clientHandler){})
                                        {
                                            // Blocks on the async calls because Handle is
                                            // synchronous; only a successful response body is
                                            // indexed as text.
                                            var response = client.GetAsync(uri).Result;
                                            // A non-success status leaves txtFile null, so nothing
                                            // is indexed, but the link is still deleted and the
                                            // key still cached.
                                            txtFile = response.IsSuccessStatusCode ? response.Content.ReadAsByteArrayAsync().Result : null;
                                        }

                                        _logger.Info($"Try indexing file {document.Name};{document.Id};Length:{txtFile?.Length}");
                                        if (txtFile != null)
                                        {
                                            // get text file
                                            var text = Encoding.UTF8.GetString(txtFile);
                                            // Every run of whitespace, including line breaks,
                                            // becomes one space, e.g. "a\r\n\tb" becomes "a b".
                                            text = Regex.Replace(text, @"\s+", " ");
                                            _logger.Info($"{document.Name} indexing text {ConstsRepositories.GetSubstring(text, 60)}");
                                            _documentSearchService.Indexing(document, text);
                                        }
                                    }

                                    // clear
                                    _linkItemRepository.Delete(link.Id);
                                }

                                // Key and value are the same string; only the key's presence is
                                // checked by IsExists.
                                _cache[cacheKey] = cacheKey;
                                _logger.Info($"End indexing file {document.Name};{document.Id}");

                                break;
                        }
                    else
                        _logger.Info("Wrong file format");
                }
            }
            catch (Exception e)
            {
                // The document id is added to the message so failures can be traced to a document,
                // and the exception is rethrown to Handle.
                _logger.Error($"Error indexing:{message.DocumentId};{e.Message}", e);
                throw;
            }
        }

        /// <summary>
        /// Opens the stream read-only, gathers all slide text and passes it to the search service
        /// as one string.
        /// </summary>
        private void IndexingPpt(FileResult file, DocumentInfo doc)
        {
            using (var presentationDocument = PresentationDocument.Open(file.Stream, false))
            {
                var nnn = GetAllTextInSlideFromPresentation(presentationDocument);
                _documentSearchService.Indexing(doc, nnn);
                _logger.Info($"End indexing file {doc.Name};{doc.Id},{ConstsRepositories.GetSubstring(nnn, 60)}");
            }
        }

        /// <summary>
        ///     Returns all the text in all of the slides in the presentation.
        /// </summary>
        /// <param name="presentationDocument">
        ///     The PowerPoint presentation file to retrieve the text from.
        /// </param>
        /// <returns>All of the text in the PowerPoint presentation document.</returns>
        private static string GetAllTextInSlideFromPresentation(PresentationDocument presentationDocument)
        {
            // Initial capacity is 2048 * 256 = 524288 characters, so most presentations need no
            // buffer regrowth.
            var allText = new StringBuilder(2048 * 256);
            var prstPart = presentationDocument.PresentationPart;
            if (prstPart?.Presentation != null)
            {
                var prst = prstPart.Presentation;
                if (prst.SlideIdList != null)
                {
                    // Slides are visited in SlideIdList order, which is presentation order, and
                    // each id's relationship id resolves to its SlidePart.
                    var slideIds = prst.SlideIdList.ChildElements;
                    for (var sldId = 0; sldId < slideIds.Count; sldId++)
                    {
                        var rId = ((DocumentFormat.OpenXml.Presentation.SlideId) slideIds[sldId]).RelationshipId;
                        if (rId != null)
                        {
                            var slidePart = (SlidePart) prstPart.GetPartById(rId);

                            var slideText = GetAllTextInSlideFromPart(slidePart);
                            // Blank slides add nothing; each other slide's text is followed by one
                            // space, so slides do not run together.
                            if (!string.IsNullOrWhiteSpace(slideText)) allText.Append(slideText + " ");
                        }
                    }
                }
            }

            return allText.ToString();
        }

        /// <summary>
        /// Runs inside a paragraph are joined with no separator and each non-empty paragraph gets a
        /// trailing space, e.g. runs "Hel" and "lo" give "Hello ".
        /// </summary>
        private static string GetAllTextInSlideFromPart(SlidePart slidePart)
        {
            if (slidePart == null) throw new ArgumentNullException(nameof(slidePart));

            var sb = new StringBuilder();

            if (slidePart.Slide != null)
                foreach (var paragraph in
                    slidePart.Slide.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>())
                {
                    var paragraphSb = new StringBuilder();
                    foreach (var text
                        in paragraph.Descendants<DocumentFormat.OpenXml.Drawing.Text>())
                        paragraphSb.Append(text.Text);

                    if (paragraphSb.Length > 0) sb.Append(paragraphSb + " ");
                }

            return sb.ToString();
        }

        /// <summary>
        /// Reads only the first worksheet part; text from other sheets is not indexed.
        /// </summary>
        private void IndexingXls(FileResult file, DocumentInfo doc)
        {
            using (var xss = SpreadsheetDocument.Open(file?.Stream, false))
            {
                //Read the first Sheets Cells.
                var wbPart = xss.WorkbookPart;
                if (wbPart == null)
                    wbPart = xss.AddWorkbookPart();
                // First throws InvalidOperationException when there is no worksheet part, which
                // Process logs and rethrows.
                var wsPart = wbPart.WorksheetParts.First();
                var nnn = new StringBuilder();
                foreach (var sd in wsPart.Worksheet.Elements<SheetData>())
                    //Loop through rows
                {
                    foreach (var row in sd.Elements<Row>())
                        //Loop through cells.
                    foreach (var c in row.Elements())
                    {
                        var ccc = c as Cell;
                        var nn = string.Empty;
                        // Typed cells contribute only when they are shared strings; other typed
                        // cells, such as booleans or inline strings, leave nn empty.
                        if (ccc?.DataType != null)
                        {
                            if (ccc?.DataType == CellValues.SharedString)
                            {
                                var id = -1;
                                // A shared-string cell stores an index into the shared string
                                // table, e.g. "3" selects the fourth item.
                                if (int.TryParse(ccc.InnerText, out id))
                                {
                                    var item = GetSharedStringItemById(wbPart, id);
                                    // Falls back from the item's Text element to its InnerText
                                    // (covering rich-text runs) and then to its raw XML.
                                    if (item?.Text != null)
                                        nn = item.Text.Text;
                                    else if (item?.InnerText != null)
                                        nn = item.InnerText;
                                    else if (item?.InnerXml != null) nn = item.InnerXml;
                                }
                            }
                        }
                        else
                        {
                            // Untyped cells, such as plain numbers, are indexed by their stored
                            // value text.
                            nn = ccc?.CellValue?.Text;
                        }


                        if (!string.IsNullOrWhiteSpace(nn))
                            nnn.Append(nn + " ");
                    }
                }

                var text = nnn.ToString();
                _documentSearchService.Indexing(doc, text);
                _logger.Info($"End indexing file {doc.Name};{doc.Id},{ConstsRepositories.GetSubstring(text, 60)}");
            }
        }

        /// <summary>
        /// ElementAt throws ArgumentOutOfRangeException when id is past the table's end, and a
        /// workbook with no shared string part fails here with a null reference.
        /// </summary>
        public static SharedStringItem GetSharedStringItemById(WorkbookPart workbookPart, int id)
        {
            return workbookPart.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ElementAt(id);
        }

        /// <summary>
        /// Whitelist of convertible extensions; the spreadsheet and presentation entries are
        /// handled earlier in Process, so in practice this decides only the remaining formats.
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
