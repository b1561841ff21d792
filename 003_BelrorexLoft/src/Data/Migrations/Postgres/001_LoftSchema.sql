-- Loft repository schema for PostgreSQL: the tables PostgresLoftRepository and
-- PostgresLoftQueryBuilder read and write. Ids are uuid, times timestamptz (UTC).
CREATE TABLE IF NOT EXISTS interfaces (
    id             uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    org_id         uuid NOT NULL,
    name           text NOT NULL,
    directory_path text NOT NULL,
    vendor_profile text,
    status         text NOT NULL DEFAULT 'unknown',
    created_at     timestamptz NOT NULL DEFAULT now(),
    updated_at     timestamptz NOT NULL DEFAULT now()
);
CREATE INDEX IF NOT EXISTS idx_interfaces_org ON interfaces (org_id);

-- interface_id is not a foreign key: the persistence stage records messages whose interface
-- is not registered.
CREATE TABLE IF NOT EXISTS messages (
    id                 uuid PRIMARY KEY,
    interface_id       uuid NOT NULL,
    file_path          text NOT NULL,
    message_type       text,
    validation_status  text NOT NULL,
    error_count        integer NOT NULL DEFAULT 0,
    warning_count      integer NOT NULL DEFAULT 0,
    processing_time_ms integer,
    received_at        timestamptz NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_messages_interface_received ON messages (interface_id, received_at);
CREATE INDEX IF NOT EXISTS idx_messages_received ON messages (received_at);

CREATE TABLE IF NOT EXISTS validation_errors (
    id          uuid PRIMARY KEY,
    message_id  uuid NOT NULL REFERENCES messages (id) ON DELETE CASCADE,
    severity    text NOT NULL,
    code        text,
    location    text,
    description text NOT NULL,
    created_at  timestamptz NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_validation_errors_message ON validation_errors (message_id);

CREATE TABLE IF NOT EXISTS alerts (
    id              uuid PRIMARY KEY,
    interface_id    uuid NOT NULL,
    org_id          uuid NOT NULL,
    severity        text NOT NULL,
    alert_type      text NOT NULL,
    summary         text NOT NULL,
    details         jsonb,
    acknowledged    boolean NOT NULL DEFAULT false,
    acknowledged_by uuid,
    acknowledged_at timestamptz,
    created_at      timestamptz NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_alerts_org_created ON alerts (org_id, created_at);

CREATE TABLE IF NOT EXISTS metrics_1m (
    interface_id      uuid NOT NULL,
    bucket            timestamptz NOT NULL,
    messages_total    integer NOT NULL DEFAULT 0,
    messages_passed   integer NOT NULL DEFAULT 0,
    messages_failed   integer NOT NULL DEFAULT 0,
    messages_warned   integer NOT NULL DEFAULT 0,
    avg_processing_ms double precision,
    PRIMARY KEY (interface_id, bucket)
);

CREATE TABLE IF NOT EXISTS metrics_1h (
    interface_id      uuid NOT NULL,
    bucket            timestamptz NOT NULL,
    messages_total    integer NOT NULL DEFAULT 0,
    messages_passed   integer NOT NULL DEFAULT 0,
    messages_failed   integer NOT NULL DEFAULT 0,
    avg_processing_ms double precision,
    PRIMARY KEY (interface_id, bucket)
);
