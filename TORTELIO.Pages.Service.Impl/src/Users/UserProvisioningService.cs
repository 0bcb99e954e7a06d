/*
 * Finds or creates the local user for an external Ks24 profile. EnsureUserAsync looks the user up
 * by external id, then by a matching email that is not claimed by another external id. A found
 * user is synchronised field by field and saved only if something changed. Otherwise CreateAsync
 * derives a unique username and builds the entity, and CreateWithWorkspaceAsync inserts the
 * workspace, user, role links, a starter page with its first snapshot and an owner workspace role
 * between BeginAsync and CommitAsync of one unit of work. A constraint violation during creation
 * is resolved by re-reading the user by external id.
 */
using System.Globalization;
using System.Text.RegularExpressions;

using Microsoft.Extensions.Options;

using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Json;
using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Dal.Workspaces;
using TORTELIO.Pages.Service.Auth;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Options;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Users;

namespace TORTELIO.Pages.Service.Impl.Users;

/// <summary>
/// Зависимости для провижининга пользователя (набор репозиториев, упакованный в один параметр конструктора).
/// </summary>
public sealed class UserProvisioningDependencies
{
    /// <summary>
    /// The properties are init-only and default to null!, and nothing checks them, so whoever
    /// builds this object must set every one.
    /// </summary>
    public IPagesUnitOfWork UnitOfWork { get; init; } = null!;

    public IUserRepository UserRepository { get; init; } = null!;

    public IRoleRepository RoleRepository { get; init; } = null!;

    public IWorkspaceRepository WorkspaceRepository { get; init; } = null!;

    public IUserWorkspaceRoleRepository WorkspaceRoleRepository { get; init; } = null!;

    public IPageRepository PageRepository { get; init; } = null!;

    public IPageVersionSnapshotService SnapshotService { get; init; } = null!;
}

/// <summary>
/// Ensures a local user exists for a SOLNOLIX profile
/// (User+Role+Workspace+UserWorkspaceRole+EmptyPage+Version).
/// </summary>
public sealed class UserProvisioningService : IUserProvisioningService
{
    // пустой page.json из встроенного ресурса, разбирается через PagesJson.ParseObject
    private static readonly Lazy<string> EmptyPageJson = new(LoadEmptyPage);

    /// <summary>
    /// Removes a secure query parameter with its trailing ampersand but keeps the separator before
    /// it, so "/a.png?secure=x&amp;s=1" matches "?secure=x&amp;" and becomes "/a.png?s=1". The
    /// one-second timeout bounds matching; exceeding it throws instead of returning.
    /// </summary>
    private static readonly Regex SecureParameter = new("([?&])secure=[^&]*&?", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    private readonly UserProvisioningDependencies _deps;

    private readonly PagesAppOptions _options;

    private const string DefaultWorkspaceTitle = "Пространство";

    private const string DefaultName = "Unknown";

    /// <summary>
    /// Numbered suffixes _1 to _50 are tried before MakeUniqueUsernameAsync falls back to a random
    /// hex suffix.
    /// </summary>
    private const int MaxUsernameSuffix = 50;

    public UserProvisioningService(UserProvisioningDependencies dependencies, IOptions<PagesAppOptions> options)
    {
        // Only options is checked; dependencies is stored as given.
        ArgumentNullException.ThrowIfNull(options);
        _deps = dependencies;
        _options = options.Value;
    }

    public async Task<UserEntity> EnsureUserAsync(Ks24UserProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // A missing profile id fails here, before any repository call.
        var externalId = profile.Id?.ToString(CultureInfo.InvariantCulture)
            ?? throw new ArgumentException("Нет идентификатора пользователя КС24", nameof(profile));

        var user = await FindAsync(externalId, profile.Email, cancellationToken).ConfigureAwait(false);
        if (user is not null)
        {
            await SyncAsync(user, externalId, profile, cancellationToken).ConfigureAwait(false);
            return user;
        }

        try
        {
            // If cancellation was requested, the filter lets the violation propagate. If the
            // re-read finds no user by external id, the conflict came from the username or email,
            // so an AppException is thrown instead.
            return await CreateAsync(externalId, profile, cancellationToken).ConfigureAwait(false);
        }
        catch (PagesConstraintViolationException) when (!cancellationToken.IsCancellationRequested)
        {
            // гонка параллельных входов: пользователь появился между SELECT и INSERT —
            // добираем его, а не валим вход ошибкой
            return await _deps.UserRepository.GetByExternalUserIdAsync(externalId, cancellationToken).ConfigureAwait(false)
                ?? throw new AppException("Username or email already in use!");
        }
    }

    /// <summary>
    /// По external_user_id; иначе — по совпадению email, но только если найденный пользователь
    /// ещё не привязан к другому external_user_id (иначе можно захватить чужой аккаунт).
    /// </summary>
    private async Task<UserEntity?> FindAsync(string externalId, string? email, CancellationToken cancellationToken)
    {
        var users = _deps.UserRepository;
        var user = await users.GetByExternalUserIdAsync(externalId, cancellationToken).ConfigureAwait(false);
        // A match by external id wins outright; without an email there is nothing else to search
        // by.
        if (user is not null || string.IsNullOrWhiteSpace(email))
            return user;

        var normalizedEmail = email.Trim();
        if (!normalizedEmail.Contains('@', StringComparison.Ordinal))
            return null; // «email» — по сути логин, найти не по чему безопасно

        user = await users.GetByEmailIgnoreCaseAsync(normalizedEmail, cancellationToken).ConfigureAwait(false);
        // A user already bound to a different external id is not returned, so this profile goes on
        // to creation instead.
        return user is not null && (string.IsNullOrWhiteSpace(user.ExternalUserId) || user.ExternalUserId == externalId)
            ? user
            : null;
    }

    /// <summary>
    /// Each field is overwritten only when the profile value is non-blank and differs. All changes
    /// are saved with a single UpdateAsync at the end.
    /// </summary>
    private async Task SyncAsync(UserEntity user, string externalId, Ks24UserProfile profile, CancellationToken cancellationToken)
    {
        var changed = false;

        // An existing external id is never replaced, only filled in when blank.
        if (string.IsNullOrWhiteSpace(user.ExternalUserId))
        {
            user.ExternalUserId = externalId;
            changed = true;
        }

        var email = profile.Email?.Trim();
        if (!string.IsNullOrWhiteSpace(email) && !string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase))
        {
            var existing = await _deps.UserRepository.GetByEmailIgnoreCaseAsync(email, cancellationToken).ConfigureAwait(false);
            // The email is left unchanged if another user already has it, which avoids a duplicate
            // email.
            if (existing is null || existing.Id == user.Id)
            {
                user.Email = email;
                changed = true;
            }
        }

        // The name comparison is ordinal and case-sensitive, so a change in letter case alone also
        // updates it.
        if (!string.IsNullOrWhiteSpace(profile.DisplayName) && profile.DisplayName != user.Name)
        {
            user.Name = profile.DisplayName;
            changed = true;
        }

        // A blank profile avatar yields null here, so it never clears a stored picture.
        var avatarUrl = ResolveAvatarUrl(profile.AvatarPath);
        if (avatarUrl is not null && avatarUrl != user.ProfilePictureUrl)
        {
            user.ProfilePictureUrl = avatarUrl;
            changed = true;
        }

        if (changed)
            await _deps.UserRepository.UpdateAsync(user, cancellationToken).ConfigureAwait(false);
    }

