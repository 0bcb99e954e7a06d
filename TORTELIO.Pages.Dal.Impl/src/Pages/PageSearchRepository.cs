/*
 * Searches for the pages a user may see, drawing candidates from one workspace and from the page
 * trees under the user's root shortcuts, then filtering them by title term, archive state and
 * permissions. One shared block of common table expressions is placed in front of both a count
 * query and a paged select query, so both work on the same set of eligible pages. SearchAsync runs
 * the count first and runs the select only when the requested offset falls inside that total. Both
 * queries run through base class helpers that take the SQL text, an anonymous parameter object and
 * the cancellation token.
 */
using System.Data.Common;
using TORTELIO.Pages.Dal.Impl.Infrastructure;
using TORTELIO.Pages.Dal.Pages;

namespace TORTELIO.Pages.Dal.Impl.Pages;

public sealed class PageSearchRepository(PagesConnectionFactory connectionFactory) : PagesRepositoryBase(connectionFactory), IPageSearchRepository
{
	/// <summary>
	/// shared_edges joins real parent links with the user's own shortcut placements, and
	/// shared_tree walks down from root shortcuts to at most depth 10, using the path array to stop
	/// cycles. A page found as shared is dropped if the user owns its workspace. BOOL_OR merges
	/// duplicate candidates so that each page keeps both source flags. lineage climbs each
	/// unarchived candidate's ancestors, and nearest_grants keeps the grant at the smallest depth.
	/// For example, if the page has no grant, its parent has EDIT and its grandparent has VIEW, the
	/// parent's EDIT wins. A nearest grant with any role other than VIEW, EDIT or FULL blocks the
	/// participant fallback.
	/// </summary>
	private const string SearchCtes = """
		WITH RECURSIVE
			shared_edges(parent_id, child_id) AS (
			    SELECT p.parent_page_id, p.id
			    FROM pages p
			    WHERE p.parent_page_id IS NOT NULL
			      AND p.deletedat IS NULL

			    UNION

			    SELECT shortcut.parent_page_id, shortcut.page_id
			    FROM user_page_shortcut shortcut
			    JOIN pages shortcut_page ON shortcut_page.id = shortcut.page_id
			    WHERE shortcut.user_id = @userId
			      AND shortcut.parent_page_id IS NOT NULL
			      AND shortcut_page.deletedat IS NULL
			),
			shared_tree(page_id, depth, path) AS (
			    SELECT shortcut.page_id, 0, ARRAY[shortcut.page_id]
			    FROM user_page_shortcut shortcut
			    JOIN pages root_page ON root_page.id = shortcut.page_id
			    WHERE shortcut.user_id = @userId
			      AND shortcut.parent_page_id IS NULL
			      AND root_page.deletedat IS NULL

			    UNION ALL

			    SELECT edge.child_id, tree.depth + 1, tree.path || edge.child_id
			    FROM shared_tree tree
			    JOIN shared_edges edge ON edge.parent_id = tree.page_id
			    WHERE tree.depth < 10
			      AND NOT edge.child_id = ANY(tree.path)
			),
			candidate_sources AS (
			    SELECT p.id AS page_id, TRUE AS workspace_source, FALSE AS shared_source
			    FROM pages p
			    WHERE p.workspace_id = @workspaceId
			      AND p.deletedat IS NULL

			    UNION ALL

			    SELECT tree.page_id, FALSE, TRUE
			    FROM shared_tree tree
			    JOIN pages p ON p.id = tree.page_id
			    WHERE NOT EXISTS (
			        SELECT 1
			        FROM user_workspace_roles owner_role
			        WHERE owner_role.user_id = @userId
			          AND owner_role.workspace_id = p.workspace_id
			          AND owner_role.role = 'ROLE_OWNER'
			    )
			),
			candidates AS (
			    SELECT source.page_id,
			           BOOL_OR(source.workspace_source) AS workspace_source,
			           BOOL_OR(source.shared_source) AS shared_source
			    FROM candidate_sources source
			    GROUP BY source.page_id
			),
			filtered_candidates AS (
			    SELECT p.*, candidate.workspace_source, candidate.shared_source
			    FROM candidates candidate
			    JOIN pages p ON p.id = candidate.page_id
			    WHERE p.deletedat IS NULL
			      AND (@term = '' OR p.title ILIKE CONCAT('%', @term, '%'))
			      AND (
			          p.archive_scope_id IS NULL
			          OR (candidate.workspace_source AND @includeWorkspaceArchived)
			          OR (candidate.shared_source AND @includeSharedArchived)
			      )
			),
			lineage(page_id, ancestor_id, parent_id, depth, path) AS (
			    SELECT p.id, p.id, p.parent_page_id, 0, ARRAY[p.id]
			    FROM filtered_candidates p
			    WHERE p.archive_scope_id IS NULL

			    UNION ALL

			    SELECT lineage.page_id,
			           parent.id,
			           parent.parent_page_id,
			           lineage.depth + 1,
			           lineage.path || parent.id
			    FROM lineage
			    JOIN pages parent ON parent.id = lineage.parent_id
			    WHERE NOT parent.id = ANY(lineage.path)
			),
			nearest_grants AS (
			    SELECT DISTINCT ON (lineage.page_id)
			           lineage.page_id,
			           page_role.role
			    FROM lineage
			    JOIN user_page_role page_role
			      ON page_role.page_id = lineage.ancestor_id
			     AND page_role.user_id = @userId
			    ORDER BY lineage.page_id, lineage.depth
			),
			eligible_pages AS (
			    SELECT p.*
			    FROM filtered_candidates p
			    LEFT JOIN nearest_grants grant_role ON grant_role.page_id = p.id
			    WHERE (
			        p.archive_scope_id IS NOT NULL
			        AND EXISTS (
			            SELECT 1
			            FROM page_archive_access archive_access
			            WHERE archive_access.page_id = p.id
			              AND archive_access.archive_scope_id = p.archive_scope_id
			              AND archive_access.user_id = @userId
			              AND archive_access.access_level IN ('VIEW', 'EDIT', 'FULL')
			        )
			    ) OR (
			        p.archive_scope_id IS NULL
			        AND (
			            EXISTS (
			                SELECT 1
			                FROM user_workspace_roles owner_role
			                WHERE owner_role.user_id = @userId
			                  AND owner_role.workspace_id = p.workspace_id
			                  AND owner_role.role = 'ROLE_OWNER'
			            )
			            OR grant_role.role IN ('VIEW', 'EDIT', 'FULL')
			            OR (
			                grant_role.role IS NULL
			                AND EXISTS (
			                    SELECT 1
			                    FROM user_workspace_roles participant_role
			                    WHERE participant_role.user_id = @userId
			                      AND participant_role.workspace_id = p.workspace_id
			                      AND participant_role.role = 'ROLE_PARTICIPANT'
			                )
			            )
			        )
			    )
			)

		""";

