/*
 * Writes uploaded form files under a configured root directory, records their metadata, and later
 * resolves and authorizes reads of them. StoreAsync names each file with a GUID plus a filtered
 * extension and places it in forms/u<uploader> or forms/anon. If the metadata insert fails, it
 * deletes the written file; otherwise it returns a URL built from the public API prefix. OpenAsync
 * finds the disk path from the recorded relative path, the stored name, or a search of the root's
 * top level that also writes the found location back. Read checks take the owner from the stored
 * path and grant access through the public flag, ownership, or pages, form configs and form
 * answers that reference the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Files;
using TORTELIO.Pages.Dal.Forms;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Files;
using TORTELIO.Pages.Service.Forms;
using TORTELIO.Pages.Service.Options;
using TORTELIO.Pages.Service.Pages;

namespace TORTELIO.Pages.Service.Impl.Files {
    /// <summary>
    /// Groups the collaborators so the service constructor takes a single argument. The properties
    /// are init-only and are set by whoever builds the object.
    /// </summary>
    public sealed class StoredFileDependencies {
        public IFileMetadataRepository Files { get; init; }
        public IFileReferenceRepository References { get; init; }
        public IPageAccessService PageAccess { get; init; }
        public IFormAccessService FormAccess { get; init; }
        public IFormRepository Forms { get; init; }
        public IOptions<PagesAppOptions> Options { get; init; }
    }

    public sealed class StoredFileService : IStoredFileService {
        /// <summary>
        /// Keeps extensions of 1–16 ASCII letters or digits. Anything else, including an empty
        /// extension, is replaced with "bin" by StoreAsync.
        /// </summary>
        private static readonly Regex SafeExtension = new(@"^[A-Za-z0-9]{1,16}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The owner id is read from a leading "forms/u&lt;digits&gt;/". A 19-digit value such as
        /// 9999999999999999999 matches the pattern but overflows long.TryParse in OwnerOf, which
        /// gives a null owner.
        /// </summary>
        private static readonly Regex OwnerPath = new(@"^forms/u([0-9]{1,19})/", RegexOptions.CultureInvariant);
        private readonly StoredFileDependencies _deps;

        public StoredFileService(StoredFileDependencies dependencies) {
            _deps = dependencies;
        }

        /// <summary>
        /// Recomputed on every access as an absolute path, so Inside compares against a normalized
        /// prefix.
        /// </summary>
        private string Root => Path.GetFullPath(_deps.Options.Value.Files.Root);

        public async Task<string> StoreAsync(Stream content, long length, string originalFileName,
            string contentType, bool isPublic, long? uploaderId,
            CancellationToken cancellationToken = default) {
            // length is stored as SizeBytes exactly as supplied; it is not measured from the
            // copied stream.
            if (content == null || length <= 0) {
                throw new ArgumentException("File is empty");
            }

            // The original name goes only into metadata. Of it, only the filtered extension
            // reaches the disk path.
            var originalName = string.IsNullOrEmpty(originalFileName) ? "file" : originalFileName;
            var id = Guid.NewGuid().ToString();
            var extension = Extension(originalName);
            if (!SafeExtension.IsMatch(extension)) {
                extension = "bin";
            }
            var storedFileName = id + "." + extension;

            var root = Root;
            // The directory written here is what OwnerOf later parses. A file under forms/u42 gets
            // owner 42, and a file under forms/anon gets a null owner.
            var relativeDir = uploaderId is { } uploader ? Path.Combine("forms", "u" + uploader.ToString(CultureInfo.InvariantCulture)) : Path.Combine("forms", "anon");
            Directory.CreateDirectory(Path.Combine(root, relativeDir));
            // Inside returns null for a destination that resolves outside the root, which turns
            // into this exception.
            var destination = Inside(root, Path.Combine(root, relativeDir, storedFileName))
                ?? throw new InvalidOperationException("Invalid storage path");
            // FileMode.CreateNew throws if the file already exists instead of overwriting it.
            await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write,
                             FileShare.None, 81920, useAsync: true)) {
                await content.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }

            // Only the metadata insert is covered: if it fails, the file is deleted and the same
            // exception is rethrown.
            try {
                await _deps.Files.InsertAsync(new FileMetadataEntity {
                    Id = id,
                    FileName = originalName,
                    ContentType = contentType,
                    IsPublic = isPublic,
                    StoredFileName = storedFileName,
                    Namespace = "FORMS",
                    RelativePath = Relative(root, destination),
                    SizeBytes = length
                }, cancellationToken).ConfigureAwait(false);
            }
            catch {
                TryDelete(destination);
                throw;
            }

            // A prefix of "/api/" becomes "/api/v1/files/<id>", and a null prefix gives
            // "/v1/files/<id>".
            return (_deps.Options.Value.PublicApiPrefix ?? string.Empty).TrimEnd('/') + "/v1/files/" + id;
        }

        /// <summary>
        /// Returns null for a blank id or unknown metadata. A found record whose file is not on
        /// disk yields a StoredFile with a null PhysicalPath.
        /// </summary>
        public async Task<StoredFile> OpenAsync(string id, CancellationToken cancellationToken = default) {
            if (string.IsNullOrWhiteSpace(id)) {
                return null;
            }
            var meta = await _deps.Files.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
            if (meta == null) {
                return null;
            }

            var root = Root;
            string path;
            if (!string.IsNullOrWhiteSpace(meta.RelativePath)) {
                path = Path.Combine(root, meta.RelativePath.Replace('\\', '/'));
            }
            else if (!string.IsNullOrWhiteSpace(meta.StoredFileName)) {
                path = Path.Combine(root, meta.StoredFileName);
            }
            else {
                // Used only when neither a relative path nor a stored name is recorded.
                path = await ResolveLegacyAsync(meta, root, cancellationToken).ConfigureAwait(false);
            }

            // ?? binds tighter than ?:, so the 403 (ERR38) is thrown only when a non-null path
            // resolves outside the root. A null path just leaves physical null.
            var physical = path == null ? null : Inside(root, path)
                ?? throw new ApiOperationException(403, "Access denied", "ERR38");

            return new StoredFile {
                Id = meta.Id,
                OwnerId = OwnerOf(meta),
                IsPublic = meta.IsPublic,
                PhysicalPath = physical != null && File.Exists(physical) ? physical : null,
                FileName = meta.FileName,
                ContentType = meta.ContentType
            };
        }

        /// <summary>
        /// Checks run in order: public or owner, then referencing pages, then form configs, then
        /// form answers. The first grant returns true.
        /// </summary>
        public async Task<bool> CanReadAsync(StoredFile file, long userId,
            CancellationToken cancellationToken = default) {
            ArgumentNullException.ThrowIfNull(file);
            if (file.IsPublic || file.OwnerId == userId) {
                return true;
            }

            foreach (var pageId in await _deps.References.GetReferencingPagesAsync(file.Id, cancellationToken).ConfigureAwait(false)) {
                // A page reference counts only if the owner can also view that page, so the file's
                // owner cannot be bypassed by attaching the file to an unrelated page.
                if (await LegitimatePageAsync(pageId, file.OwnerId, cancellationToken).ConfigureAwait(false)
                    && await _deps.PageAccess.CanViewAsync(pageId, userId, cancellationToken).ConfigureAwait(false)) {
                    return true;
                }
            }

            foreach (var formId in await _deps.References.GetReferencingFormConfigsAsync(file.Id, cancellationToken).ConfigureAwait(false)) {
                if (await LegitimateFormAsync(formId, file.OwnerId, cancellationToken).ConfigureAwait(false)
                    && await _deps.FormAccess.CanViewAsync(formId, userId, cancellationToken).ConfigureAwait(false)) {
                    return true;
                }
            }

            // For system-owned files the answers rule is vacuous: any answer reference counts.
            foreach (var (formId, respondent) in await _deps.References
                         .GetReferencingFormAnswersAsync(file.Id, cancellationToken).ConfigureAwait(false)) {
                // With owner 7 and respondent 7, or with no owner, the answer reference counts
                // directly. With owner 7 and respondent 9, owner 7 must have effective access to
                // the form. In every case the reader must be able to read that form's answers.
                var answerRuleApplies = file.OwnerId == null || file.OwnerId == respondent;
                if ((answerRuleApplies
                     || await LegitimateFormAsync(formId, file.OwnerId, cancellationToken).ConfigureAwait(false))
                    && await _deps.FormAccess.CanReadAnswersAsync(formId, userId, cancellationToken).ConfigureAwait(false)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the ids in input order and in their input casing. Unknown ids are skipped, and a
        /// duplicated input id appears once per occurrence.
        /// </summary>
        public async Task<IReadOnlyList<string>> FilterPublishableAsync(IReadOnlyCollection<string> fileIds,
            long userId, CancellationToken cancellationToken = default) {
            var result = new List<string>();
            if (fileIds == null || fileIds.Count == 0) {
                return result;
            }

            var metas = await _deps.Files.GetByIdsAsync(fileIds, cancellationToken).ConfigureAwait(false);
            // Matching is case-insensitive through lowercasing. If several metadata rows share an
            // id, the first is used.
            var byId = metas.GroupBy(m => m.Id.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());
            foreach (var id in fileIds) {
                if (!byId.TryGetValue(id.ToLowerInvariant(), out var meta)) {
                    continue;
                }

                var file = new StoredFile {
                    Id = meta.Id,
                    OwnerId = OwnerOf(meta),
                    IsPublic = meta.IsPublic
                };
                if (file.IsPublic || file.OwnerId == userId) {
                    result.Add(id);
                    continue;
                }

                // For ownerless files CanReadAsync succeeds on any single reference. Publishing
                // them therefore also requires that the user can see every page, form config and
                // answer set that references them.
                if (await CanReadAsync(file, userId, cancellationToken).ConfigureAwait(false)
                    && (file.OwnerId != null || await SeesAllReferencesAsync(file.Id, userId, cancellationToken).ConfigureAwait(false))) {
                    result.Add(id);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null for anonymous files, for top-level legacy paths, and for ids that overflow
        /// long. Backslashes are normalized first so Windows-style paths also match.
        /// </summary>
        internal static long? OwnerOf(FileMetadataEntity meta) {
            var match = OwnerPath.Match((meta?.RelativePath ?? string.Empty).Replace('\\', '/'));
            return match.Success && long.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var owner)
                ? owner
                : null;
        }

        private async Task<bool> LegitimatePageAsync(Guid pageId, long? ownerId, CancellationToken cancellationToken) {
            return ownerId == null || await _deps.PageAccess.CanViewAsync(pageId, ownerId.Value, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A null owner makes every form legitimate. Otherwise the form must exist and the owner
        /// must have some effective access to it.
        /// </summary>
        private async Task<bool> LegitimateFormAsync(Guid formId, long? ownerId, CancellationToken cancellationToken) {
            if (ownerId == null) {
                return true;
            }

            var form = await _deps.Forms.GetByIdAsync(formId, cancellationToken).ConfigureAwait(false);
            return form != null
                && await _deps.FormAccess.GetEffectiveAccessAsync(form, ownerId.Value, false, cancellationToken).ConfigureAwait(false) != null;
        }

        /// <summary>
        /// A file with no references at all passes, because there is nothing to fail.
        /// </summary>
        private async Task<bool> SeesAllReferencesAsync(string fileId, long userId, CancellationToken cancellationToken) {
            foreach (var pageId in await _deps.References.GetReferencingPagesAsync(fileId, cancellationToken).ConfigureAwait(false)) {
                if (!await _deps.PageAccess.CanViewAsync(pageId, userId, cancellationToken).ConfigureAwait(false)) {
                    return false;
                }
            }

            foreach (var formId in await _deps.References.GetReferencingFormConfigsAsync(fileId, cancellationToken).ConfigureAwait(false)) {
                if (!await _deps.FormAccess.CanViewAsync(formId, userId, cancellationToken).ConfigureAwait(false)) {
                    return false;
                }
            }

            foreach (var (formId, _) in await _deps.References.GetReferencingFormAnswersAsync(fileId, cancellationToken).ConfigureAwait(false)) {
                if (!await _deps.FormAccess.CanReadAnswersAsync(formId, userId, cancellationToken).ConfigureAwait(false)) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The "id*" pattern is narrowed to names equal to the id or starting with "id.", so a file
        /// named "&lt;id&gt;x" is ignored. Take(2) is enough to detect ambiguity, and two matches
        /// throw. The location found is persisted, so later opens use RelativePath.
        /// </summary>
        private async Task<string> ResolveLegacyAsync(FileMetadataEntity meta, string root,
            CancellationToken cancellationToken) {
            if (!Directory.Exists(root)) {
                return null;
            }
            var candidates = Directory.EnumerateFiles(root, meta.Id + "*", SearchOption.TopDirectoryOnly)
                .Where(f => {
                    var name = Path.GetFileName(f);
                    return name == meta.Id || name.StartsWith(meta.Id + ".", StringComparison.Ordinal);
                })
                .Take(2).ToList();
            if (candidates.Count == 0) {
                return null;
            }
            if (candidates.Count > 1) {
                throw new InvalidOperationException("Multiple legacy files match id=" + meta.Id);
            }

            var resolved = Path.GetFullPath(candidates[0]);
            await _deps.Files.UpdateLocationAsync(meta.Id, Path.GetFileName(resolved), Relative(root, resolved), cancellationToken).ConfigureAwait(false);
            return resolved;
        }

        /// <summary>
        /// Adding a trailing separator stops "/data/root2/x" from passing for root "/data/root".
        /// The comparison is ordinal and case-sensitive, and the root path itself is not accepted.
        /// </summary>
        private static string Inside(string root, string path) {
            var full = Path.GetFullPath(path);
            var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.Ordinal) ? full : null;
        }

        /// <summary>
        /// Uses forward slashes, matching what OwnerPath and OpenAsync expect.
        /// </summary>
        private static string Relative(string root, string path) {
            return Path.GetRelativePath(root, path).Replace('\\', '/');
        }

        /// <summary>
        /// "archive.tar.gz" gives "gz", while "name." and "name" give an empty string.
        /// </summary>
        private static string Extension(string fileName) {
            var dot = fileName.LastIndexOf('.');
            return dot >= 0 && dot != fileName.Length - 1 ? fileName[(dot + 1)..] : string.Empty;
        }

        /// <summary>
        /// Delete errors are swallowed so that the caller's original exception is the one that
        /// propagates.
        /// </summary>
        private static void TryDelete(string path) {
            try {
                File.Delete(path);
            }
            catch (IOException) {
            }
            catch (UnauthorizedAccessException) {
            }
        }
    }
}