    private async Task<UserEntity> CreateAsync(string externalId, Ks24UserProfile profile, CancellationToken cancellationToken)
    {
        var email = profile.Email?.Trim();
        // With no usable email the username falls back to "user" plus the external id, e.g. id 42
        // gives "user42".
        var baseUsername = DeriveUsername(email);
        if (string.IsNullOrWhiteSpace(baseUsername))
            baseUsername = "user" + externalId;

        var user = new UserEntity
        {
            Name = string.IsNullOrWhiteSpace(profile.DisplayName) ? DefaultName : profile.DisplayName!,
            Username = await MakeUniqueUsernameAsync(baseUsername, cancellationToken).ConfigureAwait(false),
            Email = email,
            Password = string.Empty,
            IsDarkMode = false,
            ProfilePictureUrl = ResolveAvatarUrl(profile.AvatarPath) ?? string.Empty,
            Lang = "ru",
            ExternalUserId = externalId
        };
        // A blank customer title gives the default workspace name.
        var workspaceName = string.IsNullOrWhiteSpace(profile.CustomerTitle) ? DefaultWorkspaceTitle : profile.CustomerTitle!;

        return await CreateWithWorkspaceAsync(user, workspaceName, cancellationToken).ConfigureAwait(false);
    }

    /// <remarks>
    /// Workspace + user + role + link + empty page + version + workspace-role атомарно в одной транзакции.
    /// </remarks>
    private async Task<UserEntity> CreateWithWorkspaceAsync(UserEntity user, string workspaceName, CancellationToken cancellationToken)
    {
        await using var transaction = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);

        // A missing ROLE_USER row aborts creation before anything is inserted.
        var role = await _deps.RoleRepository.GetByNameAsync("ROLE_USER", cancellationToken).ConfigureAwait(false)
            ?? throw new AppException("User Role not set.");

        var workspace = new WorkspaceEntity
        {
            Name = workspaceName,
            Icon = string.Empty,
            Customization = new Newtonsoft.Json.Linq.JObject()
        };
        // ActiveWorkspaceId and the later links read workspace.Id after this insert, so the
        // workspace must be inserted first.
        await _deps.WorkspaceRepository.InsertAsync(workspace, cancellationToken).ConfigureAwait(false);

        user.ActiveWorkspaceId = workspace.Id.ToString();
        user.Plan = "FREE";

