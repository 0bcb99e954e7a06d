/*
 * Reads, creates and removes workspaces, taking membership from user_workspaces and keeping
 * workspace-level favorites in workspace_favorites. Per-user reads test membership with an EXISTS
 * subquery, so a workspace comes back once for a member and not at all for anyone else.
 * GetByIdAndUserIdAsync therefore returns null both for an unknown id and for a workspace the user
 * does not belong to. Member ids are ordered by user_id and favorites by ctid, the physical row
 * position in PostgreSQL. Deletion runs a fixed chain of statements that clears the dependent
 * tables before the workspace row itself.
 */
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Impl.Infrastructure;
using TORTELIO.Pages.Dal.Workspaces;

namespace TORTELIO.Pages.Dal.Impl.Workspaces;

/// <summary>Доступ к рабочим пространствам: таблицы <c>workspaces</c>, <c>user_workspaces</c>, favorites, каскадное удаление.</summary>
public sealed class WorkspaceRepository(PagesConnectionFactory connectionFactory)
    : PagesRepositoryBase(connectionFactory), IWorkspaceRepository
{
    /// <summary>
    /// Follows the same pattern as the user column list: {0} is the alias slot, and the quoted
    /// aliases give the entity property names. active_metadata maps to Metadata.
    /// </summary>
    private const string WorkspaceCols =
        "{0}.id AS \"Id\", {0}.name AS \"Name\", {0}.avatarurl AS \"AvatarUrl\", {0}.icon AS \"Icon\", {0}.createdat AS \"CreatedAt\", {0}.active_metadata AS \"Metadata\", {0}.customization AS \"Customization\", {0}.is_public AS \"IsPublic\"";

    /// <inheritdoc />
    public Task<WorkspaceEntity?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        QueryFirstOrDefaultAsync<WorkspaceEntity>(
            "SELECT " + Cols(WorkspaceCols, "w") + " FROM workspaces w WHERE w.id = @id", new { id }, cancellationToken);

    /// <inheritdoc />
    public async Task<Guid> InsertAsync(WorkspaceEntity workspace, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        // Guid.Empty marks an unset key. A caller-supplied id is kept, and otherwise one is made
        // here, because the insert has no RETURNING clause and the id must be known before the
        // call.
        if (workspace.Id == Guid.Empty)
        {
            workspace.Id = Guid.NewGuid();
        }

        // createdat comes from the entity as given; unlike the user insert, nothing here stamps
        // the time.
        const string sql = """
            INSERT INTO workspaces (id, name, avatarurl, icon, createdat, active_metadata, customization, is_public)
            VALUES (@Id, @Name, @AvatarUrl, @Icon, @CreatedAt, @Metadata, @Customization, @IsPublic)
            """;
        await ExecuteAsync(sql, workspace, cancellationToken).ConfigureAwait(false);
        return workspace.Id;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<WorkspaceEntity>> GetByUserIdAsync(long userId, CancellationToken cancellationToken = default) =>
        QueryAsync<WorkspaceEntity>(
            "SELECT " + Cols(WorkspaceCols, "w") + @" FROM workspaces w
				WHERE EXISTS (SELECT 1 FROM user_workspaces uw WHERE uw.workspace_id = w.id AND uw.user_id = @userId)",
            new { userId }, cancellationToken);

    /// <inheritdoc />
    public Task<WorkspaceEntity?> GetByIdAndUserIdAsync(Guid id, long userId, CancellationToken cancellationToken = default) =>
        QueryFirstOrDefaultAsync<WorkspaceEntity>(
            "SELECT " + Cols(WorkspaceCols, "w") + @" FROM workspaces w
				WHERE w.id = @id AND EXISTS (SELECT 1 FROM user_workspaces uw WHERE uw.workspace_id = w.id AND uw.user_id = @userId)",
            new { id, userId }, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<long>> GetMemberIdsAsync(Guid id, CancellationToken cancellationToken = default) =>
        QueryAsync<long>("SELECT user_id FROM user_workspaces WHERE workspace_id = @id ORDER BY user_id", new { id }, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> GetFavoritesAsync(Guid id, CancellationToken cancellationToken = default) =>
        QueryAsync<string>("SELECT favorites FROM workspace_favorites WHERE workspace_id = @id ORDER BY ctid", new { id }, cancellationToken);

    /// <inheritdoc />
    public Task AddFavoriteAsync(Guid id, string pageId, CancellationToken cancellationToken = default) =>
        ExecuteAsync("INSERT INTO workspace_favorites (workspace_id, favorites) VALUES (@id, @pageId)", new { id, pageId }, cancellationToken);

    /// <inheritdoc />
    public Task DeleteCascadeAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The order matters. Favorites in user_favorites and page_favorite are found through a
        // subquery on pages, so they must be deleted while those pages still exist. Setting
        // parent_page_id to NULL first means no page refers to another, so all of the workspace's
        // pages can go in one statement whatever their tree order. The workspaces row goes last,
        // after every row that carries its id.
        const string sql = @"DELETE FROM invitations WHERE workspace_id = @id;
				DELETE FROM user_workspaces WHERE workspace_id = @id;
				DELETE FROM user_workspace_roles WHERE workspace_id = @id;
				DELETE FROM user_favorites WHERE page_id IN (SELECT p.id FROM pages p WHERE p.workspace_id = @id);
				DELETE FROM page_favorite WHERE page_id IN (SELECT p.id FROM pages p WHERE p.workspace_id = @id);
				UPDATE pages SET parent_page_id = NULL WHERE workspace_id = @id;
				DELETE FROM pages WHERE workspace_id = @id;
				DELETE FROM workspace_favorites WHERE workspace_id = @id;
				DELETE FROM workspaces WHERE id = @id;";
        // All nine statements share the single @id parameter and are sent in one ExecuteAsync
        // call.
        return ExecuteAsync(sql, new { id }, cancellationToken);
    }
}