	/// <summary>
	/// Archive flags come from two columns. A set archive_scope_id means archived, a set
	/// archived_at means archived explicitly, and a scope without archived_at means inherited.
	/// Sorting ends on id, so rows with equal times and titles keep a fixed order across pages.
	/// </summary>
	private const string SelectSql = SearchCtes + """
		SELECT p.id AS "Id",
			p.reference AS "Reference",
			p.path AS "Path",
			p.icon AS "Icon",
			p.title AS "Title",
			p.createdat AS "CreatedAt",
			p.updatedat AS "UpdatedAt",
			p.page_order AS "Order",
			p.parent_page_id AS "ParentId",
			p.is_public AS "IsPublic",
			p.has_children AS "HasChildren",
			p.archive_scope_id IS NOT NULL AS "Archived",
			p.archived_at IS NOT NULL AS "ArchivedExplicit",
			(p.archive_scope_id IS NOT NULL AND p.archived_at IS NULL) AS "ArchivedInherited",
			p.archived_at AS "ArchivedAt"
		FROM eligible_pages p
		ORDER BY p.updatedat DESC NULLS LAST, LOWER(p.title) NULLS LAST, p.id
		LIMIT @limit
		OFFSET @rowOffset
		""";

	/// <summary>
	/// Counts the same eligible set without LIMIT or OFFSET, so the total covers every match and
	/// not just the requested page.
	/// </summary>
	private const string CountSql = SearchCtes + """
		SELECT COUNT(*) FROM eligible_pages
		""";

	/// <summary>
	/// Returns the requested page of rows together with the total number of matches, whatever the
	/// paging values are.
	/// </summary>
	public async Task<(IReadOnlyList<PageSearchRow> Rows, long TotalCount)> SearchAsync(
		string? term,
		Guid workspaceId,
		long userId,
		bool includeWorkspaceArchived,
		bool includeSharedArchived,
		int limit,
		long rowOffset,
		CancellationToken cancellationToken = default)
	{
		// A null term becomes empty, which the SQL treats as matching every title. The same object
		// feeds both queries, though the count SQL never uses limit or rowOffset.
		var parameters = new
		{
			term = term ?? string.Empty,
			workspaceId,
			userId,
			includeWorkspaceArchived,
			includeSharedArchived,
			limit,
			rowOffset
		};
		var totalCount = await ExecuteScalarAsync<long>(CountSql, parameters, cancellationToken).ConfigureAwait(false);
		// Skips the select when nothing matches or the offset lies past the end. For example, a
		// total of 25 with rowOffset 30 returns an empty list and 25.
		if (totalCount == 0 || rowOffset >= totalCount)
			return (Array.Empty<PageSearchRow>(), totalCount);

		// This second run evaluates the whole expression chain again with the same parameters and
		// applies the limit and offset.
		var rows = await QueryAsync<PageSearchRow>(SelectSql, parameters, cancellationToken).ConfigureAwait(false);
		return (rows, totalCount);
	}
}