        // The user is inserted before AddRoleAsync and AddWorkspaceAsync, which take user.Id.
        await _deps.UserRepository.InsertAsync(user, cancellationToken).ConfigureAwait(false);
        await _deps.UserRepository.AddRoleAsync(user.Id, role.Id, cancellationToken).ConfigureAwait(false);
        await _deps.UserRepository.AddWorkspaceAsync(user.Id, workspace.Id, cancellationToken).ConfigureAwait(false);

        var now = DateTime.Now; // локальное время сервера (а не UTC)
        // Reference is a dash followed by 32 lowercase hex characters from NewHexId.
        var emptyPage = new PageEntity
        {
            Title = string.Empty,
            Icon = string.Empty,
            Font = "san-serif",
            WorkspaceId = workspace.Id,
            Content = PagesJson.ParseObject(EmptyPageJson.Value),
            CreatedAt = now,
            UpdatedAt = now,
            Reference = "-" + NewHexId()
        };
        await _deps.PageRepository.InsertAsync(emptyPage, cancellationToken).ConfigureAwait(false);

        // The snapshot needs both emptyPage.Id and user.Id, so it runs only after both inserts.
        await _deps.SnapshotService.SnapshotAsync(new PageSnapshotRequest
        {
            PageId = emptyPage.Id,
            UserId = user.Id,
            Comment = "Initial version"
        }, cancellationToken).ConfigureAwait(false);

        await _deps.WorkspaceRoleRepository.InsertAsync(new UserWorkspaceRoleEntity
        {
            UserId = user.Id,
            WorkspaceId = workspace.Id,
            Role = "ROLE_OWNER"
        }, cancellationToken).ConfigureAwait(false);

        // The commit happens only after every insert above has succeeded.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        return user;
    }

    /// <summary>
    /// Example: if "ivan" and "ivan_1" exist, the result is "ivan_2". When root_50 is also taken, i
    /// reaches 51 and the result is root plus six random hex characters, which is returned without
    /// an existence check.
    /// </summary>
    private async Task<string> MakeUniqueUsernameAsync(string baseUsername, CancellationToken cancellationToken)
    {
        var root = baseUsername.Trim(); // trim ДО проверки и записи (иначе ведущий пробел)
        var candidate = root;
        var i = 1;
        while (await _deps.UserRepository.ExistsByUsernameAsync(candidate, cancellationToken).ConfigureAwait(false))
        {
            if (i > MaxUsernameSuffix)
                return root + "_" + NewHexId()[..6];

            candidate = root + "_" + i.ToString(CultureInfo.InvariantCulture);
            i++;
        }

        return candidate;
    }

    /// <summary>
    /// Lazy runs this once, on the first user creation. A missing resource throws there, and the
    /// JSON is trimmed before parsing.
    /// </summary>
    private static string LoadEmptyPage()
    {
        using var stream = typeof(UserProvisioningService).Assembly.GetManifestResourceStream("TORTELIO.Pages.Service.Impl.Resources.emptyPage.json")
            ?? throw new InvalidOperationException("Нет ресурса emptyPage.json");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd().Trim();
    }

    /// <remarks>
    /// Убирает параметр secure из ссылки на аватар; относительный путь дополняется схемой, хостом и портом
    /// публичного адреса КС24 (или адреса сервиса информации о пользователе).
    /// </remarks>
    private string? ResolveAvatarUrl(string? avatarPath)
    {
        if (string.IsNullOrWhiteSpace(avatarPath))
            return null;

        var path = SecureParameter.Replace(avatarPath.Trim(), "$1").TrimEnd('?', '&');

        // A string starting with '/' is excluded because on Unix it parses as an absolute file
        // URI; other absolute URLs are returned unchanged.
        if (!path.StartsWith('/') && Uri.TryCreate(path, UriKind.Absolute, out _))
            return path;

        // Ks24PublicUrl is preferred over ExternalUserInfoUrl. If neither parses as absolute, the
        // cleaned relative path is returned as is.
        if (!Uri.TryCreate(string.IsNullOrWhiteSpace(_options.Auth?.Ks24PublicUrl)
                ? _options.ExternalUserInfoUrl
                : _options.Auth!.Ks24PublicUrl, UriKind.Absolute, out var externalUriInfo))
            return path;

        var port = externalUriInfo.IsDefaultPort ? string.Empty : ":" + externalUriInfo.Port.ToString(CultureInfo.InvariantCulture);
        return externalUriInfo.Scheme + "://" + externalUriInfo.Host + port + path;
    }

    private static string DeriveUsername(string? email)
    {
        var normalized = (email ?? string.Empty).Trim();
        // The literal text "null", in any letter case, is treated like a missing email.
        if (normalized.Length == 0 || string.Equals(normalized, "null", StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        var at = normalized.IndexOf('@', StringComparison.Ordinal);
        // The part before the first @ is kept; input without @ is used whole.
        return at < 0 ? normalized : normalized[..at];
    }

    /// <summary>
    /// 16 random bytes give 32 lowercase hex characters.
    /// </summary>
    private static string NewHexId() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
