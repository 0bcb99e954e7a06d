/*
 * Read-only access to page templates and their categories. Each method appends a WHERE clause, and
 * for lists an ORDER BY, to one of two shared SELECT prefixes, then passes the SQL to the base
 * class's query helpers.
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
	public sealed class PageTemplateRepository : PagesRepositoryBase, IPageTemplateRepository
	{
		public PageTemplateRepository (PagesConnectionFactory connectionFactory)
			: base (connectionFactory)
		{
		}

		/// <summary>
		/// Only active categories are returned. Slug breaks ties between equal sort_order values,
		/// so the order is repeatable.
		/// </summary>
		public Task<IReadOnlyList<PageTemplateCategoryEntity>> GetActiveCategoriesAsync (CancellationToken cancellationToken = default)
			=> QueryAsync<PageTemplateCategoryEntity> (SelectCategory + " WHERE c.is_active = TRUE ORDER BY c.sort_order ASC, c.slug ASC", null, cancellationToken);

		/// <summary>
		/// There is no is_active filter here, so inactive categories come back too. Ids with no row
		/// are simply absent, and with no ORDER BY the row order is whatever the database returns.
		/// </summary>
		public Task<IReadOnlyList<PageTemplateCategoryEntity>> GetCategoriesAsync (IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
			=> QueryAsync<PageTemplateCategoryEntity> (SelectCategory + " WHERE c.id = ANY(@ids)", new { ids = ToArray (ids) }, cancellationToken);

		/// <summary>
		/// A null slug lists every active template across all categories. Otherwise the join keeps
		/// only templates whose category has that slug. Only the template's is_active is tested in
		/// either branch.
		/// </summary>
		public Task<IReadOnlyList<PageTemplateEntity>> GetActiveAsync (string categorySlug, CancellationToken cancellationToken = default)
			=> categorySlug == null
				? QueryAsync<PageTemplateEntity> (SelectTemplate + " WHERE t.is_active = TRUE ORDER BY t.sort_order ASC, t.slug ASC", null, cancellationToken)
				: QueryAsync<PageTemplateEntity> (SelectTemplate + " JOIN page_template_categories c ON c.id = t.category_id\n\t\t\t\t\tWHERE c.slug = @categorySlug AND t.is_active = TRUE ORDER BY t.sort_order ASC, t.slug ASC", new { categorySlug }, cancellationToken);

		/// <summary>
		/// Yields no entity when the id is unknown or the template is inactive.
		/// </summary>
		public Task<PageTemplateEntity> GetActiveByIdAsync (Guid id, CancellationToken cancellationToken = default)
			=> QueryFirstOrDefaultAsync<PageTemplateEntity> (SelectTemplate + " WHERE t.id = @id AND t.is_active = TRUE", new { id }, cancellationToken);

		/// <summary>
		/// {0} in each fragment takes the alias passed to Cols, here t, which the WHERE clauses and
		/// the category join rely on. The double-quoted aliases stop PostgreSQL from folding the
		/// property names to lower case.
		/// </summary>
		static readonly string SelectTemplate = "SELECT " + Cols (
				"{0}.id AS \"Id\", {0}.slug AS \"Slug\", {0}.category_id AS \"CategoryId\", "
				+ "{0}.title_i18n AS \"TitleI18n\", {0}.summary_i18n AS \"SummaryI18n\", "
				+ "{0}.card_image_url AS \"CardImageUrl\", {0}.preview_html AS \"PreviewHtml\", "
				+ "{0}.page_payload AS \"PagePayload\", {0}.page_payload_i18n AS \"PagePayloadI18n\", "
				+ "{0}.sort_order AS \"SortOrder\", {0}.is_featured AS \"IsFeatured\", {0}.is_active AS \"IsActive\", "
				+ "{0}.created_at AS \"CreatedAt\", {0}.updated_at AS \"UpdatedAt\"", "t") + " FROM page_templates t";

		/// <summary>
		/// Same pattern under the alias c, which the category filters in GetActiveCategoriesAsync
		/// and GetCategoriesAsync use.
		/// </summary>
		static readonly string SelectCategory = "SELECT " + Cols (
				"{0}.id AS \"Id\", {0}.slug AS \"Slug\", {0}.title_i18n AS \"TitleI18n\", "
				+ "{0}.description_i18n AS \"DescriptionI18n\", {0}.sort_order AS \"SortOrder\", "
				+ "{0}.is_active AS \"IsActive\", {0}.created_at AS \"CreatedAt\", {0}.updated_at AS \"UpdatedAt\"", "c")
			+ " FROM page_template_categories c";
	}
}
