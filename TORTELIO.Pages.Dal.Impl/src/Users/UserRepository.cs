/*
 * Reads and writes user rows and the link rows that tie a user to roles, workspaces and favorite
 * pages, each method sending one SQL command through the base class helpers. Single-user lookups
 * add WHERE clauses to the shared SelectUser projection and end with ORDER BY u.id LIMIT 1, so
 * when several rows match, the lowest id wins. The email lookup upper-cases both sides, so it
 * ignores case. Link-table inserts use ON CONFLICT DO NOTHING, so repeating a pair adds nothing
 * instead of failing. Searches match by strpos on lowered text, so % and _ in the term are
 * literal, and they page with OFFSET page*size computed in long: page 2 with size 20 skips 40 rows
 * and returns rows 41 to 60.
 */
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Impl.Infrastructure;
using TORTELIO.Pages.Dal.Users;

namespace TORTELIO.Pages.Dal.Impl.Users;

/// <summary>Доступ к пользователям: таблицы <c>users</c>, <c>user_roles</c>, <c>user_workspaces</c>, <c>user_favorites</c>.</summary>
public sealed class UserRepository(PagesConnectionFactory connectionFactory)
    : PagesRepositoryBase(connectionFactory), IUserRepository
{
    /// <summary>
    /// Column list for every user read; each {0} is the slot for the table alias given with it.
    /// Each alias is in double quotes because PostgreSQL folds unquoted names to lower case, and
    /// only the quoted PascalCase names match the entity properties. Several column and property
    /// names differ, for example active_plan becomes Plan, s_user_id becomes ExternalUserId and
    /// active_lang becomes Lang, so a new column needs an entry here as well as in the insert and
    /// update statements.
    /// </summary>
    private const string UserCols =
        "{0}.id AS \"Id\", {0}.createdat AS \"CreatedAt\", {0}.updatedat AS \"UpdatedAt\", {0}.name AS \"Name\", {0}.username AS \"Username\", {0}.email AS \"Email\", {0}.password AS \"Password\", {0}.isdarkmode AS \"IsDarkMode\", {0}.profile_picture_url AS \"ProfilePictureUrl\", {0}.active_workspace_id AS \"ActiveWorkspaceId\", {0}.active_plan AS \"Plan\", {0}.s_user_id AS \"ExternalUserId\", {0}.active_lang AS \"Lang\", {0}.access_token AS \"AccessToken\", {0}.refresh_token AS \"RefreshToken\"";

    /// <summary>
    /// Built once with alias u, and every lookup appends its own WHERE clause after FROM users u,
    /// so added conditions must use the u prefix.
    /// </summary>
    private static readonly string SelectUser =
        "SELECT " + Cols(UserCols, "u") + " FROM users u";
    /// <inheritdoc />
    public Task<UserEntity?> GetByIdAsync(long id, CancellationToken cancellationToken = default) =>
        QueryFirstOrDefaultAsync<UserEntity>(SelectUser + " WHERE u.id = @id", new { id }, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<UserEntity>> GetByIdsAsync(IReadOnlyCollection<long> ids, CancellationToken cancellationToken = default) =>
        QueryAsync<UserEntity>(SelectUser + " WHERE u.id = ANY(@ids)", new { ids = ToArray(ids) }, cancellationToken);

    /// <inheritdoc />
    public Task<UserEntity?> GetByExternalUserIdAsync(string externalUserId, CancellationToken cancellationToken = default) =>
        QueryFirstOrDefaultAsync<UserEntity>(
            SelectUser + " WHERE u.s_user_id = @externalUserId ORDER BY u.id LIMIT 1", new { externalUserId }, cancellationToken);

    /// <inheritdoc />
    public Task<UserEntity?> GetByEmailIgnoreCaseAsync(string email, CancellationToken cancellationToken = default) =>
        QueryFirstOrDefaultAsync<UserEntity>(
            SelectUser + " WHERE upper(u.email) = upper(@email) ORDER BY u.id LIMIT 1", new { email }, cancellationToken);

    /// <inheritdoc />
    public Task<UserEntity?> GetByUsernameAsync(string username, CancellationToken cancellationToken = default) =>
        QueryFirstOrDefaultAsync<UserEntity>(
            SelectUser + " WHERE u.username = @username ORDER BY u.id LIMIT 1", new { username }, cancellationToken);

    /// <inheritdoc />
    public Task<UserEntity?> GetByUsernameOrEmailAsync(string usernameOrEmail, CancellationToken cancellationToken = default) =>
        QueryFirstOrDefaultAsync<UserEntity>(
            SelectUser + " WHERE u.username = @value OR u.email = @value ORDER BY u.id LIMIT 1",
            new { value = usernameOrEmail }, cancellationToken);

    /// <inheritdoc />
    public Task<bool> ExistsByUsernameAsync(string username, CancellationToken cancellationToken = default) =>
        ExecuteScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM users WHERE username = @username)", new { username }, cancellationToken);

    /// <inheritdoc />
    public Task<bool> ExistsByEmailAsync(string email, CancellationToken cancellationToken = default) =>
        ExecuteScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM users WHERE email = @email)", new { email }, cancellationToken);

    /// <inheritdoc />
    public async Task<long> InsertAsync(UserEntity user, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        // One timestamp fills both fields, so a new row has CreatedAt equal to UpdatedAt.
        // DateTime.Now is the server's local time, and the values are written into the caller's
        // entity as well as into the row.
        var now = DateTime.Now;
        user.CreatedAt = now;
        user.UpdatedAt = now;
        // The id column is left out so the database assigns it, and RETURNING id hands the new key
        // back as the single scalar the call reads.
        const string sql = @"INSERT INTO users (createdat, updatedat, name, username, email, password, isdarkmode,
					profile_picture_url, active_workspace_id, active_plan, s_user_id, active_lang, access_token, refresh_token)
				VALUES (@CreatedAt, @UpdatedAt, @Name, @Username, @Email, @Password, @IsDarkMode,
					@ProfilePictureUrl, @ActiveWorkspaceId, @Plan, @ExternalUserId, @Lang, @AccessToken, @RefreshToken)
				RETURNING id";
        // The entity itself is the parameter object, so each @Name in the statement binds to the
        // property of that name. The returned key is stored on the entity, so after the await the
        // caller's object carries its database id.
        user.Id = await ExecuteScalarAsync<long>(sql, user, cancellationToken).ConfigureAwait(false);
        return user.Id;
    }

    /// <inheritdoc />
    public Task UpdateAsync(UserEntity user, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Only UpdatedAt is refreshed. createdat is not in the SET list, so the stored creation
        // time stays unchanged whatever the entity holds.
        user.UpdatedAt = DateTime.Now;
        // Every other column is overwritten from the entity, so a caller should load the full row
        // first; null or default properties on a partly filled entity replace the stored values.
        // Rows are matched by Id alone, and an unknown Id affects zero rows.
        const string sql = @"UPDATE users SET updatedat = @UpdatedAt, name = @Name, username = @Username, email = @Email,
					password = @Password, isdarkmode = @IsDarkMode, profile_picture_url = @ProfilePictureUrl,
					active_workspace_id = @ActiveWorkspaceId, active_plan = @Plan, s_user_id = @ExternalUserId,
					active_lang = @Lang, access_token = @AccessToken, refresh_token = @RefreshToken
				WHERE id = @Id";
        return ExecuteAsync(sql, user, cancellationToken);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> GetRoleNamesAsync(long userId, CancellationToken cancellationToken = default) =>
        QueryAsync<string>(
            "SELECT r.name FROM user_roles ur JOIN roles r ON r.id = ur.role_id WHERE ur.user_id = @userId",
            new { userId }, cancellationToken);

    /// <inheritdoc />
    public Task AddRoleAsync(long userId, long roleId, CancellationToken cancellationToken = default) =>
        ExecuteAsync("INSERT INTO user_roles (user_id, role_id) VALUES (@userId, @roleId) ON CONFLICT DO NOTHING",
            new { userId, roleId }, cancellationToken);

    /// <inheritdoc />
    public Task AddWorkspaceAsync(long userId, Guid workspaceId, CancellationToken cancellationToken = default) =>
        ExecuteAsync("INSERT INTO user_workspaces (user_id, workspace_id) VALUES (@userId, @workspaceId) ON CONFLICT DO NOTHING",
            new { userId, workspaceId }, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<Guid>> GetFavoritePageIdsAsync(long userId, CancellationToken cancellationToken = default) =>
        QueryAsync<Guid>("SELECT page_id FROM user_favorites WHERE user_id = @userId", new { userId }, cancellationToken);

    /// <inheritdoc />
    public Task<bool> HasWorkspaceAsync(long userId, Guid workspaceId, CancellationToken cancellationToken = default) =>
        ExecuteScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM user_workspaces WHERE user_id = @userId AND workspace_id = @workspaceId)",
            new { userId, workspaceId }, cancellationToken);

    /// <inheritdoc />
    public Task DeleteAsync(long userId, CancellationToken cancellationToken = default)
    {
        // The link rows in user_roles, user_workspaces and user_favorites go first and the users
        // row goes last, so nothing left in those tables still points at a removed user id. All
        // four statements share the one @userId parameter and are sent as one command.
        const string sql = @"DELETE FROM user_roles WHERE user_id = @userId;
				DELETE FROM user_workspaces WHERE user_id = @userId;
				DELETE FROM user_favorites WHERE user_id = @userId;
				DELETE FROM users WHERE id = @userId;";
        return ExecuteAsync(sql, new { userId }, cancellationToken);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<UserEntity>> SearchAsync(string term, int page, int size, CancellationToken cancellationToken = default) =>
        QueryAsync<UserEntity>(
            SelectUser + @"
				WHERE strpos(lower(u.email), lower(@term)) > 0 OR strpos(lower(u.name), lower(@term)) > 0 OR strpos(lower(u.username), lower(@term)) > 0
				ORDER BY u.name ASC OFFSET @skip LIMIT @size",
            new { term, skip = (long)page * size, size }, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<UserEntity>> SearchByEmailAsync(string term, int page, int size, CancellationToken cancellationToken = default) =>
        QueryAsync<UserEntity>(
            SelectUser + " WHERE strpos(lower(u.email), lower(@term)) > 0 ORDER BY u.email ASC OFFSET @skip LIMIT @size",
            new { term, skip = (long)page * size, size }, cancellationToken);

    /// <inheritdoc />
    public Task<bool> HasFavoriteAsync(long userId, Guid pageId, CancellationToken cancellationToken = default) =>
        ExecuteScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM user_favorites WHERE user_id = @userId AND page_id = @pageId)",
            new { userId, pageId }, cancellationToken);

    /// <inheritdoc />
    public Task AddFavoriteAsync(long userId, Guid pageId, CancellationToken cancellationToken = default) =>
        ExecuteAsync("INSERT INTO user_favorites (user_id, page_id) VALUES (@userId, @pageId) ON CONFLICT DO NOTHING",
            new { userId, pageId }, cancellationToken);

    /// <inheritdoc />
    public Task RemoveFavoriteAsync(long userId, Guid pageId, CancellationToken cancellationToken = default) =>
        ExecuteAsync("DELETE FROM user_favorites WHERE user_id = @userId AND page_id = @pageId",
            new { userId, pageId }, cancellationToken);
}
