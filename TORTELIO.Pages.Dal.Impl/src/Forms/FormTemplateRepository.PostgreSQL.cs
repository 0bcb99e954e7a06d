/*
 * Reads the form template catalogue: active categories, categories by id, and active templates,
 * either listed or fetched one at a time. Both SELECT prefixes are built once into static fields,
 * and the clauses appended to them rely on their aliases t and c.
 */
using Dapper;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Forms;
using TORTELIO.Pages.Dal.Impl.Infrastructure;

namespace TORTELIO.Pages.Dal.Impl.Forms;

public sealed class FormTemplateRepository(PagesConnectionFactory connectionFactory) : PagesRepositoryBase(connectionFactory), IFormTemplateRepository
{
	private static readonly string SelectTemplate = "SELECT " +
		Cols("{0}.id AS \"Id\", {0}.slug AS \"Slug\", {0}.category_id AS \"CategoryId\", {0}.title_i18n AS \"TitleI18n\", {0}.summary_i18n AS \"SummaryI18n\", {0}.card_image_url AS \"CardImageUrl\", {0}.preview_ui_config AS \"PreviewUiConfig\", {0}.form_payload AS \"FormPayload\", {0}.form_payload_i18n AS \"FormPayloadI18n\", {0}.sort_order AS \"SortOrder\", {0}.is_featured AS \"IsFeatured\", {0}.is_active AS \"IsActive\", {0}.created_at AS \"CreatedAt\", {0}.updated_at AS \"UpdatedAt\"", "t") + " FROM form_templates t";

	private static readonly string SelectCategory = "SELECT " +
		Cols("{0}.id AS \"Id\", {0}.slug AS \"Slug\", {0}.title_i18n AS \"TitleI18n\", {0}.description_i18n AS \"DescriptionI18n\", {0}.sort_order AS \"SortOrder\", {0}.is_active AS \"IsActive\", {0}.created_at AS \"CreatedAt\", {0}.updated_at AS \"UpdatedAt\"", "c") + " FROM form_template_categories c";

	/// <summary>
	/// Ordered by sort_order, then by slug, so categories with equal sort orders still come back in
	/// a fixed order.
	/// </summary>
	public Task<IReadOnlyList<FormTemplateCategoryEntity>> GetActiveCategoriesAsync(CancellationToken cancellationToken = default)
		=> QueryAsync<FormTemplateCategoryEntity>(SelectCategory + " WHERE c.is_active = TRUE ORDER BY c.sort_order ASC, c.slug ASC", null, cancellationToken);

	/// <summary>
	/// Includes inactive categories and has no ORDER BY. Ids without a row are simply absent from
	/// the result.
	/// </summary>
	public Task<IReadOnlyList<FormTemplateCategoryEntity>> GetCategoriesAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
		=> QueryAsync<FormTemplateCategoryEntity>(SelectCategory + " WHERE c.id = ANY(@ids)", new { ids = ToArray(ids) }, cancellationToken);

	/// <summary>
	/// A null slug returns every active template, including ones with no category. With a slug, the
	/// inner join drops templates whose category is missing or has another slug. Only the
	/// template's is_active is checked, not the category's.
	/// </summary>
	public Task<IReadOnlyList<FormTemplateEntity>> GetActiveAsync(string? categorySlug, CancellationToken cancellationToken = default)
		=> categorySlug is null
			? QueryAsync<FormTemplateEntity>(SelectTemplate + " WHERE t.is_active = TRUE ORDER BY t.sort_order ASC, t.slug ASC", null, cancellationToken)
			: QueryAsync<FormTemplateEntity>(SelectTemplate + " JOIN form_template_categories c ON c.id = t.category_id\n\t\t\t\t\tWHERE c.slug = @categorySlug AND t.is_active = TRUE ORDER BY t.sort_order ASC, t.slug ASC", new { categorySlug }, cancellationToken);

	/// <summary>
	/// Returns null for an inactive template as well as for a missing one.
	/// </summary>
	public Task<FormTemplateEntity?> GetActiveByIdAsync(Guid id, CancellationToken cancellationToken = default)
		=> QueryFirstOrDefaultAsync<FormTemplateEntity>(SelectTemplate + " WHERE t.id = @id AND t.is_active = TRUE", new { id }, cancellationToken);
}
