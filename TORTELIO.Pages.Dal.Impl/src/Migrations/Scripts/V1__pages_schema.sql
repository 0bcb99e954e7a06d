-- Pages database: every table the repositories read and write, with the unique keys their
-- ON CONFLICT clauses name. Ids without a default are made by the application.

CREATE TABLE workspaces (
    id uuid PRIMARY KEY,
    name text NOT NULL,
    avatarurl text,
    icon text,
    createdat timestamp,
    active_metadata text,
    customization jsonb,
    is_public boolean NOT NULL DEFAULT false
);

CREATE TABLE users (
    id bigserial PRIMARY KEY,
    createdat timestamp,
    updatedat timestamp,
    name text,
    username text UNIQUE,
    email text,
    password text,
    isdarkmode boolean NOT NULL DEFAULT false,
    profile_picture_url text,
    active_workspace_id text,
    active_plan text,
    s_user_id text,
    active_lang text,
    access_token text,
    refresh_token text
);
CREATE INDEX users_s_user_id_idx ON users (s_user_id);

CREATE TABLE roles (
    id bigserial PRIMARY KEY,
    name text NOT NULL UNIQUE
);

CREATE TABLE user_roles (
    user_id bigint NOT NULL,
    role_id bigint NOT NULL,
    UNIQUE (user_id, role_id)
);

CREATE TABLE user_workspaces (
    user_id bigint NOT NULL,
    workspace_id uuid NOT NULL,
    UNIQUE (user_id, workspace_id)
);

CREATE TABLE user_workspace_roles (
    id bigserial PRIMARY KEY,
    user_id bigint NOT NULL,
    workspace_id uuid NOT NULL,
    role text NOT NULL
);
CREATE INDEX user_workspace_roles_workspace_idx ON user_workspace_roles (workspace_id, user_id);

CREATE TABLE invitations (
    id uuid PRIMARY KEY,
    email text,
    role text,
    workspace_id uuid,
    token text,
    createdat timestamp,
    expiresat timestamp,
    first_name text,
    surname text
);

CREATE TABLE pages (
    id uuid PRIMARY KEY,
    title text,
    icon text,
    coverpictureurl text,
    content jsonb,
    path text,
    createdat timestamp,
    updatedat timestamp,
    workspace_id uuid,
    verticalposition integer,
    reference text,
    font text,
    smalltext boolean NOT NULL DEFAULT false,
    fullwidth boolean NOT NULL DEFAULT false,
    lock boolean NOT NULL DEFAULT false,
    parent_page_id uuid,
    page_order integer NOT NULL DEFAULT 0,
    version_seq integer NOT NULL DEFAULT 0,
    deletedat timestamp,
    archived_at timestamptz,
    archived_by bigint,
    archive_scope_id uuid,
    detached_parent_page_id uuid,
    detached_parent_order integer,
    is_public boolean NOT NULL DEFAULT false,
    is_crypted boolean,
    has_children boolean NOT NULL DEFAULT false,
    is_deleted boolean,
    short_url text,
    public_lang text
);
CREATE INDEX pages_workspace_idx ON pages (workspace_id);
CREATE INDEX pages_parent_idx ON pages (parent_page_id);
CREATE INDEX pages_short_url_idx ON pages (short_url);

CREATE TABLE page_versions (
    id uuid PRIMARY KEY,
    page_id uuid NOT NULL,
    version_no integer NOT NULL,
    action_type text,
    source_version_id uuid,
    created_at timestamptz,
    created_by bigint,
    comment text,
    label text,
    title text,
    icon text,
    cover_picture_url text,
    vertical_position integer,
    content jsonb,
    content_bytes integer NOT NULL DEFAULT 0,
    snapshot_bytes integer NOT NULL DEFAULT 0,
    checksum text,
    path text,
    font text,
    small_text boolean NOT NULL DEFAULT false,
    full_width boolean NOT NULL DEFAULT false,
    lock boolean NOT NULL DEFAULT false,
    is_public boolean NOT NULL DEFAULT false,
    has_children boolean NOT NULL DEFAULT false,
    is_crypted boolean NOT NULL DEFAULT false,
    is_deleted boolean NOT NULL DEFAULT false,
    deleted_at timestamptz,
    deleted_by bigint
);
CREATE INDEX page_versions_page_idx ON page_versions (page_id, version_no);

CREATE TABLE page_favorite (
    page_id uuid NOT NULL,
    favorite text
);
CREATE INDEX page_favorite_page_idx ON page_favorite (page_id);

CREATE TABLE page_pins (
    id bigserial PRIMARY KEY,
    pageid uuid,
    pin text,
    failedattempts integer NOT NULL DEFAULT 0
);

CREATE TABLE page_archive_access (
    id bigserial PRIMARY KEY,
    page_id uuid NOT NULL,
    archive_scope_id uuid NOT NULL,
    user_id bigint NOT NULL,
    access_level text NOT NULL,
    created_at timestamptz NOT NULL DEFAULT now(),
    UNIQUE (page_id, archive_scope_id, user_id)
);

CREATE TABLE user_page_role (
    id uuid PRIMARY KEY,
    user_id bigint NOT NULL,
    page_id uuid NOT NULL,
    role text NOT NULL,
    inheritance_source_page_id uuid,
    UNIQUE (user_id, page_id)
);

CREATE TABLE user_page_shortcut (
    id uuid PRIMARY KEY,
    user_id bigint NOT NULL,
    page_id uuid NOT NULL,
    workspace_id uuid NOT NULL,
    parent_page_id uuid,
    sort_order integer NOT NULL DEFAULT 0,
    created_at timestamp,
    created_by bigint,
    UNIQUE (user_id, page_id, workspace_id)
);

