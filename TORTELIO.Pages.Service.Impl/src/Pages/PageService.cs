/*
 * Creates, reads and updates pages on behalf of a user. Methods that act on an existing page first
 * load it, answering 404 with a caller-specific code, then check view or edit rights through the
 * access service. Edits can also be refused when the page is archived directly or through an
 * ancestor. Every change goes through the snapshot service, which applies a mutator delegate to
 * the page and records a version with a comment; creation and full update also run inside a
 * unit-of-work transaction that is committed only as the last step. Read paths rewrite file links
 * in stored HTML and format timestamps as UTC ISO strings.
 */
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Enums;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Service.Impl.Pages;

public sealed class PageService : IPageService
{
	/// <summary>
	/// Holds every repository and service this class calls; no other instance state exists, so
	/// calls share nothing beyond these dependencies.
	/// </summary>
	private readonly PageServiceDependencies _deps;

	/// <summary>
	/// Matches runs of whitespace (space, tab, newline, vertical tab, form feed, carriage return)
	/// or slashes, so NewReference collapses each run to one hyphen: "a / b  c" becomes "a-b-c".
	/// </summary>
	private static readonly Regex TitleSeparators = new("[ \\t\\n\\x0B\\f\\r/]+", RegexOptions.CultureInvariant);
	/// <summary>
	/// Shared 404 message; each caller supplies its own error code.
	/// </summary>
	private const string PageNotFound = "Page not found";

	public PageService(PageServiceDependencies dependencies)
	{
		_deps = dependencies;
	}

