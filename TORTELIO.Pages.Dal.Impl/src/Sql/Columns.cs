/*
 * Holds fixed SELECT-list fragments, one per table, that alias each snake_case or run-together
 * column to a quoted PascalCase name matching the entity property. Every column is prefixed with
 * {0}, a composite-format placeholder for the table alias; FileMetadataRepository formats the same
 * FileMetadata text with the alias m. The quotes keep each alias's case, because PostgreSQL folds
 * unquoted identifiers to lowercase. Adding a column means appending a comma and {0}.column AS
 * "Property" with the exact property name.
 */
namespace TORTELIO.Pages.Dal.Impl.Sql;

/// <summary>
/// None of the fragments ends with a comma, so a caller that appends more columns must add its own
/// separator.
/// </summary>
internal static class Columns
{
	/// <summary>
	/// Several aliases differ from their column names: active_plan is read as Plan, s_user_id as
	/// ExternalUserId and active_lang as Lang. Renaming a column or a property means changing the
	/// alias here as well.
	/// </summary>
	public const string User = "{0}.id AS \"Id\", {0}.createdat AS \"CreatedAt\", {0}.updatedat AS \"UpdatedAt\", {0}.name AS \"Name\", {0}.username AS \"Username\", {0}.email AS \"Email\", {0}.password AS \"Password\", {0}.isdarkmode AS \"IsDarkMode\", {0}.profile_picture_url AS \"ProfilePictureUrl\", {0}.active_workspace_id AS \"ActiveWorkspaceId\", {0}.active_plan AS \"Plan\", {0}.s_user_id AS \"ExternalUserId\", {0}.active_lang AS \"Lang\", {0}.access_token AS \"AccessToken\", {0}.refresh_token AS \"RefreshToken\"";
	public const string Role = "{0}.id AS \"Id\", {0}.name AS \"Name\"";
	public const string Workspace = "{0}.id AS \"Id\", {0}.name AS \"Name\", {0}.avatarurl AS \"AvatarUrl\", {0}.icon AS \"Icon\", {0}.createdat AS \"CreatedAt\", {0}.active_metadata AS \"Metadata\", {0}.customization AS \"Customization\", {0}.is_public AS \"IsPublic\"";
	public const string UserWorkspaceRole = "{0}.id AS \"Id\", {0}.user_id AS \"UserId\", {0}.workspace_id AS \"WorkspaceId\", {0}.role AS \"Role\"";
	/// <summary>
	/// is_crypted and is_deleted are wrapped in COALESCE with false, so a NULL in either reads as
	/// false. Every other nullable column, such as deletedat or archived_at, still comes through as
	/// NULL. page_order is read as Order.
	/// </summary>
	public const string Page = "{0}.id AS \"Id\", {0}.title AS \"Title\", {0}.icon AS \"Icon\", {0}.coverpictureurl AS \"CoverPictureUrl\", {0}.content AS \"Content\", {0}.path AS \"Path\", {0}.createdat AS \"CreatedAt\", {0}.updatedat AS \"UpdatedAt\", {0}.workspace_id AS \"WorkspaceId\", {0}.verticalposition AS \"VerticalPosition\", {0}.reference AS \"Reference\", {0}.font AS \"Font\", {0}.smalltext AS \"SmallText\", {0}.fullwidth AS \"FullWidth\", {0}.lock AS \"Lock\", {0}.parent_page_id AS \"ParentPageId\", {0}.page_order AS \"Order\", {0}.version_seq AS \"VersionSeq\", {0}.deletedat AS \"DeletedAt\", {0}.archived_at AS \"ArchivedAt\", {0}.archived_by AS \"ArchivedBy\", {0}.archive_scope_id AS \"ArchiveScopeId\", {0}.detached_parent_page_id AS \"DetachedParentPageId\", {0}.detached_parent_order AS \"DetachedParentOrder\", {0}.is_public AS \"IsPublic\", COALESCE({0}.is_crypted, false) AS \"IsCrypted\", {0}.has_children AS \"HasChildren\", COALESCE({0}.is_deleted, false) AS \"IsDeleted\", {0}.short_url AS \"ShortUrl\", {0}.public_lang AS \"PublicLang\"";
	/// <summary>
	/// Uses underscored columns such as cover_picture_url, small_text and full_width where Page
	/// uses run-together ones, yet maps them to the same property names. Unlike Page, is_crypted
	/// and is_deleted are not coalesced here, so a NULL is passed on unchanged.
	/// </summary>
	public const string PageVersion = "{0}.id AS \"Id\", {0}.page_id AS \"PageId\", {0}.version_no AS \"VersionNo\", {0}.action_type AS \"ActionType\", {0}.source_version_id AS \"SourceVersionId\", {0}.created_at AS \"CreatedAt\", {0}.created_by AS \"CreatedBy\", {0}.comment AS \"Comment\", {0}.label AS \"Label\", {0}.title AS \"Title\", {0}.icon AS \"Icon\", {0}.cover_picture_url AS \"CoverPictureUrl\", {0}.vertical_position AS \"VerticalPosition\", {0}.content AS \"Content\", {0}.content_bytes AS \"ContentBytes\", {0}.snapshot_bytes AS \"SnapshotBytes\", {0}.checksum AS \"Checksum\", {0}.path AS \"Path\", {0}.font AS \"Font\", {0}.small_text AS \"SmallText\", {0}.full_width AS \"FullWidth\", {0}.lock AS \"Lock\", {0}.is_public AS \"IsPublic\", {0}.has_children AS \"HasChildren\", {0}.is_crypted AS \"IsCrypted\", {0}.is_deleted AS \"IsDeleted\", {0}.deleted_at AS \"DeletedAt\", {0}.deleted_by AS \"DeletedBy\"";
	public const string UserPageRole = "{0}.id AS \"Id\", {0}.user_id AS \"UserId\", {0}.page_id AS \"PageId\", {0}.inheritance_source_page_id AS \"InheritanceSourcePageId\", {0}.role AS \"Role\"";
	/// <summary>
	/// sort_order is read as Order, the same alias that Page, Form and UserFormShortcut give their
	/// own ordering columns.
	/// </summary>
	public const string UserPageShortcut = "{0}.id AS \"Id\", {0}.user_id AS \"UserId\", {0}.page_id AS \"PageId\", {0}.workspace_id AS \"WorkspaceId\", {0}.parent_page_id AS \"ParentPageId\", {0}.sort_order AS \"Order\", {0}.created_by AS \"CreatedBy\", {0}.created_at AS \"CreatedAt\"";
	public const string PageArchiveAccess = "{0}.id AS \"Id\", {0}.page_id AS \"PageId\", {0}.archive_scope_id AS \"ArchiveScopeId\", {0}.user_id AS \"UserId\", {0}.access_level AS \"AccessLevel\", {0}.created_at AS \"CreatedAt\"";
	/// <summary>
	/// This table uses the run-together names pageid and failedattempts, unlike the underscored
	/// page_id of the neighbouring role and shortcut tables.
	/// </summary>
	public const string PagePin = "{0}.id AS \"Id\", {0}.pageid AS \"PageId\", {0}.pin AS \"Pin\", {0}.failedattempts AS \"FailedAttempts\"";
	/// <summary>
	/// Identical, character for character, to FormTemplateCategory. The two are separate constants,
	/// so a column change to one table is made only in its own constant.
	/// </summary>
	public const string PageTemplateCategory = "{0}.id AS \"Id\", {0}.slug AS \"Slug\", {0}.title_i18n AS \"TitleI18n\", {0}.description_i18n AS \"DescriptionI18n\", {0}.sort_order AS \"SortOrder\", {0}.is_active AS \"IsActive\", {0}.created_at AS \"CreatedAt\", {0}.updated_at AS \"UpdatedAt\"";
	/// <summary>
	/// Parallels FormTemplate: preview_html and page_payload stand where that constant has
	/// preview_ui_config and form_payload, each with an _i18n variant alongside.
	/// </summary>
	public const string PageTemplate = "{0}.id AS \"Id\", {0}.slug AS \"Slug\", {0}.category_id AS \"CategoryId\", {0}.title_i18n AS \"TitleI18n\", {0}.summary_i18n AS \"SummaryI18n\", {0}.card_image_url AS \"CardImageUrl\", {0}.preview_html AS \"PreviewHtml\", {0}.page_payload AS \"PagePayload\", {0}.page_payload_i18n AS \"PagePayloadI18n\", {0}.sort_order AS \"SortOrder\", {0}.is_featured AS \"IsFeatured\", {0}.is_active AS \"IsActive\", {0}.created_at AS \"CreatedAt\", {0}.updated_at AS \"UpdatedAt\"";
	public const string FormTemplateCategory = "{0}.id AS \"Id\", {0}.slug AS \"Slug\", {0}.title_i18n AS \"TitleI18n\", {0}.description_i18n AS \"DescriptionI18n\", {0}.sort_order AS \"SortOrder\", {0}.is_active AS \"IsActive\", {0}.created_at AS \"CreatedAt\", {0}.updated_at AS \"UpdatedAt\"";
	public const string FormTemplate = "{0}.id AS \"Id\", {0}.slug AS \"Slug\", {0}.category_id AS \"CategoryId\", {0}.title_i18n AS \"TitleI18n\", {0}.summary_i18n AS \"SummaryI18n\", {0}.card_image_url AS \"CardImageUrl\", {0}.preview_ui_config AS \"PreviewUiConfig\", {0}.form_payload AS \"FormPayload\", {0}.form_payload_i18n AS \"FormPayloadI18n\", {0}.sort_order AS \"SortOrder\", {0}.is_featured AS \"IsFeatured\", {0}.is_active AS \"IsActive\", {0}.created_at AS \"CreatedAt\", {0}.updated_at AS \"UpdatedAt\"";
	/// <summary>
	/// f_order is read as Order and userid as UserId. editor_config and ui_config are selected as
	/// stored, without the large-object dereference that FileReferenceRepository applies, so a cell
	/// holding an oid arrives as that digit text.
	/// </summary>
	public const string Form = "{0}.id AS \"Id\", {0}.userid AS \"UserId\", {0}.name AS \"Name\", {0}.editor_config AS \"EditorConfig\", {0}.ui_config AS \"UiConfig\", {0}.f_order AS \"Order\", {0}.icon AS \"Icon\", {0}.parent_id AS \"ParentId\", {0}.workspace_id AS \"WorkspaceId\", {0}.createdat AS \"CreatedAt\", {0}.updatedat AS \"UpdatedAt\", {0}.published_at AS \"PublishedAt\", {0}.is_deleted AS \"IsDeleted\", {0}.deletedat AS \"DeletedAt\", {0}.is_public AS \"IsPublic\", {0}.submit_count AS \"SubmitCount\", {0}.time_limit_enabled AS \"TimeLimitEnabled\", {0}.time_limit_seconds AS \"TimeLimitSeconds\", {0}.public_lang AS \"PublicLang\", {0}.auth_required AS \"AuthRequired\", {0}.single_submission_only AS \"SingleSubmissionOnly\", {0}.public_token AS \"PublicToken\"";
	/// <summary>
	/// f_data is read as Data. It is the same text that FileReferenceRepository lowercases and
	/// scans for file ids.
	/// </summary>
	public const string FormData = "{0}.id AS \"Id\", {0}.form_id AS \"FormId\", {0}.f_data AS \"Data\", {0}.submitted_at AS \"SubmittedAt\", {0}.session_id AS \"SessionId\", {0}.user_id AS \"UserId\", {0}.device_uid AS \"DeviceUid\", {0}.submit_reason AS \"SubmitReason\"";
	public const string FormSession = "{0}.id AS \"Id\", {0}.form_id AS \"FormId\", {0}.user_id AS \"UserId\", {0}.device_uid AS \"DeviceUid\", {0}.started_at AS \"StartedAt\", {0}.deadline AS \"Deadline\", {0}.completed_at AS \"CompletedAt\"";
	public const string UserFormRole = "{0}.id AS \"Id\", {0}.user_id AS \"UserId\", {0}.form_id AS \"FormId\", {0}.role AS \"Role\", {0}.created_by AS \"CreatedBy\", {0}.created_at AS \"CreatedAt\"";
	public const string UserFormShortcut = "{0}.id AS \"Id\", {0}.user_id AS \"UserId\", {0}.form_id AS \"FormId\", {0}.workspace_id AS \"WorkspaceId\", {0}.sort_order AS \"Order\", {0}.created_by AS \"CreatedBy\", {0}.created_at AS \"CreatedAt\"";
	/// <summary>
	/// Has no id column; user_id comes first, so code that expects every fragment to start with an
	/// Id alias does not hold here.
	/// </summary>
	public const string UserFormPreferences = "{0}.user_id AS \"UserId\", {0}.private_forms_sort_mode AS \"PrivateFormsSortMode\", {0}.overview_forms_sort_mode AS \"OverviewFormsSortMode\", {0}.updated_at AS \"UpdatedAt\"";
	/// <summary>
	/// Same text as the literal FileMetadataRepository passes inline. A new file_metadata column
	/// therefore needs both texts updated, along with the INSERT statement there.
	/// </summary>
	public const string FileMetadata = "{0}.id AS \"Id\", {0}.filename AS \"FileName\", {0}.contenttype AS \"ContentType\", {0}.ispublic AS \"IsPublic\", {0}.stored_file_name AS \"StoredFileName\", {0}.namespace AS \"Namespace\", {0}.relative_path AS \"RelativePath\", {0}.size_bytes AS \"SizeBytes\"";
	public const string Invitation = "{0}.id AS \"Id\", {0}.email AS \"Email\", {0}.role AS \"Role\", {0}.workspace_id AS \"WorkspaceId\", {0}.token AS \"Token\", {0}.createdat AS \"CreatedAt\", {0}.expiresat AS \"ExpiresAt\", {0}.first_name AS \"FirstName\", {0}.surname AS \"Surname\"";
	public const string ImportJob = "{0}.id AS \"Id\", {0}.status AS \"Status\", {0}.source AS \"Source\", {0}.workspace_id AS \"WorkspaceId\", {0}.parent_id AS \"ParentId\", {0}.title AS \"Title\", {0}.created_by AS \"CreatedBy\", {0}.total_pages AS \"TotalPages\", {0}.processed_pages AS \"ProcessedPages\", {0}.pages_created AS \"PagesCreated\", {0}.assets_stored AS \"AssetsStored\", {0}.root_page_id AS \"RootPageId\", {0}.parent_job_id AS \"ParentJobId\", {0}.batch_id AS \"BatchId\", {0}.error_message AS \"ErrorMessage\", {0}.created_at AS \"CreatedAt\", {0}.updated_at AS \"UpdatedAt\", {0}.zip_file_id AS \"ZipFileId\", {0}.import_type AS \"ImportType\", {0}.file_id AS \"FileId\"";
}
