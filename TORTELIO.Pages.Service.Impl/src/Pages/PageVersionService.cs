/*
 * Serves listing, reading, restoring, copying and deleting of a page's versions. Each public
 * method first loads the page (404 if absent), then checks the caller's permission through the
 * access service, then looks up the version among that page's active versions. Restore hands the
 * snapshot service a mutator that copies the version's fields onto the locked page, and that
 * service records a new RESTORE version in the same call. Copy builds a new page from the
 * version's fields, then inserts it, its first snapshot and the parent's child-flag refresh inside
 * one unit-of-work transaction. Item maps version entities to DTOs for both list and single reads.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Enums;
using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Service.Impl.Pages
{
    public sealed class PageVersionService : IPageVersionService
    {
        /// <summary>
        /// Upper bound on page size in ListAsync; a larger requested limit is clamped down to it.
        /// </summary>
        private const int MaxLimit = 100;

        public PageVersionService(
            IPagesUnitOfWork unitOfWork,
            IPageRepository pages,
            IPageVersionRepository versions,
            IPageAccessService access,
            IPageVersionSnapshotService snapshots,
            IPageLifecycleRepository lifecycle)
        {
            _unitOfWork = unitOfWork;
            _pages = pages;
            _versions = versions;
            _access = access;
            _snapshots = snapshots;
            _lifecycle = lifecycle;
        }

        public async Task<PageVersionListDto> ListAsync(Guid pageId, int offset, int limit, long userId, CancellationToken cancellationToken = default)
        {
            // The page's existence is checked before permission, so a missing page reports 404
            // rather than 403.
            await RequirePageAsync(pageId, cancellationToken).ConfigureAwait(false);
            await RequireViewAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
            // A non-positive limit falls back to 20, and anything above MaxLimit is cut to it:
            // limit 0 gives 20, limit 500 gives 100, and limit 35 stays 35.
            var size = Math.Clamp(limit <= 0 ? 20 : limit, 1, MaxLimit);
            // A negative offset counts as 0, and the DTO echoes the effective skip and size rather
            // than the raw arguments.
            var skip = Math.Max(0, offset);
            var (items, total) = await _versions.ListActiveAsync(pageId, skip, size, cancellationToken).ConfigureAwait(false);
            // Each repository entry pairs a version with a second value, which is passed to Item
            // as the author name.
            return new PageVersionListDto { Items = items.Select(i => Item(i.Item1, i.Item2)).ToList(), Total = total, Offset = skip, Limit = size };
        }

        public async Task<PageVersionDto> GetAsync(Guid pageId, Guid versionId, long userId, CancellationToken cancellationToken = default)
        {
            await RequirePageAsync(pageId, cancellationToken).ConfigureAwait(false);
            await RequireViewAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
            // A single read passes no author name, so CreatedByName stays null here, unlike in
            // list entries.
            return Item(await RequireVersionAsync(pageId, versionId, cancellationToken).ConfigureAwait(false), null);
        }

        public async Task<PageVersionRestoreResultDto> RestoreAsync(Guid pageId, Guid versionId, long userId, CancellationToken cancellationToken = default)
        {
            await RequirePageAsync(pageId, cancellationToken).ConfigureAwait(false);
            // Restore needs edit rights and a page that is not effectively archived; view rights
            // are not enough.
            await RequireEditAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
            var version = await RequireVersionAsync(pageId, versionId, cancellationToken).ConfigureAwait(false);
            // The mutator below runs inside the snapshot service's transaction after the page row
            // is read for update. The restored fields and the new RESTORE version are therefore
            // written together, and the checksum covers the restored state.
            var snapshotVersion = await _snapshots.MutateAndSnapshotAsync(new PageSnapshotRequest
            {
                PageId = pageId,
                UserId = userId,
                Action = PageVersionAction.RESTORE,
                SourceVersionId = version.Id,
                Comment = "Restore version " + version.VersionNo.ToString(CultureInfo.InvariantCulture)
            }, page =>
            {
                page.Title = version.Title;
                page.Icon = version.Icon;
                page.CoverPictureUrl = version.CoverPictureUrl;
                page.VerticalPosition = version.VerticalPosition;
                // Content is deep-cloned so that the page and the stored version do not share one
                // JObject, and later edits to the page cannot alter the version's content.
                page.Content = version.Content != null ? (JObject)version.Content.DeepClone() : null;
                page.Path = version.Path;
                page.Font = version.Font;
                page.SmallText = version.SmallText;
                page.FullWidth = version.FullWidth;
                page.Lock = version.Lock;
            }, cancellationToken).ConfigureAwait(false);
            // The result names the version created by the restore, not the one restored from. For
            // example, restoring version 3 when the page counter and the highest stored number are
            // both 7 yields version 8.
            return new PageVersionRestoreResultDto { NewVersionId = snapshotVersion.Id.ToString(), VersionNo = snapshotVersion.VersionNo };
        }

        public async Task<Guid> CopyAsync(Guid pageId, Guid versionId, long userId, CancellationToken cancellationToken = default)
        {
            // Copy only needs view rights on the source page; edit rights are checked only on the
            // parent the copy goes under.
            var source = await RequirePageAsync(pageId, cancellationToken).ConfigureAwait(false);
            await RequireViewAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
            var version = await RequireVersionAsync(pageId, versionId, cancellationToken).ConfigureAwait(false);
            // These state checks run after the version lookup, so a missing version still reports
            // 404 before a deleted page reports 409.
            if (source.DeletedAt != null) throw new ApiOperationException(409, "Page is deleted", "ERR_STATE");
            if (source.WorkspaceId == null) throw new ApiOperationException(400, "Workspace is missing", "ERR_WORKSPACE");
            var workspaceId = source.WorkspaceId.Value;
            var parentId = source.ParentPageId;
            // The copy stays under the source's parent only if the caller can edit that parent and
            // it is not effectively archived; otherwise parentId becomes null.
            if (parentId != null && (!await _access.CanEditAsync(parentId.Value, userId, cancellationToken).ConfigureAwait(false)
                    || await _access.IsArchivedEffectiveAsync(parentId.Value, cancellationToken).ConfigureAwait(false)))
                parentId = null;
            // The version's fields seed a fresh entity that is handed to CopyOf together with the
            // version's title; Path is not carried over from the version.
            var copy = PageLifecycleService.CopyOf(new PageEntity
            {
                Title = version.Title, Icon = version.Icon, CoverPictureUrl = version.CoverPictureUrl, VerticalPosition = version.VerticalPosition,
                Content = version.Content, Font = version.Font, SmallText = version.SmallText, FullWidth = version.FullWidth,
                Lock = version.Lock, WorkspaceId = workspaceId, ParentPageId = parentId
            }, version.Title);
            var siblings = await _lifecycle.GetLiveSiblingsAsync(workspaceId, parentId, cancellationToken).ConfigureAwait(false);
            // Order equals the count of live siblings read before the transaction opens, so with
            // three live siblings the copy gets 3.
            copy.Order = siblings.Count;
            // Page insert + version snapshot + parent hasChildren refresh form one
            // consistent unit.
            await using var transaction = await _unitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
            // The insert comes before the snapshot because the snapshot service re-reads the page
            // by id and throws 404 if it finds none.
            await _pages.InsertAsync(copy, cancellationToken).ConfigureAwait(false);
            // The copy's first version is a COPY action that points back to the source version
            // through SourceVersionId.
            await _snapshots.SnapshotAsync(new PageSnapshotRequest
            {
                PageId = copy.Id,
                UserId = userId,
                Action = PageVersionAction.COPY,
                SourceVersionId = version.Id,
                Comment = "Copied from version"
            }, cancellationToken).ConfigureAwait(false);
            // Only a real parent needs its child flag refreshed; copies placed at the root skip
            // this step.
            if (parentId != null)
                await _lifecycle.RefreshHasChildrenAsync(parentId.Value, cancellationToken).ConfigureAwait(false);
            // All three writes are committed together here; an exception before this point leaves
            // the transaction uncommitted when it is disposed.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return copy.Id;
        }

        public async Task DeleteAsync(Guid pageId, Guid versionId, long userId, CancellationToken cancellationToken = default)
        {
            await RequirePageAsync(pageId, cancellationToken).ConfigureAwait(false);
            // Deleting a version requires manage rights rather than view or edit rights, and
            // unlike restore it makes no archive check.
            if (!await _access.CanManageAsync(pageId, userId, cancellationToken).ConfigureAwait(false)) throw new ApiOperationException(403, "You do not have permission to manage this page", "ERR403");
            await RequireVersionAsync(pageId, versionId, cancellationToken).ConfigureAwait(false);
            // The version is only marked deleted, so active lookups and listings stop returning
            // it. The next number comes from the larger of the page counter and the stored
            // maximum, so the deleted number is not handed out again.
            await _versions.MarkDeletedAsync(versionId, userId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A timestamp with Unspecified kind is treated as UTC before formatting, while Local and
        /// Utc kinds are kept as they are.
        /// </summary>
        private static PageVersionDto Item(PageVersionEntity version, string? authorName) => new()
        {
            Id = version.Id.ToString(), PageId = version.PageId.ToString(), VersionNo = version.VersionNo, ActionType = version.ActionType, Label = version.Label,
            Comment = version.Comment, CreatedAt = PageService.UtcIso(DateTime.SpecifyKind(version.CreatedAt, version.CreatedAt.Kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : version.CreatedAt.Kind)), CreatedBy = version.CreatedBy,
            CreatedByName = authorName, ContentBytes = version.ContentBytes, Title = version.Title, Icon = version.Icon, SourceVersionId = version.SourceVersionId?.ToString(),
            Content = version.Content != null ? PageService.NormalizeContentForResponse(version.Content) : null,
            CoverPicture = new PageCoverDto { Url = version.CoverPictureUrl, VerticalPosition = version.VerticalPosition }
        };

        private async Task<PageEntity> RequirePageAsync(Guid pageId, CancellationToken cancellationToken) =>
            await _pages.GetByIdAsync(pageId, cancellationToken).ConfigureAwait(false) ?? throw new ApiOperationException(404, "Page not found", "ERR_NOT_FOUND");

        /// <summary>
        /// The lookup searches only the given page's active versions, so a version id that belongs
        /// to another page reports 404 just like a missing one.
        /// </summary>
        private async Task<PageVersionEntity> RequireVersionAsync(Guid pageId, Guid versionId, CancellationToken cancellationToken) =>
            await _versions.GetActiveAsync(pageId, versionId, cancellationToken).ConfigureAwait(false) ?? throw new ApiOperationException(404, "Version not found", "ERR_NOT_FOUND");

        private async Task RequireViewAsync(Guid pageId, long userId, CancellationToken cancellationToken)
        {
            if (!await _access.CanViewAsync(pageId, userId, cancellationToken).ConfigureAwait(false)) throw new ApiOperationException(403, "You do not have permission to view this page", "ERR403");
        }

        private async Task RequireEditAsync(Guid pageId, long userId, CancellationToken cancellationToken)
        {
            if (!await _access.CanEditAsync(pageId, userId, cancellationToken).ConfigureAwait(false)) throw new ApiOperationException(403, "You do not have permission to modify this page", "ERR403");
            // The archive check runs after the permission check, so a caller without edit rights
            // gets 403 even on an archived page.
            if (await _access.IsArchivedEffectiveAsync(pageId, cancellationToken).ConfigureAwait(false)) throw new ArchivedPageOperationException();
        }

        private readonly IPagesUnitOfWork _unitOfWork;
        private readonly IPageRepository _pages;
        private readonly IPageVersionRepository _versions;
        private readonly IPageAccessService _access;
        private readonly IPageVersionSnapshotService _snapshots;
        private readonly IPageLifecycleRepository _lifecycle;
    }
}
