/*
 * Records page versions. Both public entry points go through MutateAndSnapshotAsync, which opens a
 * transaction, reads the page for update, optionally applies and saves a caller's mutation, and
 * then has SnapshotLockedAsync copy the page state into a new version entity. SnapshotLockedAsync
 * fingerprints that state with a SHA-256 checksum over sorted-key JSON. When a SAVE would repeat
 * the latest active version, it returns that version instead of inserting; otherwise it allocates
 * the next number and advances the page's counter. All writes are committed together at the end of
 * MutateAndSnapshotAsync.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Enums;
using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Impl.Common;
using TORTELIO.Pages.Service.Pages;

namespace TORTELIO.Pages.Service.Impl.Pages
{
    /// <summary>
    /// Immutable per-page snapshot ("commit") creation. The page row is
    /// re-read and locked inside a transaction before the next version
    /// number is allocated.
    /// </summary>
    public sealed class PageVersionSnapshotService : IPageVersionSnapshotService
    {
        public PageVersionSnapshotService(
            IPagesUnitOfWork unitOfWork,
            IPageRepository pageRepository,
            IPageVersionRepository versionRepository)
        {
            _unitOfWork = unitOfWork;
            _pageRepository = pageRepository;
            _versionRepository = versionRepository;
        }

        /// <summary>
        /// Creates a snapshot of the page's current state. Identical
        /// consecutive <c>update</c> snapshots are collapsed and return the
        /// latest version.
        /// </summary>
        public Task<PageVersionEntity> SnapshotAsync(
            PageSnapshotRequest request,
            CancellationToken cancellationToken = default)
        {
            // With no mutator, the page is only read for update and snapshotted, not changed.
            return MutateAndSnapshotAsync(request, null, cancellationToken);
        }

        /// <summary>
        /// Expects the page to have been read for update inside an open transaction, as
        /// MutateAndSnapshotAsync provides; number allocation below depends on that.
        /// </summary>
        private async Task<PageVersionEntity> SnapshotLockedAsync(
            PageEntity page,
            PageSnapshotRequest request,
            CancellationToken cancellationToken)
        {
            // A page with null content is stored with an empty JSON object, so ContentBytes is
            // then measured on {}.
            var content = page.Content != null ? (JObject)page.Content.DeepClone() : new JObject();
            var version = new PageVersionEntity
            {
                PageId = page.Id,
                ActionType = request.Action.ToString(),
                CreatedAt = DateTime.UtcNow,
                CreatedBy = request.UserId,
                Comment = TrimTo(request.Comment),
                Label = TrimTo(request.Label),
                SourceVersionId = request.SourceVersionId,
                Title = page.Title,
                Icon = page.Icon,
                CoverPictureUrl = page.CoverPictureUrl,
                VerticalPosition = page.VerticalPosition,
                Content = content,
                ContentBytes = JacksonCompatibleWriter.ByteLength(content),
                Path = page.Path,
                Font = page.Font,
                SmallText = page.SmallText,
                FullWidth = page.FullWidth,
                Lock = page.Lock,
                IsPublic = page.IsPublic,
                HasChildren = page.HasChildren,
                IsCrypted = page.IsCrypted
            };

            var snapshotBytes = Encoding.UTF8.GetBytes(BuildSnapshot(version));
            version.SnapshotBytes = snapshotBytes.Length;
            // SHA-256 gives 32 bytes, which are written as 64 lowercase hex characters;
            // SnapshotBytes holds the UTF-8 length of the hashed string.
            version.Checksum = Convert.ToHexString(SHA256.HashData(snapshotBytes)).ToLowerInvariant();

            var latest = await _versionRepository.GetLatestActiveAsync(page.Id, cancellationToken).ConfigureAwait(false);
            // Only SAVE actions collapse. When the new checksum equals the latest active
            // version's, that version is returned without inserting, so no number is used up.
            // RESTORE and COPY insert even when the state is identical.
            if (request.Action == PageVersionAction.SAVE && latest?.Checksum != null && latest.Checksum == version.Checksum)
                return latest;

            var dbMax = await _versionRepository.GetMaxVersionNoAsync(page.Id, cancellationToken).ConfigureAwait(false);
            // Taking the larger of the page counter and the stored maximum keeps numbers rising
            // when the two disagree: a counter of 7 and a stored max of 9 give 10, and the counter
            // becomes 10.
            var next = Math.Max(page.VersionSeq, dbMax) + 1;
            page.VersionSeq = next;
            // The counter update is written in the same transaction as the version insert that
            // follows.
            await _pageRepository.UpdateAsync(page, cancellationToken).ConfigureAwait(false);
            version.VersionNo = next;
            await _versionRepository.InsertAsync(version, cancellationToken).ConfigureAwait(false);
            return version;
        }

        /// <summary>
        /// Mutates and snapshots atomically with a page row lock and version
        /// counter update. The mutation runs before snapshot checksum
        /// computation so checksum reflects the mutated state.
        /// </summary>
        public async Task<PageVersionEntity> MutateAndSnapshotAsync(
            PageSnapshotRequest request,
            Action<PageEntity>? mutator,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);

            await using var transaction = await _unitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
            // A read for update makes concurrent snapshots of the same page wait here until the
            // holder commits, so two callers cannot compute the same next number.
            var page = await _pageRepository.GetForUpdateAsync(request.PageId, cancellationToken).ConfigureAwait(false)
                ?? throw new ResponseStatusException(404, "Page not found");
            if (mutator != null)
            {
                // The mutator works on the locked entity, and its changes are saved before the
                // snapshot reads them.
                mutator(page);
                page.UpdatedAt = DateTime.Now;
                await _pageRepository.UpdateAsync(page, cancellationToken).ConfigureAwait(false);
            }
            var version = await SnapshotLockedAsync(page, request, cancellationToken).ConfigureAwait(false);
            // The page update, the counter change and the version insert become durable together.
            // When a SAVE collapses, the mutation is still committed and the returned version is
            // the existing one.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return version;
        }

        /// <summary>
        /// Serializes the restorable page state as compact JSON with sorted keys.
        /// The checksum is a local integrity value, not a cross-system contract.
        /// </summary>
        private static string BuildSnapshot(PageVersionEntity version)
        {
            // Only page state enters the snapshot: id, version number, author, comment, label,
            // source and timestamp are left out. Two versions of the same state therefore share a
            // checksum no matter who made them or why.
            var json = new JObject
            {
                ["title"] = version.Title,
                ["icon"] = version.Icon,
                ["coverPictureUrl"] = version.CoverPictureUrl,
                ["verticalPosition"] = version.VerticalPosition,
                ["content"] = version.Content?.DeepClone(),
                ["path"] = version.Path,
                ["font"] = version.Font,
                ["smallText"] = version.SmallText,
                ["fullWidth"] = version.FullWidth,
                ["lock"] = version.Lock,
                ["isPublic"] = version.IsPublic,
                ["hasChildren"] = version.HasChildren,
                ["isCrypted"] = version.IsCrypted,
                ["contentBytes"] = version.ContentBytes
            };
            // Sorted keys make the string independent of the order in which properties were added,
            // so equal states produce equal checksums.
            return JacksonCompatibleWriter.Write(json, sortKeys: true);
        }

        private static string? TrimTo(string? value)
        {
            if (value == null) return null;
            var trimmed = value.Trim();
            // Whitespace is trimmed before the length cut. A 300-character comment keeps its first
            // 255 characters, and an all-space value becomes an empty string, not null.
            return trimmed.Length > MaxTextLength ? trimmed[..MaxTextLength] : trimmed;
        }

        private readonly IPagesUnitOfWork _unitOfWork;
        private readonly IPageRepository _pageRepository;
        private readonly IPageVersionRepository _versionRepository;

        /// <summary>
        /// Version <c>comment</c> and <c>label</c> are truncated to this many characters.
        /// </summary>
        private const int MaxTextLength = 255;
    }
}
