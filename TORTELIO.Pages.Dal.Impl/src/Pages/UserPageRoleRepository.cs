/*
 * Keeps users' per-page roles in user_page_role, one row per user and page as the ON CONFLICT
 * target requires, with inheritance_source_page_id recording the page a role came from. Reads go
 * through the SelectRole prefix, or a copy of its column list joined with pages. Writes are single
 * INSERT, UPDATE or DELETE statements keyed on the (user_id, page_id) pair or, for bulk removal,
 * on the inheritance source.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Impl.Infrastructure;
using TORTELIO.Pages.Dal.Pages;

namespace TORTELIO.Pages.Dal.Impl.Pages
{
	public sealed class UserPageRoleRepository : PagesRepositoryBase, IUserPageRoleRepository
	{
		public UserPageRoleRepository (PagesConnectionFactory connectionFactory)
			: base (connectionFactory)
		{
		}

		/// <summary>
		/// Returns no entity when the user has no role on that page.
		/// </summary>
		public Task<UserPageRoleEntity> GetAsync (long userId, Guid pageId, CancellationToken cancellationToken = default)
			=> QueryFirstOrDefaultAsync<UserPageRoleEntity> (SelectRole + " WHERE r.user_id = @userId AND r.page_id = @pageId",
				new { userId, pageId }, cancellationToken);

		public Task<IReadOnlyList<UserPageRoleEntity>> GetByPagesAsync (IReadOnlyCollection<Guid> pageIds, CancellationToken cancellationToken = default)
			=> QueryAsync<UserPageRoleEntity> (SelectRole + " WHERE r.page_id = ANY(@ids) ORDER BY r.id",
				new { ids = ToArray (pageIds) }, cancellationToken);

		// Roles the user holds on non-deleted pages, newest first. A NULL workspaceId means every workspace;
		// an empty query matches every title, otherwise the title must contain it (case-insensitive).
		public Task<IReadOnlyList<UserPageRoleEntity>> GetSharedForUserAsync (long userId, Guid? workspaceId, string query, CancellationToken cancellationToken = default)
			=> QueryAsync<UserPageRoleEntity> ("SELECT " + Cols ("{0}.id AS \"Id\", {0}.user_id AS \"UserId\", {0}.page_id AS \"PageId\", "
					+ "{0}.inheritance_source_page_id AS \"InheritanceSourcePageId\", {0}.role AS \"Role\"", "r")
				+ " FROM user_page_role r JOIN pages p ON p.id = r.page_id\n"
				+ "\t\t\t\tWHERE r.user_id = @userId\n"
				+ "\t\t\t\t\tAND (@workspaceId::uuid IS NULL OR p.workspace_id = @workspaceId::uuid)\n"
				+ "\t\t\t\t\tAND (@q = '' OR strpos(lower(p.title), lower(@q)) > 0)\n"
				+ "\t\t\t\t\tAND p.deletedat IS NULL\n"
				+ "\t\t\t\tORDER BY p.updatedat DESC NULLS LAST, p.id",
				new { userId, workspaceId, q = query ?? string.Empty }, cancellationToken);

		// Role upsert: on the (user_id, page_id) conflict the existing row just gets the new role.
		public Task UpsertAsync (UserPageRoleEntity role, CancellationToken cancellationToken = default)
		{
			if (role == null)
				throw new ArgumentNullException (nameof (role));
			// A missing id is generated and written back onto the caller's entity before the
			// insert.
			if (role.Id == Guid.Empty)
				role.Id = Guid.NewGuid ();

			// The new id is used only when a row is inserted. On conflict the existing row keeps
			// its id and its inheritance_source_page_id, so the entity's Id may differ from the
			// stored row's.
			return ExecuteAsync (@"INSERT INTO user_page_role (id, user_id, page_id, role, inheritance_source_page_id)
				VALUES (@Id, @UserId, @PageId, @Role, @InheritanceSourcePageId)
				ON CONFLICT (user_id, page_id) DO UPDATE SET role = EXCLUDED.role",
				role, cancellationToken);
		}

		/// <summary>
		/// Unlike UpsertAsync this never inserts. It returns the number of rows changed, which is 0
		/// when the user has no role on the page.
		/// </summary>
		public Task<int> SetRoleAsync (long userId, Guid pageId, string role, CancellationToken cancellationToken = default)
			=> ExecuteAsync ("UPDATE user_page_role SET role = @role WHERE user_id = @userId AND page_id = @pageId",
				new { userId, pageId, role }, cancellationToken);

		/// <summary>
		/// Removes the one row for that pair, whether its role was direct or inherited.
		/// </summary>
		public Task DeleteAsync (long userId, Guid pageId, CancellationToken cancellationToken = default)
			=> ExecuteAsync ("DELETE FROM user_page_role WHERE user_id = @userId AND page_id = @pageId",
				new { userId, pageId }, cancellationToken);

		// Removes in one shot every role row of the user that was inherited from the given source page.
		public Task DeleteByInheritanceSourceAsync (long userId, Guid sourcePageId, CancellationToken cancellationToken = default)
			=> ExecuteAsync ("DELETE FROM user_page_role WHERE user_id = @userId AND inheritance_source_page_id = @sourcePageId",
				new { userId, sourcePageId }, cancellationToken);

		/// <summary>
		/// The quoted aliases keep the entity property names' case, and r is the alias the WHERE
		/// clauses above use.
		/// </summary>
		static readonly string SelectRole = "SELECT " + Cols ("{0}.id AS \"Id\", {0}.user_id AS \"UserId\", {0}.page_id AS \"PageId\", "
			+ "{0}.inheritance_source_page_id AS \"InheritanceSourcePageId\", {0}.role AS \"Role\"", "r")
			+ " FROM user_page_role r";
	}
}