	/// <summary>
	/// The parent is resolved before the workspace so that a child page always takes its parent's
	/// workspace and ignores request.WorkspaceId.
	/// </summary>
	public async Task<Guid> CreateAsync(PageRequest request, long userId, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		PageEntity? parent = await ResolveParentAsync(request.ParentId, cancellationToken).ConfigureAwait(false);
		Guid workspaceId = await ResolveWorkspaceAsync(request.WorkspaceId, parent, cancellationToken).ConfigureAwait(false);
		if (parent is not null)
		{
			// With a parent, the right to create comes from the user's effective access on that
			// parent; only EDIT or FULL pass, and null (no access) is refused.
			PageAccess? parentRole = await _deps.Access.GetEffectiveAccessAsync(parent.Id, userId, cancellationToken).ConfigureAwait(false);
			if (parentRole is not (PageAccess.EDIT or PageAccess.FULL))
				throw new ApiOperationException(403, "EDIT (or FULL) access to parent is required to create children", "ERR403");
		}
		else
		{
			// A top-level page needs an existing user record and a workspace role of owner or
			// participant.
			string? role = await _deps.WorkspaceRoles.GetRoleAsync(userId, workspaceId, cancellationToken).ConfigureAwait(false);
			var user = await _deps.Users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false);
			if (user is null || (role != "ROLE_OWNER" && role != "ROLE_PARTICIPANT"))
				throw new ApiOperationException(403, "You do not have permission to modify this page", "ERR403");
		}
		// Blank or whitespace-only titles become "Untitled" before the reference slug is built
		// from them.
		string title = string.IsNullOrWhiteSpace(request.Title) ? "Untitled" : request.Title;
		var now = DateTime.Now;
		// Without a requested order, the page goes one past its last sibling: with no siblings
		// GetValueOrDefault(-1) + 1 gives 0, and a last order of 4 gives 5. This lookup runs
		// before the transaction opens. Visibility is inherited from the parent; top-level pages
		// start private.
		var entity = new PageEntity
		{
			Id = Guid.NewGuid(),
			Title = title,
			Icon = request.Icon,
			CoverPictureUrl = request.CoverPicture?.Url,
			VerticalPosition = request.CoverPicture?.VerticalPosition,
			Content = request.Content is not null ? ContentSanitizer.SanitizeContent(request.Content) : null,
			Font = request.PageSettings?.Font,
			SmallText = request.PageSettings?.SmallText ?? false,
			FullWidth = request.PageSettings?.FullWidth ?? false,
			Lock = request.PageSettings?.Lock ?? false,
			Path = request.Path,
			WorkspaceId = workspaceId,
			Order = request.Order ?? (await _deps.Pages.GetLastOrderAsync(workspaceId, parent?.Id, cancellationToken).ConfigureAwait(false)).GetValueOrDefault(-1) + 1,
			IsCrypted = false,
			ParentPageId = parent?.Id,
			IsPublic = parent?.IsPublic ?? false,
			CreatedAt = now,
			UpdatedAt = now,
			Reference = NewReference(title),
		};
		// Commit is the final step, so an exception in the insert, snapshot or flag update leaves
		// the transaction uncommitted when it is disposed.
		await using IPagesTransaction transaction = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
		await _deps.Pages.InsertAsync(entity, cancellationToken).ConfigureAwait(false);
		// The initial snapshot is taken after the insert so that the version refers to a stored
		// page.
		await _deps.Snapshots.SnapshotAsync(new PageSnapshotRequest { PageId = entity.Id, UserId = userId, Comment = "Initial version" }, cancellationToken).ConfigureAwait(false);
		// The parent flag is written only when it is still false, which skips a redundant update
		// for parents that already have children.
		if (parent is not null && !parent.HasChildren)
			await _deps.Pages.SetHasChildrenAsync(parent.Id, true, cancellationToken).ConfigureAwait(false);
		await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
		return entity.Id;
	}

	public async Task<PageDetailsDto> GetDetailsAsync(Guid pageId, long userId, CancellationToken cancellationToken = default)
	{
		// Existence is checked before permission, so an unknown id yields 404 even for users who
		// could not view it.
		PageEntity page = await GetPageAsync(pageId, "ERR59", cancellationToken).ConfigureAwait(false);
		await AssertCanViewAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
		// The owner shown is the workspace's primary owner; pages without a workspace have no
		// owner.
		long? ownerId = page.WorkspaceId is null
			? null
			: await _deps.WorkspaceRoleRepository.GetPrimaryOwnerIdAsync(page.WorkspaceId.Value, cancellationToken).ConfigureAwait(false);
		UserEntity? owner = ownerId is null
			? null
			: await _deps.Users.GetByIdAsync(ownerId.Value, cancellationToken).ConfigureAwait(false);
		// The explicit flag comes from the page's own timestamp, the inherited flag from an
		// archived ancestor, and the effective state from the access service.
		bool archivedExplicit = page.ArchivedAt is not null;
		bool archivedInherited = await _deps.Access.HasArchivedAncestorAsync(pageId, cancellationToken).ConfigureAwait(false);
		bool archived = await _deps.Access.IsArchivedEffectiveAsync(pageId, cancellationToken).ConfigureAwait(false);
		bool canManageArchived = await _deps.Access.CanManageArchivedAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
		string role;
		// Role precedence: an archived page reports its archived access (FULL, EDIT, or VIEW for
		// anything else, including null) even to the owner; otherwise the workspace owner sees
		// "OWNER" and everyone else sees the tree role's enum name.
		if (archived)
		{
			PageAccess? roleEnum = await _deps.Access.GetArchivedAccessAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
			role = roleEnum == PageAccess.FULL ? "FULL" : roleEnum == PageAccess.EDIT ? "EDIT" : "VIEW";
		}
		else if (owner is not null && owner.Id == userId)
		{
			role = "OWNER";
		}
		else
		{
			PageAccess roleEnum = await _deps.Access.GetTreeRoleAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
			role = roleEnum.ToString();
		}
		// A page missing from the favorites map gets an empty list rather than null.
		var favorites = await _deps.Pages.GetPageFavoritesAsync(new[] { pageId }, cancellationToken).ConfigureAwait(false);
		// Restoring requires the page itself to be archived, because an inherited archive cannot
		// be undone here; permanent deletion is offered for any effective archive.
		return new PageDetailsDto
		{
			Title = page.Title,
			Icon = page.Icon,
			CoverPicture = new PageCoverDto { Url = page.CoverPictureUrl, VerticalPosition = page.VerticalPosition },
			Content = NormalizeContentForResponse(page.Content),
			Favorite = favorites.TryGetValue(pageId, out IReadOnlyList<string>? f) ? f : Array.Empty<string>(),
			PageSettings = Settings(page),
			Path = page.Path,
			WorkspaceId = page.WorkspaceId?.ToString(),
			Reference = page.Reference,
			CreatedAt = UtcIso(page.CreatedAt),
			Id = page.Id,
			UpdatedAt = UtcIso(page.UpdatedAt),
			IsDeleted = page.DeletedAt is not null,
			DeletedAt = UtcIso(page.DeletedAt),
			IsPublic = page.IsPublic,
			IncludeChildren = page.HasChildren,
			ParentId = page.ParentPageId,
			Iscrypted = page.IsCrypted,
			Archived = archived,
			ArchivedExplicit = archivedExplicit,
			ArchivedInherited = archivedInherited,
			ArchivedAt = UtcIso(page.ArchivedAt),
			CanRestore = archivedExplicit && canManageArchived,
			CanDeletePermanently = archived && canManageArchived,
			Owner = owner is null ? null : new PageOwnerDto { Id = owner.Id, Name = owner.Name, Email = owner.Email, AvatarUrl = owner.ProfilePictureUrl },
			EffectiveRole = role,
		};
	}

	public async Task<JObject> GetContentAsync(Guid pageId, long userId, CancellationToken cancellationToken = default)
	{
		// Content may be null when the page has none; normalization passes null through.
		var page = await GetPageAsync(pageId, "ERR61", cancellationToken).ConfigureAwait(false);
		await AssertCanViewAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
		return NormalizeContentForResponse(page.Content);
	}

	public async Task<PageSettingsDto> GetSettingsAsync(Guid pageId, long userId, CancellationToken cancellationToken = default)
	{
		var page = await GetPageAsync(pageId, "ERR63", cancellationToken).ConfigureAwait(false);
		await AssertCanViewAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
		return Settings(page);
	}

	/// <summary>
	/// The Present flags separate an omitted field from an explicit null; a present but blank URL
	/// clears the cover.
	/// </summary>
	public async Task UpdateCoverAsync(Guid pageId, PageCoverUpdate update, long userId, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(update);
		await PrepareEditAsync(pageId, "ERR45", userId, true, cancellationToken).ConfigureAwait(false);
		await MutateAsync(pageId, userId, "Update page cover", page =>
		{
			if (update.UrlPresent)
				page.CoverPictureUrl = string.IsNullOrWhiteSpace(update.Url) ? null : update.Url;
			if (update.VerticalPositionPresent)
				ApplyVerticalPosition(page, update.VerticalPosition);
		}, cancellationToken).ConfigureAwait(false);
	}

	public async Task UpdateContentAsync(Guid pageId, JObject content, long userId, CancellationToken cancellationToken = default)
	{
		await PrepareEditAsync(pageId, "ERR49", userId, true, cancellationToken).ConfigureAwait(false);
		// Sanitizing happens before the mutation, so a sanitizer failure stops the call before
		// anything is written.
		var safe = ContentSanitizer.SanitizeContent(content);
		await MutateAsync(pageId, userId, "Update page content", page => page.Content = safe, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Permission and archive checks run before title validation, so 404 and 403 take precedence
	/// over 400. Only null or empty titles are refused; whitespace-only titles pass.
	/// </summary>
	public async Task UpdateTitleAsync(Guid pageId, string title, long userId, CancellationToken cancellationToken = default)
	{
		await PrepareEditAsync(pageId, "ERR51", userId, true, cancellationToken).ConfigureAwait(false);
		if (string.IsNullOrEmpty(title))
			throw new ApiOperationException(400, "Title cannot be empty", "ERR52");
		await MutateAsync(pageId, userId, "Rename page", page => page.Title = title, cancellationToken).ConfigureAwait(false);
	}

	public async Task UpdateIconAsync(Guid pageId, string? icon, long userId, CancellationToken cancellationToken = default)
	{
		// Archived pages are not refused here, so icons stay editable on archived pages. A null
		// icon is refused, but an empty string is accepted.
		await PrepareEditAsync(pageId, "ERR54", userId, false, cancellationToken).ConfigureAwait(false);
		if (icon is null)
			throw new ApiOperationException(400, "Icon cannot be empty", "ERR55");
		await MutateAsync(pageId, userId, "Update page icon", page => page.Icon = icon, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Null Title, Path, CoverPicture, Content and PageSettings mean "leave unchanged", while Icon
	/// and Iscrypted use Present flags so that a null icon can clear the stored one. Title and Path
	/// are limited to 255 characters. The return value is the content held by the version the
	/// snapshot service produced.
	/// </summary>
	public async Task<JObject?> UpdateAsync(Guid pageId, PageRequest request, long userId, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		await PrepareEditAsync(pageId, "ERR75", userId, true, cancellationToken).ConfigureAwait(false);
		if (request.Title is not null && request.Title.Length > 255)
			throw new ApiOperationException(400, "Title exceeds maximum length of 255 characters", "ERR1001");
		if (request.Path is not null && request.Path.Length > 255)
			throw new ApiOperationException(400, "Path exceeds maximum length of 255 characters", "ERR1001");
		JObject? content = request.Content is not null ? ContentSanitizer.SanitizeContent(request.Content) : null;
		await using var transaction = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
		var version = await _deps.Snapshots.MutateAndSnapshotAsync(new PageSnapshotRequest { PageId = pageId, UserId = userId, Comment = "Update page" }, page =>
		{
			if (request.Title is not null)
				page.Title = request.Title;
			if (request.IconPresent)
				page.Icon = request.Icon;
			// The cover is replaced as a whole: URL and position are both assigned, even when one
			// of them is null.
			if (request.CoverPicture is not null)
			{
				page.CoverPictureUrl = request.CoverPicture.Url;
				page.VerticalPosition = request.CoverPicture.VerticalPosition;
			}
			if (content is not null)
				page.Content = content;
			// Settings are replaced as a whole; each flag takes the request's value.
			if (request.PageSettings is not null)
			{
				page.Font = request.PageSettings.Font;
				page.SmallText = request.PageSettings.SmallText;
				page.FullWidth = request.PageSettings.FullWidth;
				page.Lock = request.PageSettings.Lock;
			}
			if (request.Path is not null)
				page.Path = request.Path;
			if (request.IscryptedPresent)
				page.IsCrypted = request.Iscrypted;
		}, cancellationToken).ConfigureAwait(false);
		await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
		return version.Content;
	}

	/// <summary>
	/// An absent settings object is refused with 400; a present but null one reaches MutateAsync
	/// with a mutator that changes nothing.
	/// </summary>
	public async Task UpdateSettingsAsync(Guid pageId, PageSettingsUpdate update, long userId, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(update);
		await PrepareEditAsync(pageId, "ERR77", userId, true, cancellationToken).ConfigureAwait(false);
		if (!update.SettingsPresent)
			throw new ApiOperationException(400, "Missing settings object in request", "ERR78");
		JObject? settings = update.Settings;
		await MutateAsync(pageId, userId, "Update page settings", page =>
		{
			if (settings is null)
				return;
			// Only keys present in the object are touched. A JSON null font clears the font, and
			// any other token is stored as its string form.
			if (settings.ContainsKey("font"))
				page.Font = settings["font"]?.Type == JTokenType.Null ? null : settings["font"]!.ToString();
			// JavaBoolean throws InvalidOperationException when a flag's value is JSON null.
			if (settings.ContainsKey("smallText"))
				page.SmallText = JavaBoolean(settings["smallText"]);
			if (settings.ContainsKey("fullWidth"))
				page.FullWidth = JavaBoolean(settings["fullWidth"]);
			if (settings.ContainsKey("lock"))
				page.Lock = JavaBoolean(settings["lock"]);
		}, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// When content has a string "html" field, attribute values starting with /v1/files/ inside
	/// double or single quotes gain an /app prefix: src="/v1/files/x" becomes
	/// src="/app/v1/files/x". Links that already carry the prefix are left alone, because the
	/// pattern requires the quote directly before /v1.
	/// </summary>
	internal static JObject? NormalizeContentForResponse(JObject? content)
	{
		if (content?["html"] is not JValue { Type: JTokenType.String } html)
			return content;
		string value = html.Value<string>()!;
		string normalized = value
			.Replace("=\"/v1/files/", "=\"/app/v1/files/", StringComparison.Ordinal)
			.Replace("='/v1/files/", "='/app/v1/files/", StringComparison.Ordinal);
		// The original instance is returned when nothing changed; otherwise a deep clone is edited
		// so the loaded entity's content is not modified.
		if (normalized == value)
			return content;
		var clone = (JObject)content.DeepClone();
		clone["html"] = normalized;
		return clone;
	}

	/// <summary>
	/// Trims the title, turns separator runs into hyphens keeping case, and appends a hyphen plus
	/// 32 lowercase hex characters from 16 random bytes: "My page" becomes "My-page-" followed by
	/// the hex.
	/// </summary>
	internal static string NewReference(string title)
	{
		string slug = TitleSeparators.Replace(title.Trim(), "-");
		return slug + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
	}

	/// <summary>
	/// Values of kind Utc are kept as they are; Local and Unspecified values are treated as server
	/// local time and converted, matching the DateTime.Now stored at creation. The output has
	/// millisecond precision and a literal Z.
	/// </summary>
	internal static string? UtcIso(DateTime? value)
	{
		if (value is null)
			return null;
		var utc = value.Value.Kind == DateTimeKind.Utc
			? value.Value
			: DateTime.SpecifyKind(value.Value, DateTimeKind.Local).ToUniversalTime();
		return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
	}

	private static PageSettingsDto Settings(PageEntity page) => new()
	{
		Font = page.Font,
		SmallText = page.SmallText,
		FullWidth = page.FullWidth,
		Lock = page.Lock,
	};

	/// <summary>
	/// Integers are cast to int; floats are truncated toward zero, so 12.9 becomes 12 and -3.7
	/// becomes -3; strings must parse as invariant integers. Null, other token types and
	/// unparseable strings leave the stored value unchanged, so this path cannot clear the
	/// position.
	/// </summary>
	private static void ApplyVerticalPosition(PageEntity page, JToken? value)
	{
		switch (value?.Type)
		{
			case JTokenType.Integer:
				page.VerticalPosition = (int)value.Value<long>();
				break;
			case JTokenType.Float:
				page.VerticalPosition = (int)value.Value<double>();
				break;
			case JTokenType.String when int.TryParse(value.Value<string>(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsed):
				page.VerticalPosition = parsed;
				break;
		}
	}

	/// <summary>
	/// Only text equal to "true", ignoring case, yields true: JSON true, "TRUE" and "True" give
	/// true, while "yes", 1 and any other value give false. A null token throws.
	/// </summary>
	private static bool JavaBoolean(JToken value)
	{
		if (value is null || value.Type == JTokenType.Null)
			throw new InvalidOperationException("Setting value is null");
		string text = value.Type == JTokenType.Boolean ? (value.Value<bool>() ? "true" : "false") : value.ToString();
		return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Guid.Parse throws FormatException on a malformed id. A parent counts as deleted if either
	/// marker is set, and as archived if it or any ancestor is archived.
	/// </summary>
	private async Task<PageEntity?> ResolveParentAsync(string? parentRaw, CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(parentRaw))
			return null;
		PageEntity parent = await _deps.Pages.GetByIdAsync(Guid.Parse(parentRaw), cancellationToken).ConfigureAwait(false)
			?? throw new ApiOperationException(404, "Parent page not found", "ERR_NOT_FOUND");
		if (parent.DeletedAt is not null || parent.IsDeleted)
			throw new ApiOperationException(409, "Cannot create under deleted parent", "ERR_STATE");
		if (await _deps.Access.IsArchivedEffectiveAsync(parent.Id, cancellationToken).ConfigureAwait(false))
			throw new ArchivedPageOperationException("Cannot create under archived parent");
		return parent;
	}

	/// <summary>
	/// The parent's workspace wins; the raw workspace id is read only for top-level pages and must
	/// name an existing workspace.
	/// </summary>
	private async Task<Guid> ResolveWorkspaceAsync(string? workspaceRaw, PageEntity? parent, CancellationToken cancellationToken)
	{
		if (parent is not null)
			return parent.WorkspaceId ?? throw new ApiOperationException(400, "Workspace is missing", "ERR_WORKSPACE");
		if (string.IsNullOrWhiteSpace(workspaceRaw))
			throw new ApiOperationException(400, "workspaceId is required when parentId is null", "ERR_WORKSPACE");
		var workspace = await _deps.Workspaces.GetByIdAsync(Guid.Parse(workspaceRaw), cancellationToken).ConfigureAwait(false)
			?? throw new ApiOperationException(404, "Workspace not found", "ERR_NOT_FOUND");
		return workspace.Id;
	}

	private async Task<PageEntity> GetPageAsync(Guid pageId, string notFoundCode, CancellationToken cancellationToken)
		=> await _deps.Pages.GetByIdAsync(pageId, cancellationToken).ConfigureAwait(false)
			?? throw new ApiOperationException(404, PageNotFound, notFoundCode);

	private async Task AssertCanViewAsync(Guid pageId, long userId, CancellationToken cancellationToken)
	{
		if (!await _deps.Access.CanViewAsync(pageId, userId, cancellationToken).ConfigureAwait(false))
			throw new ApiOperationException(403, "You do not have permission to view this page", "ERR403");
	}

	/// <summary>
	/// Checks run in a fixed order: existence (404), edit right (403), then optionally the
	/// effective archive state. The loaded page is discarded because the mutation path reloads it.
	/// </summary>
	private async Task PrepareEditAsync(Guid pageId, string notFoundCode, long userId, bool rejectArchived, CancellationToken cancellationToken)
	{
		_ = await GetPageAsync(pageId, notFoundCode, cancellationToken).ConfigureAwait(false);
		if (!await _deps.Access.CanEditAsync(pageId, userId, cancellationToken).ConfigureAwait(false))
			throw new ApiOperationException(403, "You do not have permission to modify this page", "ERR403");
		if (rejectArchived && await _deps.Access.IsArchivedEffectiveAsync(pageId, cancellationToken).ConfigureAwait(false))
			throw new ArchivedPageOperationException();
	}

	/// <summary>
	/// Unlike UpdateAsync, no transaction is opened here; the change and its version rely on the
	/// snapshot service alone.
	/// </summary>
	private Task<PageVersionEntity> MutateAsync(Guid pageId, long userId, string comment, Action<PageEntity> mutator, CancellationToken cancellationToken)
		=> _deps.Snapshots.MutateAndSnapshotAsync(new PageSnapshotRequest { PageId = pageId, UserId = userId, Comment = comment }, mutator, cancellationToken);
}
