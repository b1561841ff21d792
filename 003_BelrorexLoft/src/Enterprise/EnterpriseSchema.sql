-- Tables queried by PostgresEnterpriseRepository. Every statement is idempotent, so the script runs
-- on each start (PostgresEnterpriseSchemaInitializer).

CREATE TABLE IF NOT EXISTS role_assignments (
    id                 uuid PRIMARY KEY,
    user_id            uuid NOT NULL,
    org_id             uuid NOT NULL,
    role               text NOT NULL,
    scope_interface_id uuid,
    assigned_by        uuid,
    created_at         timestamptz NOT NULL DEFAULT now(),
    updated_at         timestamptz NOT NULL DEFAULT now()
);
CREATE INDEX IF NOT EXISTS idx_role_assignments_org_user ON role_assignments (org_id, user_id);

CREATE TABLE IF NOT EXISTS audit_log (
    id            uuid PRIMARY KEY,
    org_id        uuid NOT NULL,
    user_id       uuid NOT NULL,
    action        text NOT NULL,
    resource_type text,
    resource_id   text,
    details       jsonb,
    ip_address    text,
    user_agent    text,
    created_at    timestamptz NOT NULL DEFAULT now()
);
CREATE INDEX IF NOT EXISTS idx_audit_log_org_created ON audit_log (org_id, created_at DESC);

CREATE TABLE IF NOT EXISTS workspaces (
    id          uuid PRIMARY KEY,
    org_id      uuid NOT NULL,
    name        text NOT NULL,
    description text,
    created_by  uuid NOT NULL,
    created_at  timestamptz NOT NULL DEFAULT now(),
    updated_at  timestamptz NOT NULL DEFAULT now()
);
CREATE INDEX IF NOT EXISTS idx_workspaces_org ON workspaces (org_id);

-- Deleting a workspace removes its memberships and interface links.
CREATE TABLE IF NOT EXISTS workspace_members (
    workspace_id uuid NOT NULL REFERENCES workspaces (id) ON DELETE CASCADE,
    user_id      uuid NOT NULL,
    PRIMARY KEY (workspace_id, user_id)
);
CREATE INDEX IF NOT EXISTS idx_workspace_members_user ON workspace_members (user_id);

CREATE TABLE IF NOT EXISTS workspace_interfaces (
    workspace_id uuid NOT NULL REFERENCES workspaces (id) ON DELETE CASCADE,
    interface_id uuid NOT NULL,
    PRIMARY KEY (workspace_id, interface_id)
);

CREATE TABLE IF NOT EXISTS sla_definitions (
    id                     uuid PRIMARY KEY,
    interface_id           uuid NOT NULL,
    org_id                 uuid NOT NULL,
    uptime_target_percent  double precision NOT NULL,
    max_error_rate_percent double precision NOT NULL,
    min_messages_per_hour  integer NOT NULL,
    max_processing_ms      integer NOT NULL,
    created_by             uuid,
    created_at             timestamptz NOT NULL DEFAULT now(),
    updated_at             timestamptz NOT NULL DEFAULT now()
);
CREATE INDEX IF NOT EXISTS idx_sla_definitions_interface ON sla_definitions (interface_id);
CREATE INDEX IF NOT EXISTS idx_sla_definitions_org ON sla_definitions (org_id);

CREATE TABLE IF NOT EXISTS sla_breaches (
    id           uuid PRIMARY KEY,
    sla_id       uuid NOT NULL,
    interface_id uuid NOT NULL,
    org_id       uuid NOT NULL,
    breach_type  text NOT NULL,
    threshold    double precision NOT NULL,
    actual_value double precision NOT NULL,
    bucket       timestamptz NOT NULL,
    details      jsonb,
    created_at   timestamptz NOT NULL DEFAULT now()
);
CREATE INDEX IF NOT EXISTS idx_sla_breaches_interface_created ON sla_breaches (interface_id, created_at DESC);

-- One provider configuration per org and provider type (the upsert's conflict target).
CREATE TABLE IF NOT EXISTS sso_providers (
    id               uuid PRIMARY KEY,
    org_id           uuid NOT NULL,
    provider_type    text NOT NULL,
    display_name     text NOT NULL,
    metadata_url     text,
    metadata_xml     text,
    client_id        text,
    client_secret    text,
    issuer_url       text,
    enabled          boolean NOT NULL DEFAULT true,
    jit_provisioning boolean NOT NULL DEFAULT true,
    created_by       uuid,
    created_at       timestamptz NOT NULL DEFAULT now(),
    updated_at       timestamptz NOT NULL DEFAULT now(),
    UNIQUE (org_id, provider_type)
);
