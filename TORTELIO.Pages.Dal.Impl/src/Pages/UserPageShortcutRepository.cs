using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Impl.Infrastructure;
using TORTELIO.Pages.Dal.Pages;

namespace TORTELIO.Pages.Dal.Impl.Pages
{
	/// <summary>
	/// Navigation shortcuts of a user; siblings are ordered by sort_order, then created_at, then
	/// id.
	/// </summary>
	public sealed class UserPageShortcutRepository : PagesRepositoryBase, IUserPageShortcutRepository
	{
		public UserPageShortcutRepository (PagesConnectionFactory connectionFactory)
			: base (connectionFactory)
		{
		}

		// The user's root-level shortcuts (parent_page_id IS NULL) for the selected workspace
		// (workspaceId = NULL → all workspaces).
		public Task<IReadOnlyList<UserPageShortcutEntity>> GetRootsAsync (long userId, Guid? workspaceId, CancellationToken cancellationToken = default)
			=> QueryAsync<UserPageShortcutEntity> (SelectShortcut + @" WHERE s.user_id = @userId AND s.parent_page_id IS NULL
				AND (@workspaceId::uuid IS NULL OR s.workspace_id = @workspaceId::uuid)
				ORDER BY s.sort_order, s.created_at, s.id",
				new { userId, workspaceId }, cancellationToken);

		// ...and the shortcuts under a given parent page in a workspace.
		public Task<IReadOnlyList<UserPageShortcutEntity>> GetUnderAsync (long userId, Guid workspaceId, Guid parentPageId, CancellationToken cancellationToken = default)
			=> QueryAsync<UserPageShortcutEntity> (SelectShortcut + @" WHERE s.user_id = @userId AND s.workspace_id = @workspaceId AND s.parent_page_id = @parentPageId
				ORDER BY s.sort_order, s.created_at, s.id",
				new { userId, workspaceId, parentPageId }, cancellationToken);

		// Ensure the user has a root-level shortcut to this page in this workspace, inserting one if
		// missing. ON CONFLICT (user_id, page_id, workspace_id) DO NOTHING keeps it a no-op when it's
		// already there.
		public Task EnsureAsync (long userId, Guid pageId, Guid workspaceId, CancellationToken cancellationToken = default)
			=> ExecuteAsync (@"INSERT INTO user_page_shortcut (id, user_id, page_id, workspace_id, parent_page_id, sort_order, created_at)
				VALUES (@id, @userId, @pageId, @workspaceId, NULL, 0, @createdAt)
				ON CONFLICT (user_id, page_id, workspace_id) DO NOTHING",
				new { id = Guid.NewGuid (), userId, pageId, workspaceId, createdAt = DateTime.Now }, cancellationToken);

		/// <summary>
		/// Removes the page's shortcuts in every workspace and at every level.
		/// </summary>
		public Task DeleteAsync (long userId, Guid pageId, CancellationToken cancellationToken = default)
			=> ExecuteAsync ("DELETE FROM user_page_shortcut WHERE user_id = @userId AND page_id = @pageId",
				new { userId, pageId }, cancellationToken);

		// sort_order is mapped onto the entity's Order property.
		static readonly string SelectShortcut = "SELECT " + Cols (
			"{0}.id AS \"Id\", {0}.user_id AS \"UserId\", {0}.page_id AS \"PageId\", "
			+ "{0}.workspace_id AS \"WorkspaceId\", {0}.parent_page_id AS \"ParentPageId\", "
			+ "{0}.sort_order AS \"Order\", {0}.created_by AS \"CreatedBy\", "
			+ "{0}.created_at AS \"CreatedAt\"", "s")
			+ " FROM user_page_shortcut s";
	}
}
