/*
 * An import is started by checking the file type and storing the upload. The file id is taken from
 * the returned URL, and a job row is inserted before its id is enqueued. ProcessAsync claims the
 * job, takes the ZIP or single-file path depending on whether ZipFileId is set, creates pages
 * through IPageService, and saves progress counters after each page. It then finishes the job as
 * DONE, or as FAILED with the exception message. RecoverAsync tidies up after a restart, and batch
 * queries derive one status from the batch's job statuses.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Enums;
using TORTELIO.Pages.Dal.Imports;
using TORTELIO.Pages.Service.Conversion;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Files;
using TORTELIO.Pages.Service.Imports;
using TORTELIO.Pages.Service.Options;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Service.Impl.Imports;

/// <summary>
/// Imports uploaded documents as pages. An upload is stored as a file and recorded as a PENDING
/// job; the background worker turns it into pages: an HTML, text or office document into one page,
/// a ZIP of HTML pages into a page tree with its images stored as files.
/// </summary>
public sealed class PageImportService : IPageImportService
{
    /// <summary>
    /// Keys are matched ordinally, exactly as ImportText.Extension returns them. md is read as
    /// plain text like txt, HTML and TXT are decoded directly, and every other type goes through
    /// the document converter.
    /// </summary>
    private static readonly Dictionary<string, ImportType> FileTypes = new(StringComparer.Ordinal)
    {
        ["html"] = ImportType.HTML, ["htm"] = ImportType.HTML, ["txt"] = ImportType.TXT, ["md"] = ImportType.TXT,
        ["pdf"] = ImportType.PDF, ["docx"] = ImportType.DOCX, ["doc"] = ImportType.DOC, ["odt"] = ImportType.ODT, ["rtf"] = ImportType.RTF,
    };

    /// <summary>Pending jobs older than this are failed at start instead of being run late.</summary>
    private static readonly TimeSpan PendingLifetime = TimeSpan.FromHours(1);

    private readonly IImportJobRepository _jobs;
    private readonly IImportJobQueue _queue;
    private readonly IStoredFileService _files;
    private readonly IPageService _pages;
    private readonly IDocumentConversionService _converter;
    private readonly PageImportOptions _options;
    private readonly ILogger<PageImportService> _logger;

    public PageImportService(IImportJobRepository jobs, IImportJobQueue queue, IStoredFileService files, IPageService pages,
        IDocumentConversionService converter, IOptions<PagesAppOptions> options, ILogger<PageImportService> logger)
    {
        _jobs = jobs;
        _queue = queue;
        _files = files;
        _pages = pages;
        _converter = converter;
        // A missing Import section falls back to the defaults of a new PageImportOptions.
        _options = options.Value.Import ?? new PageImportOptions();
        _logger = logger;
    }

    public Task<Guid> StartFileImportAsync(ImportUpload upload, Guid workspaceId, long userId, CancellationToken cancellationToken = default)
        => StartAsync(upload, workspaceId, userId, null, false, cancellationToken);

    public Task<Guid> StartZipImportAsync(ImportUpload upload, Guid workspaceId, long userId, CancellationToken cancellationToken = default)
        => StartAsync(upload, workspaceId, userId, null, true, cancellationToken);

    public async Task<string> StartBatchImportAsync(IReadOnlyList<ImportUpload> uploads, Guid workspaceId, long userId, CancellationToken cancellationToken = default)
    {
        // A null or empty list, and more than MaxBatchFiles uploads, are rejected before anything
        // is stored.
        if (uploads == null || uploads.Count == 0)
            throw new BadRequestException("No files to import");
        if (uploads.Count > _options.MaxBatchFiles)
            throw new BadRequestException($"Too many files in one batch (max {_options.MaxBatchFiles})");
        // Every upload is type-checked before the first is stored, so one unsupported file rejects
        // the batch without leaving stored files or jobs. A name with the zip extension is
        // imported as an archive and anything else as a single file.
        foreach (var upload in uploads)
            TypeOf(upload, ImportText.Extension(upload.FileName) == "zip");

        // All jobs of the batch share this id, a GUID in its 32-digit "N" form.
        var batchId = Guid.NewGuid().ToString("N");
        foreach (var upload in uploads)
            await StartAsync(upload, workspaceId, userId, batchId, ImportText.Extension(upload.FileName) == "zip", cancellationToken).ConfigureAwait(false);
        return batchId;
    }

    public async Task<ImportJobDto> GetJobAsync(Guid jobId, long userId, CancellationToken cancellationToken = default)
    {
        var job = await _jobs.GetAsync(jobId, cancellationToken).ConfigureAwait(false);
        // Another user's job is reported as missing.
        if (job == null || job.CreatedBy != userId)
            throw new ResourceNotFoundException("Import job", "id", jobId);
        return new ImportJobDto
        {
            JobId = job.Id, Status = job.Status, Source = job.Source, ImportType = job.ImportType, FileName = job.Title,
            WorkspaceId = job.WorkspaceId, RootPageId = job.RootPageId, BatchId = job.BatchId, TotalPages = job.TotalPages,
            ProcessedPages = job.ProcessedPages, PagesCreated = job.PagesCreated, AssetsStored = job.AssetsStored,
            ErrorMessage = job.ErrorMessage, CreatedAt = job.CreatedAt, UpdatedAt = job.UpdatedAt,
        };
    }

    public async Task<ImportBatchDto> GetBatchAsync(string batchId, long userId, CancellationToken cancellationToken = default)
    {
        var jobs = await _jobs.ListByBatchAsync(batchId, userId, cancellationToken).ConfigureAwait(false);
        var statuses = jobs.Select(j => j.Status).ToList();
        // Examples: [DONE, FAILED] gives DONE_WITH_ERRORS, [FAILED, FAILED] gives FAILED, and any
        // PENDING or RUNNING job keeps the batch RUNNING whatever the others are. An empty listing
        // gives EMPTY.
        var status = statuses.Count == 0 ? ImportBatchStatus.EMPTY
            : statuses.Any(s => s is nameof(ImportJobStatus.PENDING) or nameof(ImportJobStatus.RUNNING)) ? ImportBatchStatus.RUNNING
            : statuses.All(s => s == nameof(ImportJobStatus.DONE)) ? ImportBatchStatus.DONE
            : statuses.Any(s => s == nameof(ImportJobStatus.DONE)) ? ImportBatchStatus.DONE_WITH_ERRORS
            : ImportBatchStatus.FAILED;
        return new ImportBatchDto
        {
            BatchId = batchId,
            Status = status.ToString(),
            Items = jobs.Select(j => new ImportBatchItemDto { JobId = j.Id, FileName = j.Title, Status = j.Status, PageId = j.RootPageId, ErrorMessage = j.ErrorMessage }).ToList(),
        };
    }

    public async Task ProcessAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        // Only the worker that moves the job from PENDING to RUNNING processes it.
        if (!await _jobs.TryStartAsync(jobId, cancellationToken).ConfigureAwait(false))
            return;
        var job = await _jobs.GetAsync(jobId, cancellationToken).ConfigureAwait(false);
        try
        {
            job.Source = nameof(ImportSource.GENERIC);
            if (job.ZipFileId != null)
                await ImportZipAsync(job, cancellationToken).ConfigureAwait(false);
            else
                await ImportFileAsync(job, cancellationToken).ConfigureAwait(false);
            // FAILED stores ex.Message as the job's error. Cancellation is not caught, so a
            // stopped job stays RUNNING until RecoverAsync fails it on the next start.
            await _jobs.FinishAsync(jobId, nameof(ImportJobStatus.DONE), null, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Импорт {JobId} не выполнен", jobId);
            await _jobs.FinishAsync(jobId, nameof(ImportJobStatus.FAILED), ex.Message, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The order matters. RUNNING jobs are failed with the restart message first. Then PENDING jobs
    /// created more than PendingLifetime ago are failed. Only the pending ids left after that are
    /// put back on the queue. With the one-hour lifetime, a job created 90 minutes ago is failed
    /// and one created 10 minutes ago is re-queued.
    /// </summary>
    public async Task RecoverAsync(CancellationToken cancellationToken = default)
    {
        await _jobs.FailRunningAsync("Import interrupted by a restart", cancellationToken).ConfigureAwait(false);
        await _jobs.FailPendingCreatedBeforeAsync(DateTime.Now - PendingLifetime, "Import expired before it started", cancellationToken).ConfigureAwait(false);
        foreach (var id in await _jobs.ListPendingIdsAsync(cancellationToken).ConfigureAwait(false))
            _queue.Enqueue(id);
    }

    private async Task<Guid> StartAsync(ImportUpload upload, Guid workspaceId, long userId, string? batchId, bool zip, CancellationToken cancellationToken)
    {
        // The type is checked before anything is stored, so an unsupported file leaves no stored
        // file behind.
        var type = TypeOf(upload, zip);
        string url;
        await using (var stream = upload.Open())
            url = await _files.StoreAsync(stream, upload.Length, upload.FileName, upload.ContentType, false, userId, cancellationToken).ConfigureAwait(false);
        // The file id is the part after the last slash, so a URL ending in "x/y/f1" gives "f1"; a
        // URL with no slash is kept whole, since LastIndexOf returns -1.
        var fileId = url[(url.LastIndexOf('/') + 1)..];
        var now = DateTime.Now;
        // Exactly one of ZipFileId and FileId is set, and that choice later selects the processing
        // path; ImportType stays null for a ZIP.
        var job = new ImportJobEntity
        {
            Id = Guid.NewGuid(),
            Status = nameof(ImportJobStatus.PENDING),
            Source = nameof(ImportSource.AUTO),
            WorkspaceId = workspaceId,
            Title = upload.FileName,
            CreatedBy = userId,
            BatchId = batchId,
            CreatedAt = now,
            UpdatedAt = now,
            ZipFileId = zip ? fileId : null,
            FileId = zip ? null : fileId,
            ImportType = type?.ToString(),
        };
        // The row is inserted before its id is enqueued, so the worker always finds the job it
        // dequeues.
        await _jobs.InsertAsync(job, cancellationToken).ConfigureAwait(false);
        _queue.Enqueue(job.Id);
        return job.Id;
    }

    /// <summary>Null for a ZIP; a file type the importer does not read is a bad request.</summary>
    private static ImportType? TypeOf(ImportUpload upload, bool zip)
    {
        var extension = ImportText.Extension(upload?.FileName);
        if (zip)
            return extension == "zip" ? null : throw new BadRequestException("A .zip file is expected");
        return FileTypes.TryGetValue(extension, out var type) ? type : throw new BadRequestException("Unsupported file type: " + extension);
    }

    private async Task ImportFileAsync(ImportJobEntity job, CancellationToken cancellationToken)
    {
        // The stored file is read whole into memory from its physical path.
        var bytes = await File.ReadAllBytesAsync(await PathOfAsync(job.FileId, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
        var extension = ImportText.Extension(job.Title);
        // HTML is decoded as UTF-8 as is. Text becomes one paragraph per line, each HTML-encoded
        // with a trailing CR removed, so "a<b\r\nc" gives <p>a&lt;b</p><p>c</p>. Any other type is
        // converted to HTML, with the extension taken from the job title.
        var html = job.ImportType switch
        {
            nameof(ImportType.HTML) => Encoding.UTF8.GetString(bytes),
            nameof(ImportType.TXT) => string.Concat(Encoding.UTF8.GetString(bytes).Split('\n').Select(l => "<p>" + WebUtility.HtmlEncode(l.TrimEnd('\r')) + "</p>")),
            _ => Encoding.UTF8.GetString(await _converter.ConvertAsync(bytes, extension, "html", job.Title, cancellationToken).ConfigureAwait(false)),
        };
        // A single-file import always counts one page, and that page becomes the job's root page.
        job.TotalPages = 1;
        var (title, body) = Parse(html, job.Title);
        job.RootPageId = await CreatePageAsync(job, title, body, null, cancellationToken).ConfigureAwait(false);
        await _jobs.UpdateProgressAsync(job, cancellationToken).ConfigureAwait(false);
    }

    private async Task ImportZipAsync(ImportJobEntity job, CancellationToken cancellationToken)
    {
        // Limits are checked before any page is created: first the entry count, then the sum of
        // the entries' uncompressed lengths, and after ordering the number of HTML pages.
        using var archive = ZipFile.OpenRead(await PathOfAsync(job.ZipFileId, cancellationToken).ConfigureAwait(false));
        if (archive.Entries.Count > _options.MaxZipEntries)
            throw new BadRequestException($"The archive has more than {_options.MaxZipEntries} entries");
        if (archive.Entries.Sum(e => e.Length) > _options.MaxZipUncompressedBytes)
            throw new BadRequestException("The archive is too large when unpacked");
        using var resources = new ZipResources(archive.Entries);
        // FirstHtml picks the root page, and an archive without one is rejected.
        var root = resources.FirstHtml() ?? throw new BadRequestException("The archive has no HTML pages");
        // The first page is the root; a page "a/b.html" goes under "a.html" when the archive has
        // one, as exports of a page tree lay it out, and under the root otherwise.
        var entries = archive.Entries.Where(e => e.Name.Length > 0 && ImportText.Extension(e.Name) is "html" or "htm" && e != root)
            .OrderBy(e => ImportText.Depth(e.FullName)).ThenBy(e => e.FullName, StringComparer.OrdinalIgnoreCase).Prepend(root).ToList();
        // The page list is ordered by ImportText.Depth and then by full path ignoring case, with
        // the root placed first whatever its depth. Directory entries, whose Name is empty, are
        // left out. The page limit counts the root too.
        if (entries.Count > _options.MaxPages)
            throw new BadRequestException($"The archive has more than {_options.MaxPages} pages");
        job.TotalPages = entries.Count;
        // Maps normalized entry paths to the ids of pages already created, ignoring case, for the
        // parent lookup below.
        var created = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            var path = ImportText.NormalizePath(entry.FullName);
            var folder = path.Contains('/') ? path[..path.LastIndexOf('/')] : string.Empty;
            // Only pages created earlier in the order can be parents. For "docs/intro.html" the
            // folder is "docs", and the parent is the page made from "docs.html" or "docs.htm" if
            // there is one, else the root. The root itself gets null, which CreatePageAsync
            // replaces with the job's ParentId.
            Guid? parent = entry == root ? null
                : created.TryGetValue(folder + ".html", out var p) || created.TryGetValue(folder + ".htm", out p) ? p : job.RootPageId;
            string html;
            // Each entry is read as UTF-8 whatever charset the page declares.
            using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                html = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            var (title, body) = Parse(html, entry.Name);
            // Images are rewritten before the page is created, so the page is saved with the new
            // image addresses.
            body = await StoreImagesAsync(job, resources, folder, body, cancellationToken).ConfigureAwait(false);
            var id = await CreatePageAsync(job, title, body, parent, cancellationToken).ConfigureAwait(false);
            created[path] = id;
            job.RootPageId ??= id;
            // Progress, including AssetsStored, is saved after every page, so GetJobAsync sees the
            // counts rise while a large archive is processed.
            await _jobs.UpdateProgressAsync(job, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Images that point into the archive are stored as files and linked by their new address.</summary>
    private async Task<string> StoreImagesAsync(ImportJobEntity job, ZipResources resources, string folder, string body, CancellationToken cancellationToken)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(body);
        var images = doc.DocumentNode.Descendants("img").ToList();
        foreach (var image in images)
        {
            var src = image.GetAttributeValue("src", string.Empty);
            // Sources that are empty, contain a colon (such as a scheme like http: or data:) or
            // start with "/" are left as they are; only relative paths are looked up in the
            // archive.
            if (src.Length == 0 || src.Contains(':', StringComparison.Ordinal) || src.StartsWith("/", StringComparison.Ordinal))
                continue;
            // In folder "docs" the src "img/a.png" is looked up as "docs/img/a.png", and at the
            // top level the src is used as is. A src not found in the archive stays unchanged.
            var entry = resources.Find(folder.Length == 0 ? src : folder + "/" + src);
            if (entry == null)
                continue;
            await using var stream = entry.Open();
            var url = await _files.StoreAsync(stream, entry.Length, entry.Name, ContentTypeOf(entry.Name), false, job.CreatedBy, cancellationToken).ConfigureAwait(false);
            image.SetAttributeValue("src", url);
            job.AssetsStored = (job.AssetsStored ?? 0) + 1;
        }
        // The document is serialized again only when it had img elements, so a page without images
        // keeps its HTML text exactly.
        return images.Count == 0 ? body : doc.DocumentNode.OuterHtml;
    }

    /// <summary>
    /// Each page is created on behalf of the job's creator, with the HTML stored under
    /// content.html. A null parent falls back to the job's ParentId, and ProcessedPages and
    /// PagesCreated both go up by one per page.
    /// </summary>
    private async Task<Guid> CreatePageAsync(ImportJobEntity job, string title, string html, Guid? parentId, CancellationToken cancellationToken)
    {
        var id = await _pages.CreateAsync(new PageRequest
        {
            Title = title,
            Content = new JObject { ["html"] = html },
            WorkspaceId = job.WorkspaceId.ToString(),
            ParentId = (parentId ?? job.ParentId)?.ToString(),
        }, job.CreatedBy, cancellationToken).ConfigureAwait(false);
        job.ProcessedPages = (job.ProcessedPages ?? 0) + 1;
        job.PagesCreated = (job.PagesCreated ?? 0) + 1;
        return id;
    }

    /// <summary>
    /// A file id that no longer resolves throws ResourceNotFoundException, which ProcessAsync
    /// records as the job's failure.
    /// </summary>
    private async Task<string> PathOfAsync(string fileId, CancellationToken cancellationToken)
        => (await _files.OpenAsync(fileId, cancellationToken).ConfigureAwait(false))?.PhysicalPath
            ?? throw new ResourceNotFoundException("The uploaded file is gone");

    /// <summary>The page title is the document's title, else its file name; the body is the inner HTML of body.</summary>
    private static (string Title, string Body) Parse(string html, string fileName)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        var title = WebUtility.HtmlDecode(doc.DocumentNode.SelectSingleNode("//title")?.InnerText ?? string.Empty).Trim();
        // Without a body element the whole input is used, and the body is trimmed. The title is
        // HTML-decoded and trimmed, and an empty title falls back to the file name without its
        // extension, so "notes.html" with no title gives "notes".
        var body = doc.DocumentNode.SelectSingleNode("//body")?.InnerHtml ?? html;
        return (title.Length > 0 ? title : Path.GetFileNameWithoutExtension(fileName), body.Trim());
    }

    /// <summary>
    /// Gives the content type for a stored image by its extension; anything else is stored as
    /// application/octet-stream.
    /// </summary>
    private static string ContentTypeOf(string name) => ImportText.Extension(name) switch
    {
        "png" => "image/png",
        "jpg" or "jpeg" => "image/jpeg",
        "gif" => "image/gif",
        "svg" => "image/svg+xml",
        "webp" => "image/webp",
        _ => "application/octet-stream",
    };
}