CREATE TABLE user_favorites (
    user_id bigint NOT NULL,
    page_id uuid NOT NULL,
    UNIQUE (user_id, page_id)
);

CREATE TABLE workspace_favorites (
    workspace_id uuid NOT NULL,
    favorites text
);

CREATE TABLE page_template_categories (
    id uuid PRIMARY KEY,
    slug text NOT NULL UNIQUE,
    title_i18n jsonb,
    description_i18n jsonb,
    sort_order integer NOT NULL DEFAULT 0,
    is_active boolean NOT NULL DEFAULT true,
    created_at timestamp NOT NULL DEFAULT now(),
    updated_at timestamp NOT NULL DEFAULT now()
);

CREATE TABLE page_templates (
    id uuid PRIMARY KEY,
    slug text NOT NULL UNIQUE,
    category_id uuid NOT NULL,
    title_i18n jsonb,
    summary_i18n jsonb,
    card_image_url text,
    preview_html text,
    page_payload jsonb,
    page_payload_i18n jsonb,
    sort_order integer NOT NULL DEFAULT 0,
    is_featured boolean NOT NULL DEFAULT false,
    is_active boolean NOT NULL DEFAULT true,
    created_at timestamp NOT NULL DEFAULT now(),
    updated_at timestamp NOT NULL DEFAULT now()
);

-- editor_config and ui_config hold inline JSON or the oid of a large object, as text.
CREATE TABLE forms (
    id uuid PRIMARY KEY,
    userid bigint,
    name text,
    editor_config text,
    ui_config text,
    f_order integer,
    icon text,
    parent_id uuid,
    workspace_id uuid,
    createdat timestamp,
    updatedat timestamp,
    published_at timestamp,
    is_deleted boolean NOT NULL DEFAULT false,
    deletedat timestamp,
    is_public boolean,
    submit_count integer DEFAULT 0,
    time_limit_enabled boolean NOT NULL DEFAULT false,
    time_limit_seconds integer,
    public_lang text,
    auth_required boolean NOT NULL DEFAULT false,
    single_submission_only boolean NOT NULL DEFAULT false,
    public_token text UNIQUE
);
CREATE INDEX forms_user_idx ON forms (userid);

CREATE TABLE form_data (
    id uuid PRIMARY KEY,
    form_id uuid NOT NULL,
    f_data text,
    submitted_at timestamp,
    session_id uuid,
    user_id bigint,
    device_uid text,
    submit_reason text
);
CREATE INDEX form_data_form_idx ON form_data (form_id);

CREATE TABLE form_sessions (
    id uuid PRIMARY KEY,
    form_id uuid NOT NULL,
    user_id bigint,
    device_uid text,
    started_at timestamp,
    deadline timestamp,
    completed_at timestamp
);

CREATE TABLE form_template_categories (
    id uuid PRIMARY KEY,
    slug text NOT NULL UNIQUE,
    title_i18n jsonb,
    description_i18n jsonb,
    sort_order integer NOT NULL DEFAULT 0,
    is_active boolean NOT NULL DEFAULT true,
    created_at timestamp NOT NULL DEFAULT now(),
    updated_at timestamp NOT NULL DEFAULT now()
);

CREATE TABLE form_templates (
    id uuid PRIMARY KEY,
    slug text NOT NULL UNIQUE,
    category_id uuid NOT NULL,
    title_i18n jsonb,
    summary_i18n jsonb,
    card_image_url text,
    preview_ui_config jsonb,
    form_payload jsonb,
    form_payload_i18n jsonb,
    sort_order integer NOT NULL DEFAULT 0,
    is_featured boolean NOT NULL DEFAULT false,
    is_active boolean NOT NULL DEFAULT true,
    created_at timestamp NOT NULL DEFAULT now(),
    updated_at timestamp NOT NULL DEFAULT now()
);

CREATE TABLE user_form_role (
    id uuid PRIMARY KEY,
    user_id bigint NOT NULL,
    form_id uuid NOT NULL,
    role text NOT NULL,
    created_at timestamp,
    created_by bigint,
    UNIQUE (user_id, form_id)
);

CREATE TABLE user_form_shortcut (
    id uuid PRIMARY KEY,
    user_id bigint NOT NULL,
    form_id uuid NOT NULL,
    workspace_id uuid NOT NULL,
    sort_order integer NOT NULL DEFAULT 0,
    created_at timestamp,
    created_by bigint,
    UNIQUE (user_id, form_id, workspace_id)
);

CREATE TABLE user_form_preferences (
    user_id bigint PRIMARY KEY,
    private_forms_sort_mode text,
    overview_forms_sort_mode text,
    updated_at timestamp
);

CREATE TABLE file_metadata (
    id text PRIMARY KEY,
    filename text,
    contenttype text,
    ispublic boolean NOT NULL DEFAULT false,
    stored_file_name text,
    namespace text,
    relative_path text,
    size_bytes bigint
);

CREATE TABLE import_jobs (
    id uuid PRIMARY KEY,
    status text NOT NULL,
    source text,
    workspace_id uuid NOT NULL,
    parent_id uuid,
    title text,
    created_by bigint NOT NULL,
    total_pages integer,
    processed_pages integer,
    pages_created integer,
    assets_stored integer,
    root_page_id uuid,
    parent_job_id uuid,
    batch_id text,
    error_message text,
    created_at timestamp NOT NULL,
    updated_at timestamp NOT NULL,
    zip_file_id text,
    import_type text,
    file_id text
);
CREATE INDEX import_jobs_batch_idx ON import_jobs (batch_id, created_by);
CREATE INDEX import_jobs_status_idx ON import_jobs (status);
